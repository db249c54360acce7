/*
 * Hosts a step-by-step wizard for adding existing items to a model inside an owner panel. It moves
 * from a database connection page to an items page to a finish page, and the current page is
 * always the first child of pageGrid. Show fills a ModelMasterData with a VSProject built from the
 * caller's project and with its model, and the first page receives that object directly. Pages
 * report edits through Data.Validate, which this control points at OnValidate to enable Back and
 * Next. Finishing removes the control and raises Closed with DialogResult true.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using pelterel;

namespace pelterel.Valviza.Design
{
	/// <summary>Окно добавления существующих элементов</summary>
	public partial class AddExistingItemsWindow : System.Windows.Controls.UserControl
	{
		#region Fields

		/// <summary>
		/// Loaded can fire again whenever the control is re-added to the visual tree, and this flag
		/// stops the setup from running twice. A second run would add another first page and
		/// subscribe each button click twice.
		/// </summary>
		private bool _isloaded;
		private System.Windows.Controls.Grid _pageGrid;
		/// <summary>
		/// Stays null until RaiseClosed runs, and remains null when the close comes from
		/// modalWindow_Closed.
		/// </summary>
		private Nullable<bool> _dialogResult = null;
		private ModelMasterData _data = new ModelMasterData();
		internal Nullable<bool> DialogResult { get { return _dialogResult; } }
		internal ModelMasterData Data { get { return _data; } }
		private System.Windows.Controls.Button _backButton;
		private System.Windows.Controls.Button _nextButton;

		#endregion
		#region Constructors

		/// <summary>Instantiate the component</summary>
		public AddExistingItemsWindow()
		{
			try
			{
				InitializeComponent();
			}
			catch (Exception ex)
			{
				Helper.ShowError("AddExistingItemsWindow.ctor", ex);
			}
		}

		#endregion
		#region Static Methods

		/// <summary>
		/// Callers read DialogResult and Data from the sender inside callback. A failure during
		/// setup is shown and swallowed, so nothing is added to owner and callback never fires.
		/// </summary>
		internal static void Show(VSModel model, System.Windows.Controls.Panel owner, EventHandler callback)
		{
			try
			{
				pelterel.CoreException.CheckEmpty("model", model);
				var f = new AddExistingItemsWindow();
				f.Data.Project = new VSProject(model.Project);
				f.Data.Model = model.Model;
				f.Closed += callback;
				// The large ZIndex draws the wizard above siblings in owner that have lower
				// values.
				f.SetValue(System.Windows.Controls.Panel.ZIndexProperty, 1000000);
				owner.Children.Add(f);
			}
			catch (Exception ex)
			{
				Helper.ShowError("AddExistingItemsWindow.Show", ex);
			}
		}
		#endregion
		#region Methods

		/// <summary>
		/// Stores the result before raising Closed, so handlers can read DialogResult: true after
		/// Finish, null when the window is closed.
		/// </summary>
		private void RaiseClosed(Nullable<bool> dialogresult)
		{
			try
			{
				_dialogResult = dialogresult;
				((Panel)Parent).Children.Remove(this);
				if (Closed != null) Closed(this, EventArgs.Empty);
			}
			catch (Exception ex)
			{
				Helper.ShowError("AddExistingItemsWindow.RaiseClosed", ex);
			}
		}

		/// <summary>
		/// Reached through _data.Validate, which pages call and which each navigation step calls.
		/// Back is enabled only when the current page has a back link, and the first page has none.
		/// Next follows the page's IsValid.
		/// </summary>
		private void OnValidate()
		{
			try
			{
				_backButton.IsEnabled = CurrentPage.BackPage != null;
				_nextButton.IsEnabled = CurrentPage.IsValid;
			}
			catch (Exception ex)
			{
				Helper.ShowError("AddExistingItemsWindow.OnValidate", ex);
			}
		}

		#endregion
		#region Properties
		
		internal event EventHandler Closed;

		/// <summary>
		/// Returns null when the grid is empty or its first child is not a page. Before Loaded,
		/// _pageGrid is null, so the error is shown and null is returned.
		/// </summary>
		private IModelMasterPage CurrentPage
		{
			get
			{
				IModelMasterPage result = null;
				try
				{
					result = (_pageGrid.Children.Count > 0) ? _pageGrid.Children[0] as IModelMasterPage : null;
				}
				catch (Exception ex)
				{
					Helper.ShowError("AddExistingItemsWindow.GetCurrentPage", ex);
				}
				return result;
			}
		}

		#endregion
		#region Events

		private void modalWindow_Closed(object sender, EventArgs e)
		{
			RaiseClosed(null);
		}

		private void this_Loaded(object sender, RoutedEventArgs e)
		{
			try
			{
				if (!_isloaded)
				{
					// Validate is hooked up before the first page is added, so the page's own
					// validation already reaches OnValidate.
					_pageGrid = (System.Windows.Controls.Grid)Helper.GetByUid(this, "pageGrid");
					_data.Validate = OnValidate;
					var cp = new DbConnectionPage();
					((IModelMasterPage)cp).Data = _data;
					((IModelMasterPage)cp).BackPage = null;
					_pageGrid.Children.Add(cp);
					_backButton = (System.Windows.Controls.Button)Helper.GetByUid(this, "backButton");
					_backButton.Click += new System.Windows.RoutedEventHandler(backButton_Click);
					_nextButton = (System.Windows.Controls.Button)Helper.GetByUid(this, "nextButton");
					_nextButton.Click += new System.Windows.RoutedEventHandler(nextButton_Click);
					_isloaded = true;
				}
			}
			catch (Exception ex)
			{
				Helper.ShowError("AddExistingItemsWindow.Loaded", ex);
			}
		}

		/// <summary>
		/// BeforeBack runs while the page is still current. The caption returns to the forward text
		/// because any page reached by going back comes before the finish page. Validate then
		/// refreshes both buttons for the new page.
		/// </summary>
		private void backButton_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			try
			{
				CurrentPage.BeforeBack();
				Helper.MasterPageBack(_pageGrid, CurrentPage, null);
				_nextButton.Content = "Вперед";
				_data.Validate();
			}
			catch (Exception ex)
			{
				Helper.ShowError("AddExistingItemsWindow.ClickBackButton", ex);
			}
		}

		/// <summary>
		/// When BeforeNext returns false the page stays, but Validate still refreshes the buttons.
		/// The third argument to MasterPageNext is null here, where NewModelWindow passes its skip
		/// handler.
		/// </summary>
		private void nextButton_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				if (CurrentPage.BeforeNext())
				{
					if (CurrentPage is DbConnectionPage)
					{
						Helper.MasterPageNext(_pageGrid, CurrentPage, new DbItemsPage(), null);
					}
					else if (CurrentPage is DbItemsPage)
					{
						Helper.MasterPageNext(_pageGrid, CurrentPage, new AddExistingItemsFinishPage(), null);
						_nextButton.Content = "Завершить";
					}
					else if (CurrentPage is AddExistingItemsFinishPage)
					{
						RaiseClosed(true);
					}
				}
				_data.Validate();
			}
			catch (Exception ex)
			{
				Helper.ShowError("AddExistingItemsWindow.ClickNextButton", ex);
			}
		}

		#endregion
	}
}
