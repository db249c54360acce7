/*
 * Lets the user pick a database provider and enter its connection settings, which are stored in
 * the shared ModelMasterData's Model.Design. The combo box lists provider descriptions, and
 * choosing one swaps a provider-specific control into providerGrid through the nested IProvider
 * interface. That control's Validation event copies its values into Model.Design and then forwards
 * to Data.Validate. The page's IsValid defers to the control, so the hosting wizard enables Next
 * only when a provider control is present and reports itself valid.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using pelterel;

namespace pelterel.Valviza.Design
{
	/// <summary>Страница выбора провайдера БД</summary>
	public partial class DbConnectionPage : UserControl, IModelMasterPage
	{
		#region Fields

		private bool _isloaded;
		private IModelMasterPage _backPage;
		private ModelMasterData _data;
		private System.Windows.Controls.ComboBox _providerComboBox;
		private System.Windows.Controls.Grid _providerGrid;
		private IProvider _providerControl;

		#endregion
		#region Interfaces

		/// <summary>
		/// Contract for the provider controls placed in providerGrid. The page writes all five
		/// settings into the control and reads them back on each Validation event. The page's own
		/// IsValid returns this control's IsValid.
		/// </summary>
		internal interface IProvider
		{
			event EventHandler Validation;

			bool IsValid { get; }

			string Server { get; set; }

			string Database { get; set; }

			bool IntegratedSecurity { get; set; }

			string User { get; set; }

			string Password { get; set; }
		}

		#endregion
		#region Constructors

		/// <summary>Instantiate the component</summary>
		public DbConnectionPage()
		{
			try
			{
				InitializeComponent();
			}
			catch (Exception ex)
			{
				Helper.ShowError("DbConnectionPage.ctor", ex);
			}
		}

		#endregion
		#region Static Methods

		#endregion
		#region Methods

		/// <summary>
		/// Runs from Loaded after SelectionChanged is already subscribed, so selecting an item here
		/// creates the provider control. Example: if the model's DbProvider matches no listed
		/// entry, index 0 is selected and that entry's provider overwrites Model.Design.DbProvider.
		/// </summary>
		private void Reload()
		{
			try
			{
				_providerComboBox.Items.Clear();
				foreach (var p in pelterel.XEnum.GetDescriptions<DbProviders>())
				{
					// None is left out of the list, so the model's provider is preselected only
					// when it is not None.
					if (p.Key == DbProviders.None) continue;
					_providerComboBox.Items.Add(p.Value);
					if (p.Key.Equals(_data.Model.Design.DbProvider)) _providerComboBox.SelectedItem = p.Value;
				}
				if ((_providerComboBox.SelectedItem == null) && (_providerComboBox.Items.Count > 0)) _providerComboBox.SelectedIndex = 0;
				RaiseValidate();
			}
			catch (Exception ex)
			{
				Helper.ShowError("DbConnectionPage.Reload", ex);
			}
		}

		/// <summary>
		/// Data.Validate is assigned by the hosting window, so it is checked before calling.
		/// </summary>
		private void RaiseValidate()
		{
			try
			{
				if (_data.Validate != null) _data.Validate();
			}
			catch (Exception ex)
			{
				Helper.ShowError("DbConnectionPage.RaiseValidate", ex);
			}
		}

		#endregion
		#region Properties

		EventHandler IModelMasterPage.SkipPage { get; set; }

		IModelMasterPage IModelMasterPage.BackPage { get { return _backPage; } set { _backPage = value; } }

		ModelMasterData IModelMasterPage.Data { get { return _data; } set { _data = value; } }

		/// <summary>
		/// Returns false while no provider control exists, for example when the selected provider
		/// has no control.
		/// </summary>
		bool IModelMasterPage.IsValid
		{
			get
			{
				var result = true;
				try
				{
					if (_providerControl == null) result = false;
					else result = _providerControl.IsValid;
				}
				catch (Exception ex)
				{
					Helper.ShowError("DbConnectionPage.IsValid", ex);
				}
				return result;
			}
		}

		/// <summary>
		/// Settings are already copied into the model on every Validation event, so there is
		/// nothing to save here and leaving the page is not blocked.
		/// </summary>
		bool IModelMasterPage.BeforeNext()
		{
			return true;
		}

		void IModelMasterPage.BeforeBack()
		{
		}

		#endregion
		#region Events

		/// <summary>
		/// Copies all five values, including those a provider does not use. With the
		/// MSSQLCeConnection control, Database and User come back null and IntegratedSecurity
		/// false, so those model fields are overwritten that way.
		/// </summary>
		private void provider_Validation(object sender, EventArgs e)
		{
			try
			{
				_data.Model.Design.Server = _providerControl.Server;
				_data.Model.Design.Database = _providerControl.Database;
				_data.Model.Design.IntegratedSecurity = _providerControl.IntegratedSecurity;
				_data.Model.Design.User = _providerControl.User;
				_data.Model.Design.Password = _providerControl.Password;
				RaiseValidate();
			}
			catch (Exception ex)
			{
				Helper.ShowError("DbConnectionPage.ValidationProvider", ex);
			}
		}

		/// <summary>
		/// Guards against Loaded firing again, which would subscribe SelectionChanged twice and
		/// reload the list.
		/// </summary>
		private void this_Loaded(object sender, RoutedEventArgs e)
		{
			try
			{
				if (!_isloaded)
				{
					_providerComboBox = (System.Windows.Controls.ComboBox) Helper.GetByUid(this, "providerComboBox");
					// Subscribed before Reload so the initial selection already builds the
					// provider control.
					_providerComboBox.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(providerComboBox_SelectionChanged);
					_providerGrid = (System.Windows.Controls.Grid)Helper.GetByUid(this, "providerGrid");
					Reload();
					_isloaded = true;
				}
			}
			catch (Exception ex)
			{
				Helper.ShowError("DbConnectionPage.Loaded", ex);
			}
		}

		/// <summary>
		/// The selected description is turned back into a DbProviders value. A control of the wrong
		/// type is removed from the grid and unsubscribed before being dropped, so it can no longer
		/// write into the model. A control of the right type is kept, so reselecting the same
		/// provider reuses it.
		/// </summary>
		private void providerComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			try
			{
				_data.Model.Design.DbProvider = pelterel.XEnum.GetValueByDescription<DbProviders>((String)((System.Windows.Controls.ComboBox)sender).SelectedItem);
				switch (_data.Model.Design.DbProvider)
				{
					case DbProviders.MS_SQL_Server_2008:
						if ((_providerControl != null) && !(_providerControl is MSSQLConnection))
						{
							_providerGrid.Children.Remove((UIElement)_providerControl);
							_providerControl.Validation -= provider_Validation;
							_providerControl = null;
						}
						if (_providerControl == null)
						{
							_providerControl = new MSSQLConnection();
							_providerControl.Validation += provider_Validation;
							_providerGrid.Children.Add((UIElement)_providerControl);
						}
						// The model's stored settings are pushed into the control. This can happen
						// before the control has loaded, and MSSQLCeConnection copies these values
						// into its boxes only in its Loaded handler.
						_providerControl.Server = _data.Model.Design.Server;
						_providerControl.Database = _data.Model.Design.Database;
						_providerControl.IntegratedSecurity = _data.Model.Design.IntegratedSecurity;
						_providerControl.User = _data.Model.Design.User;
						_providerControl.Password = _data.Model.Design.Password;
						break;
					case DbProviders.MS_SQL_Server_Ce:
						if ((_providerControl != null) && !(_providerControl is MSSQLCeConnection))
						{
							_providerGrid.Children.Remove((UIElement)_providerControl);
							_providerControl.Validation -= provider_Validation;
							_providerControl = null;
						}
						if (_providerControl == null)
						{
							_providerControl = new MSSQLCeConnection();
							_providerControl.Validation += provider_Validation;
							_providerGrid.Children.Add((UIElement)_providerControl);
						}
						_providerControl.Server = _data.Model.Design.Server;
						_providerControl.Database = _data.Model.Design.Database;
						_providerControl.IntegratedSecurity = _data.Model.Design.IntegratedSecurity;
						_providerControl.User = _data.Model.Design.User;
						_providerControl.Password = _data.Model.Design.Password;
						break;
					// Any other provider leaves the grid empty, so IsValid is false and Next stays
					// disabled.
					default:
						if (_providerControl != null)
						{
							_providerGrid.Children.Remove((UIElement)_providerControl);
							_providerControl.Validation -= provider_Validation;
							_providerControl = null;
						}
						break;
				}
				// Runs after the swap so the wizard buttons reflect the control that is now in
				// place.
				RaiseValidate();
			}
			catch (Exception ex)
			{
				Helper.ShowError("DbConnectionPage.SelectionChangedProviderComboBox", ex);
			}
		}

		#endregion
	}
}
