/*
 * Hosts the wizard that fills a new model inside an owner panel, treating the first child of
 * pageGrid as the current page and sharing one ModelMasterData between pages. The main page
 * decides the route: with EmptyModel set it goes straight to the finish page, otherwise through
 * the connection, items and procedures pages. Next and a page's skip request both go through
 * GotoNextPage, and Back goes through Helper.MasterPageBack. Each move ends with Data.Validate,
 * which this control points at OnValidate to set the buttons, and finishing removes the window and
 * raises Closed with DialogResult true.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using pelterel;

namespace pelterel.Valviza.Design
{
	/// <summary>Окно создания новой модели</summary>
	public partial class NewModelWindow : System.Windows.Controls.UserControl
	{
		#region Fields

		/// <summary>
		/// Keeps the first page and the button subscriptions from being added again if Loaded fires
		/// more than once.
		/// </summary>
		private bool _isloaded;
		private System.Windows.Controls.Grid _pageGrid;
		private Nullable<bool> _dialogResult = null;
		private ModelMasterData _data = new ModelMasterData();
		internal Nullable<bool> DialogResult { get { return _dialogResult; } }
		internal ModelMasterData Data { get { return _data; } }
		private System.Windows.Controls.Button _backButton;
		private System.Windows.Controls.Button _nextButton;

		#endregion
		#region Constructors

		/// <summary>Instantiate the component</summary>
		public NewModelWindow()
		{
			try
			{
				InitializeComponent();
			}
			catch (Exception ex)
			{
				Helper.ShowError("NewModelWindow.ctor", ex);
			}
		}

		#endregion
		#region Static Methods

		/// <summary>
		/// The model is checked by CheckDesign before any window exists, so a failing check is
		/// shown, nothing is added to owner and callback never runs.
		/// </summary>
		internal static void Show(Model model, System.Windows.Controls.Panel owner, EventHandler callback)
		{
			try
			{
				pelterel.CoreException.CheckEmpty("model", model);
				model.CheckDesign();
				var f = new NewModelWindow();
				f._data.Model = model;
				f.Closed += callback;
				// The large ZIndex draws the wizard above siblings with lower values.
				f.SetValue(System.Windows.Controls.Panel.ZIndexProperty, 1000000);
				owner.Children.Add(f);
			}
			catch (Exception ex)
			{
				Helper.ShowError("NewModelWindow.Show", ex);
			}
		}
		#endregion
		#region Methods

		private void RaiseClosed(Nullable<bool> dialogresult)
		{
			try
			{
				// The result is stored before the control is detached and Closed is raised, so
				// handlers read the final DialogResult.
				_dialogResult = dialogresult;
				((Panel)Parent).Children.Remove(this);
				if (Closed != null) Closed(this, EventArgs.Empty);
			}
			catch (Exception ex)
			{
				Helper.ShowError("NewModelWindow.RaiseClosed", ex);
			}
		}

		/// <summary>
		/// Back is enabled only when the current page has a back link, and Next follows the page's
		/// IsValid.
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
				Helper.ShowError("NewModelWindow.OnValidate", ex);
			}
		}

		/// <summary>
		/// skipped is true when a page asks to be skipped. The new page then gets that page's
		/// BackPage as its own back link, so Back passes over the skipped page. BeforeNext is still
		/// called on the skipped page.
		/// </summary>
		private void GotoNextPage(Boolean skipped)
		{
			try
			{
				if (CurrentPage.BeforeNext())
				{
					// Taken before navigation changes the current page, and it becomes the new
					// page's back link.
					var page = skipped ? CurrentPage.BackPage : CurrentPage;
					// Example: on the main page with EmptyModel true, the finish page follows and
					// the caption changes at once. With EmptyModel false, DbConnectionPage follows
					// and the caption stays.
					if (CurrentPage is NewModelMainPage)
					{
						if (_data.EmptyModel) Helper.MasterPageNext(_pageGrid, page, new NewModelFinishPage(), page_SkipPage);
						else Helper.MasterPageNext(_pageGrid, page, new DbConnectionPage(), page_SkipPage);
						if (_data.EmptyModel) _nextButton.Content = "Завершить";
					}
					else if (CurrentPage is DbConnectionPage)
					{
						Helper.MasterPageNext(_pageGrid, page, new DbItemsPage(), page_SkipPage);
					}
					else if (CurrentPage is DbItemsPage)
					{
						Helper.MasterPageNext(_pageGrid, page, new DbProceduresPage(), page_SkipPage);
					}
					else if (CurrentPage is DbProceduresPage)
					{
						Helper.MasterPageNext(_pageGrid, page, new NewModelFinishPage(), page_SkipPage);
						_nextButton.Content = "Завершить";
					}
					else if (CurrentPage is NewModelFinishPage)
					{
						RaiseClosed(true);
					}
				}
				// Runs both after a move and after BeforeNext refuses, so the buttons always match
				// the page now shown.
				_data.Validate();
			}
			catch (Exception ex)
			{
				Helper.ShowError("NewModelWindow.GotoNextPage", ex);
			}
		}

		#endregion
		#region Properties
		
		internal event EventHandler Closed;

		/// <summary>
		/// Returns null when pageGrid is empty or its first child is not a page. Before Loaded,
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
					Helper.ShowError("NewModelWindow.GetCurrentPage", ex);
				}
				return result;
			}
		}

		#endregion
		#region Events

		/// <summary>
		/// Closes with a null DialogResult, so the callback can tell this close apart from
		/// finishing.
		/// </summary>
		private void modalWindow_Closed(object sender, EventArgs e)
		{
			try
			{
				RaiseClosed(null);
			}
			catch (Exception ex)
			{
				Helper.ShowError("NewModelWindow.Closed", ex);
			}
		}

		private void this_Loaded(object sender, RoutedEventArgs e)
		{
			try
			{
				if (!_isloaded)
				{
					_pageGrid = (System.Windows.Controls.Grid)Helper.GetByUid(this, "pageGrid");
					_data.Validate = OnValidate;
					var cp = new NewModelMainPage();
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
				Helper.ShowError("NewModelWindow.Loaded", ex);
			}
		}

		/// <summary>
		/// BeforeBack runs before the page is replaced. The caption is reset because any earlier
		/// page comes before the finish page.
		/// </summary>
		private void backButton_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			try
			{
				CurrentPage.BeforeBack();
				Helper.MasterPageBack(_pageGrid, CurrentPage, page_SkipPage);
				_nextButton.Content = "Вперед";
				_data.Validate();
			}
			catch (Exception ex)
			{
				Helper.ShowError("NewModelWindow.ClickBackButton", ex);
			}
		}

		private void nextButton_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			try
			{
				GotoNextPage(false);
			}
			catch (Exception ex)
			{
				Helper.ShowError("NewModelWindow.ClickNextButton", ex);
			}
		}

		/// <summary>
		/// This handler is given to Helper.MasterPageNext and MasterPageBack. When invoked it moves
		/// forward with skipped set to true.
		/// </summary>
		private void page_SkipPage(object sender, EventArgs e)
		{
			try
			{
				GotoNextPage(true);
			}
			catch (Exception ex)
			{
				Helper.ShowError("NewModelWindow.SkipPage", ex);
			}
		}

		#endregion
	}
}
