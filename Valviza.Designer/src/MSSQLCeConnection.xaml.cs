/*
 * Edits connection settings for a SQL Server Compact database: a data source path and a password,
 * held in two string fields. The IProvider properties Server and Password read and write those
 * fields, and the other IProvider settings are not used here. Edits in the text box and password
 * box are trimmed into the fields, rechecked by Validate and announced through the Validation
 * event, which DbConnectionPage uses to copy them into the model. A test button tries to open a
 * connection with the current values and shows the outcome in a status line.
 */
using System;
using System.Data.SqlServerCe;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using pelterel;

namespace pelterel.Valviza.Design
{
	/// <summary>Параметры подключения к SQLCe</summary>
	public partial class MSSQLCeConnection : System.Windows.Controls.UserControl, DbConnectionPage.IProvider
	{
		#region Fields

		private bool _isloaded;
		/// <summary>
		/// Neither field is ever null: the IProvider setters turn null into empty, and the change
		/// handlers coalesce the box values.
		/// </summary>
		private String _dataSource = System.String.Empty;
		private String _password = System.String.Empty;
		private System.Windows.Controls.TextBox _dataSourceTextBox;
		private System.Windows.Controls.Button _openButton;
		private System.Windows.Controls.PasswordBox _passwordBox;
		private System.Windows.Controls.Button _testButton;
		private System.Windows.Controls.TextBlock _statusTextBlock;
		private EventHandler _validation;
/// <summary>
/// Holds the result of the last Validate call. It is false until Validate first runs from Loaded,
/// so the page treats the control as not valid before then.
/// </summary>
private bool _isValid;

		#endregion
		#region Constructors

		/// <summary>Instantiate the component</summary>
		public MSSQLCeConnection()
		{
			try
			{
				InitializeComponent();
			}
			catch (Exception ex)
			{
				Helper.ShowError("MSSQLCeConnection.ctor", ex);
			}
		}

		#endregion
		#region Static Methods

		#endregion
		#region Methods

		/// <summary>
		/// Handlers run synchronously. In DbConnectionPage this copies the settings into the model
		/// and refreshes the wizard buttons before returning.
		/// </summary>
		private void RaiseValidation()
		{
			try
			{
				if (_validation != null) _validation(this, EventArgs.Empty);
			}
			catch (Exception ex)
			{
				Helper.ShowError("MSSQLCeConnection.RaiseValidation", ex);
			}
		}

		/// <summary>
		/// Runs once from Loaded and moves values set through IProvider before loading into the
		/// boxes. Setting the boxes can raise their change handlers, and the explicit Validate call
		/// makes sure Validation is raised after loading even if they do not.
		/// </summary>
		private void Reload()
		{
			try
			{
				_dataSourceTextBox.Text = _dataSource;
				_passwordBox.Password = _password;
				Validate();
			}
			catch (Exception ex)
			{
				Helper.ShowError("MSSQLCeConnection.Reload", ex);
			}
		}

		/// <summary>
		/// Valid only when the data source has non-whitespace text, and the password may be empty.
		/// Example: typing three spaces stores an empty string after trimming, so the result is
		/// false and Next stays disabled. Validation is raised even when the result has not
		/// changed.
		/// </summary>
		private Boolean Validate()
		{
			var result = true;
			try
			{
				if (result) result = !System.String.IsNullOrWhiteSpace(_dataSource);
				_isValid = result;
				RaiseValidation();
			}
			catch (Exception ex)
			{
				Helper.ShowError("MSSQLCeConnection.Validate", ex);
			}
			return result;
		}

		/// <summary>
		/// Only the text is cleared; the colour stays until the next test sets one.
		/// </summary>
		private void SetTestStatusNone()
		{
			try
			{
				_statusTextBlock.Text = "";
			}
			catch (Exception ex)
			{
				Helper.ShowError("MSSQLCeConnection.SetTestStatusNone", ex);
			}
		}

		private void SetTestStatusSuccess()
		{
			try
			{
				_statusTextBlock.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Green);
				_statusTextBlock.Text = "Подключение к БД прошло успешно!";
			}
			catch (Exception ex)
			{
				Helper.ShowError("MSSQLCeConnection.SetTestStatusSuccess", ex);
			}
		}

		private void SetTestStatusNotSuccess()
		{
			try
			{
				_statusTextBlock.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
				_statusTextBlock.Text = "Подключение к БД не установлено!";
			}
			catch (Exception ex)
			{
				Helper.ShowError("MSSQLCeConnection.SetTestStatusNotSuccess", ex);
			}
		}

		#endregion
		#region Properties

		Boolean DbConnectionPage.IProvider.IsValid { get { return _isValid; } }

