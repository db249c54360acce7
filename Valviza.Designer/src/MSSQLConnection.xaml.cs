/*
 * Provides a WPF page for entering Microsoft SQL Server connection settings and hands them to the
 * host through the DbConnectionPage.IProvider interface. The values live in private fields, which
 * the host can set before the page loads. On the first Loaded event the page finds its controls by
 * Uid, attaches the change handlers and fills the controls from those fields. Each edit clears the
 * test status, copies the trimmed control value back into its field and re-runs Validate. Validate
 * stores its result in _isValid and raises the Validation event. The test button builds a
 * connection string from the fields and shows a green or red message depending on whether a
 * connection opens.
 */
using System;
using System.Data.SqlClient;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace pelterel.Valviza.Design
{
    public partial class MSSQLConnection : DbConnectionPage.IProvider
    {
        /// <summary>
        /// Set once the first Loaded pass has found and wired the controls. A later Loaded event
        /// then neither attaches the handlers again nor overwrites the fields through Reload.
        /// </summary>
        private bool _isloaded = false;
        /// <summary>
        /// These references stay null until the first Loaded pass. A method that touches them
        /// earlier throws, and the exception goes to its catch block and Helper.ShowError.
        /// </summary>
        private TextBox _serverTextBox;
        private TextBox _databaseTextBox;
        private CheckBox _integratedCheckBox;
        private TextBox _userTextBox;
        private TextBlock _userTextBlock;
        private PasswordBox _passwordBox;
        private TextBlock _passwordTextBlock;
        private Button _testButton;
        private TextBlock _statusTextBlock;

        /// <summary>
        /// Backing values for the IProvider properties. They start empty, the setters turn null
        /// into an empty string and the change handlers coalesce and trim, so these strings are
        /// never null.
        /// </summary>
        private String _server = String.Empty;
        private String _database = String.Empty;
        private Boolean _integratedSecurity = false;
        private String _user = String.Empty;
        private String _password = String.Empty;

        /// <summary>
        /// Handlers are added and removed only through the explicit IProvider.Validation accessors.
        /// The event is raised on every Validate call, whether or not the result changed.
        /// </summary>
        private event EventHandler _validation = null;

        /// <summary>
        /// Holds the result of the last Validate call. It stays false until Validate first runs,
        /// either in Reload on the first Loaded event or on a later edit.
        /// </summary>
        private Boolean _isValid = false;

        #region .ctor

        /// <summary>
        /// Конструктор класса MSSQLConnection
        /// </summary>
        public MSSQLConnection()
        {
            try
            {
                InitializeComponent();
            }
            catch (Exception ex)
            {
                // An exception from InitializeComponent is reported and swallowed, so construction
                // still completes.
                Helper.ShowError("MSSQLConnection.ctor", ex);
            }
        }

        #endregion

        #region private Methods

        /// <summary>
        /// Выброс события успешного заполнения параметров соединения
        /// </summary>
        private void RaiseValidation()
        {
            try
            {
                // Null when no handler is attached, in which case nothing is raised.
                if (_validation != null)
                {
                    _validation(this, EventArgs.Empty);
                }
            }
            catch (Exception ex)
            {
                Helper.ShowError("MSSQLConnection.RaiseValidation", ex);
            }
        }

        /// <summary>
        /// Перезагрузка контрола
        /// </summary>
        private void Reload()
        {
            try
            {
                // Assigning a control raises its change handler when the value differs, and that
                // handler writes the trimmed text back into the field and runs Validate. The
                // Validate call at the end covers the case where no control value changed.
                _serverTextBox.Text = _server;
                _databaseTextBox.Text = _database;
                _integratedCheckBox.IsChecked = _integratedSecurity;
                _userTextBox.Text = _user;
                _passwordBox.Password = _password;
                Validate();
            }
            catch (Exception ex)
            {
                Helper.ShowError("MSSQLConnection.Reload", ex);
            }
        }

        /// <summary>
        /// Проверка заполнения всех полей
        /// </summary>
        private Boolean Validate()
        {
            // Starts true, and each check runs only while all earlier ones passed. For example,
            // server "srv", database "db", integrated security off and an empty user gives false
            // at the user check, and the password is never examined. With integrated security on,
            // user and password are ignored.
            Boolean ret = true;

            try
            {
                if (ret)
                {
                    ret = !String.IsNullOrWhiteSpace(_server);
                }

                if (ret)
                {
                    ret = !String.IsNullOrWhiteSpace(_database);
                }

                if (ret && !_integratedSecurity)
                {
                    ret = !String.IsNullOrWhiteSpace(_user);
                    ret = ret && !String.IsNullOrWhiteSpace(_password);
                }
                // The result is stored before the event is raised, so a handler that reads
                // IProvider.IsValid sees the new value.
                _isValid = ret;
                RaiseValidation();
            }
            catch (Exception ex)
            {
                Helper.ShowError("MSSQLConnection.Validate", ex);
            }

            // If an exception was caught, ret keeps whatever value it had when the exception
            // occurred.
            return ret;
        }

        #region Управление сообщением о статусе тестирования

        /// <summary>
        /// Убрать сообщение о статусе
        /// </summary>
        private void SetTestStatusNone()
        {
            try
            {
                // Only the text is cleared. The foreground from the last test stays until the next
                // success or failure message replaces it.
                _statusTextBlock.Text = "";
            }
            catch (Exception ex)
            {
                Helper.ShowError("MSSQLConnection.SetTestStatusNone", ex);
            }
        }

        /// <summary>
        /// Подключение установлено
        /// </summary>
        private void SetTestStatusSuccess()
        {
            try
            {
                _statusTextBlock.Foreground = new SolidColorBrush(Colors.Green);
                _statusTextBlock.Text = "Подключение к БД прошло успешно!";
            }
            catch (Exception ex)
            {
                Helper.ShowError("MSSQLConnection.SetTestStatusSuccess", ex);
            }
        }

        /// <summary>
        /// Подключение не установлено
        /// </summary>
        private void SetTestStatusNotSuccess()
        {
            try
            {
                _statusTextBlock.Foreground = new SolidColorBrush(Colors.Red);
                _statusTextBlock.Text = "Подключение к БД не установлено!";
            }
            catch (Exception ex)
            {
                Helper.ShowError("MSSQLConnection.SetTestStatusNotSuccess", ex);
            }
        }

        #endregion

        #region Управление активностью полей(Вкл/Откл) для ввода логина-пароля

        /// <summary>
        /// Вкл/откл возможность изменения полей логина-пароля
        /// </summary>
        private void SetUserGridActive(Boolean active)
        {
            try
            {
                if (active)
                {
                    // When enabling, the fields are copied back into the controls so they show the
                    // stored credentials. These assignments can raise the change handlers, which
                    // trim the values again and run Validate.
                    _userTextBox.Text = _user;
                    _passwordBox.Password = _password;

                    _userTextBox.IsEnabled = true;
                    _passwordBox.IsEnabled = true;
                }
                else
                {
                    // When disabling, the stored user and password are kept, so turning integrated
                    // security off again restores them.
                    _userTextBox.IsEnabled = false;
                    _passwordBox.IsEnabled = false;
                }
            }
            catch (Exception ex)
            {
                Helper.ShowError("MSSQLConnection.SetUserGridActive", ex);
            }
        }

        #endregion

        #endregion

        #region Implementation of IProvider

        /// <summary>
        /// Проверка заполнения
        /// </summary>
        Boolean DbConnectionPage.IProvider.IsValid
        {
            // Explicit implementation: these members can be reached only through a
            // DbConnectionPage.IProvider reference, not through the class itself.
            get { return _isValid; }
        }

        /// <summary>
        /// Адрес хоста
        /// </summary>
        String DbConnectionPage.IProvider.Server
        {
            get
            {
                return _server;
            }
            set
            {
                // The setter only updates the field; it neither updates the control nor runs
                // Validate. A value set before the first Loaded appears through Reload. A value
                // set later stays out of the controls and out of IsValid until an edit runs
                // Validate.
                _server = value ?? String.Empty;
            }
        }

        /// <summary>
        /// Основная БД
        /// </summary>
        String DbConnectionPage.IProvider.Database
        {
            get
            {
                return _database;
            }
            set
            {
                _database = value ?? String.Empty;
            }
        }

        /// <summary>
        /// Тип аутентификации windowsSecurity/UserPassword
        /// </summary>
        Boolean DbConnectionPage.IProvider.IntegratedSecurity
        {
            get
            {
                return _integratedSecurity;
            }
            set
            {
                // Unlike the string properties, there is no null handling or trimming here. This
                // flag decides whether Validate checks the user and password.
                _integratedSecurity = value;
            }
        }

        /// <summary>
        /// Имя пользователя
        /// </summary>
        String DbConnectionPage.IProvider.User
        {
            get
            {
                return _user;
            }
            set
            {
                _user = value ?? String.Empty;
            }
        }

        /// <summary>
        /// Пароль подключения
        /// </summary>
        String DbConnectionPage.IProvider.Password
        {
            get
            {
                return _password;
            }
            set
            {
                _password = value ?? String.Empty;
            }
        }

        /// <summary>
        /// Событие "Изменено свойство проверки полей подключения"
        /// </summary>
        event EventHandler DbConnectionPage.IProvider.Validation
        {
            add
            {
                _validation += value;
            }
            remove
            {
                _validation -= value;
            }
        }

        #endregion

        #region Обработчики событий

        private void this_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!_isloaded)
                {
                    // Controls are found by Uid and cast directly, so a control of a different
                    // type makes the cast throw here.
                    _serverTextBox = (TextBox)(Helper.GetByUid(this, "serverTextBox"));
                    _serverTextBox.TextChanged += serverTextBox_TextChanged;

                    _databaseTextBox = (TextBox)(Helper.GetByUid(this, "databaseTextBox"));
                    _databaseTextBox.TextChanged += databaseTextBox_TextChanged;

                    _integratedCheckBox = (CheckBox)(Helper.GetByUid(this, "integratedCheckBox"));
                    _integratedCheckBox.Checked += integratedCheckBox_Checked;
                    // Checked and Unchecked go to the same handler, which reads IsChecked to
                    // decide what to do.
                    _integratedCheckBox.Unchecked += integratedCheckBox_Checked;

                    _userTextBlock = (TextBlock)(Helper.GetByUid(this, "userTextBlock"));
                    _userTextBox = (TextBox)(Helper.GetByUid(this, "userTextBox"));
                    _userTextBox.TextChanged += userTextBox_TextChanged;

                    _passwordTextBlock = (TextBlock)(Helper.GetByUid(this, "passwordTextBlock"));
                    _passwordBox = (PasswordBox)(Helper.GetByUid(this, "passwordBox"));
                    _passwordBox.PasswordChanged += passwordBox_PasswordChanged;

                    _testButton = (Button)(Helper.GetByUid(this, "testButton"));
                    _testButton.Click += testButton_Click;

                    // The status block is located before Reload because the change handlers that
                    // Reload triggers clear it.
                    _statusTextBlock = (TextBlock)(Helper.GetByUid(this, "statusTextBlock"));

                    // Reload runs after every handler is attached, so filling the controls also
                    // passes through those handlers.
                    Reload();

                    _isloaded = true;
                }
            }
            catch (Exception ex)
            {
                Helper.ShowError("MSSQLConnection.Loaded", ex);
            }
        }

        private void serverTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                SetTestStatusNone();
                // The trimmed value is stored while the text box keeps what was typed, so " srv "
                // is validated and tested as "srv".
                _server = (_serverTextBox.Text ?? String.Empty).Trim();
                Validate();
            }
            catch (Exception ex)
            {
                Helper.ShowError("MSSQLConnection.TextChangedServerTextBox", ex);
            }
        }

        private void databaseTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                SetTestStatusNone();
                _database = (_databaseTextBox.Text ?? String.Empty).Trim();
                Validate();
            }
            catch (Exception ex)
            {
                Helper.ShowError("MSSQLConnection.TextChangedDatabaseTextBox", ex);
            }
        }

        private void userTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                SetTestStatusNone();
                _user = (_userTextBox.Text ?? String.Empty).Trim();
                Validate();
            }
            catch (Exception ex)
            {
                Helper.ShowError("MSSQLConnection.TextChangedUserTextBox", ex);
            }
        }

        private void passwordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            try
            {
                SetTestStatusNone();
                // The password is trimmed like the text fields, so leading and trailing spaces
                // typed here are not part of the stored password.
                _password = (_passwordBox.Password ?? String.Empty).Trim();
                Validate();
            }
            catch (Exception ex)
            {
                Helper.ShowError("MSSQLConnection.PasswordChangedPasswordBox", ex);
            }
        }

        private void integratedCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                SetTestStatusNone();
                // IsChecked is a nullable bool and only true counts, so the indeterminate state is
                // treated as off.
                _integratedSecurity = _integratedCheckBox.IsChecked == true;

                // The user fields are enabled exactly when integrated security is off; both
                // branches pass the negated flag.
                if (_integratedSecurity)
                {
                    SetUserGridActive(!_integratedSecurity);
                }
                else
                {
                    SetUserGridActive(!_integratedSecurity);
                }
                Validate();
            }
            catch (Exception ex)
            {
                Helper.ShowError("MSSQLConnection.CheckedIntegratedCheckBox", ex);
            }
        }

        private void testButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The builder reads the stored fields, not _isValid, so the test runs even with
                // incomplete settings. UserID and Password are set even when integrated security
                // is on.
                var connectionStringBuilder = new SqlConnectionStringBuilder
                {
                    DataSource = _server,
                    InitialCatalog = _database,
                    IntegratedSecurity = _integratedSecurity,
                    UserID = _user,
                    Password = _password,
                };

                // Open throws when the server cannot be reached or sign-in is refused. The bare
                // catch below turns any exception from building, opening or closing into the red
                // failure message; the connection is disposed either way.
                using (var connection = new SqlConnection(connectionStringBuilder.ToString()))
                {
                    connection.Open();
                    connection.Close();
                }
                // Reached only when Open and Close both returned, after the using block has
                // disposed the connection.
                SetTestStatusSuccess();
            }
            catch 
            {
                SetTestStatusNotSuccess();
            }
        }

        #endregion
    }
}