		/// <summary>
		/// Server carries the database file path. Database and User return null and
		/// IntegratedSecurity returns false, and their setters discard any value.
		/// </summary>
		System.String DbConnectionPage.IProvider.Server { get { return _dataSource; } set { _dataSource = value ?? System.String.Empty; } }

		System.String DbConnectionPage.IProvider.Database { get { return null; } set { } }

		Boolean DbConnectionPage.IProvider.IntegratedSecurity { get { return false; } set { } }

		System.String DbConnectionPage.IProvider.User { get { return null; } set { } }

		System.String DbConnectionPage.IProvider.Password { get { return _password; } set { _password = value ?? System.String.Empty; } }

		/// <summary>
		/// Handlers are kept in _validation so RaiseValidation can invoke them.
		/// </summary>
		event System.EventHandler DbConnectionPage.IProvider.Validation { add { _validation += value; } remove { _validation -= value; } }

		#endregion
		#region Events

		/// <summary>
		/// The guard keeps handlers from being subscribed twice if Loaded fires again. Handlers are
		/// attached before Reload so its assignments pass through them.
		/// </summary>
		private void this_Loaded(object sender, System.Windows.RoutedEventArgs e)
		{
			try
			{
				if (!_isloaded)
				{
					_dataSourceTextBox = (System.Windows.Controls.TextBox) Helper.GetByUid(this, "dataSourceTextBox");
					_dataSourceTextBox.TextChanged += new System.Windows.Controls.TextChangedEventHandler(dataSourceTextBox_TextChanged);
					_openButton = (System.Windows.Controls.Button)Helper.GetByUid(this, "openButton");
					_openButton.Click += new System.Windows.RoutedEventHandler(openButton_Click);
					_passwordBox = (System.Windows.Controls.PasswordBox) Helper.GetByUid(this, "passwordBox");
					_passwordBox.PasswordChanged += new System.Windows.RoutedEventHandler(passwordBox_PasswordChanged);
					_testButton = (System.Windows.Controls.Button)Helper.GetByUid(this, "testButton");
					_testButton.Click += new System.Windows.RoutedEventHandler(testButton_Click);
					_statusTextBlock = (System.Windows.Controls.TextBlock)Helper.GetByUid(this, "statusTextBlock");
					Reload();
					_isloaded = true;
				}
			}
			catch (Exception ex)
			{
				Helper.ShowError("MSSQLCeConnection.Loaded", ex);
			}
		}

		/// <summary>
		/// Clearing the status on each edit ensures a shown test result always refers to the
		/// current values. Example: " a.sdf " is stored as "a.sdf".
		/// </summary>
		private void dataSourceTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
		{
			try
			{
				SetTestStatusNone();
				_dataSource = (_dataSourceTextBox.Text ?? System.String.Empty).Trim();
				Validate();
			}
			catch (Exception ex)
			{
				Helper.ShowError("MSSQLCeConnection.TextChangedDataSourceTextBox", ex);
			}
		}

		private void passwordBox_PasswordChanged(object sender, System.Windows.RoutedEventArgs e)
		{
			try
			{
				SetTestStatusNone();
				// The password is trimmed too, so spaces at either end are neither tested nor
				// passed to the model.
				_password = (_passwordBox.Password ?? System.String.Empty).Trim();
				Validate();
			}
			catch (Exception ex)
			{
				Helper.ShowError("MSSQLCeConnection.PasswordChangedPasswordBox", ex);
			}
		}

		/// <summary>
		/// Builds the connection string from the two stored fields. Any exception, such as a bad
		/// path or a wrong password, only shows the failure status, and the result does not change
		/// validity.
		/// </summary>
		private void testButton_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			try
			{
				var sb = new System.Data.SqlServerCe.SqlCeConnectionStringBuilder();
				sb.DataSource = _dataSource;
				sb.Password = _password;
				// The connection is disposed also when Open throws; the catch only updates the
				// status.
				using (var conn = new System.Data.SqlServerCe.SqlCeConnection(sb.ConnectionString))
				{
					conn.Open();
					conn.Close();
				}
				SetTestStatusSuccess();
			}
			catch
			{
				SetTestStatusNotSuccess();
			}
		}

		/// <summary>
		/// The chosen path goes through the text box, so TextChanged trims, stores and validates
		/// it. Cancelling the dialog changes nothing.
		/// </summary>
		private void openButton_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			try
			{
				var dialog = new System.Windows.Forms.OpenFileDialog();
				if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
				{
					_dataSourceTextBox.Text = dialog.FileName;
				}
			}
			catch (Exception ex)
			{
				Helper.ShowError("MSSQLCeConnection.ClickOpenButton", ex);
			}
		}

		#endregion
	}
}
