namespace pelterel.Valviza.Design
{
  /// <summary>
  /// Основная страница мастера создания новых моделей данных.
  /// </summary>
  public partial class NewModelMainPage : System.Windows.Controls.UserControl, IModelMasterPage
  {
    /// <summary>Загружена.</summary>
    private bool _isloaded;
    /// <summary>Предыдущая страница.</summary>
    private IModelMasterPage _backPage;
    /// <summary>Данные.</summary>
    private ModelMasterData _data;
    /// <summary>
    /// Пространство имен устанавливается вручную.
    /// </summary>
    private bool _manualNamespace;
    #region Elements
    /// <summary>
    /// Поле комбинированного списка выбора проекта.
    /// </summary>
    private System.Windows.Controls.ComboBox _projectComboBox;
    /// <summary>
    /// Поле ввода имени будущей модели данных.
    /// </summary>
    private System.Windows.Controls.TextBox _nameTextBox;
    /// <summary>
    /// Поле ввода пространства имен будущей модели данных.
    /// </summary>
    private System.Windows.Controls.TextBox _namespaceTextBox;
    /// <summary>
    /// Флаг "Пустая модель данных".
    /// </summary>
    private System.Windows.Controls.CheckBox _emptyCheckBox;
    #endregion
    #region Public & Private Methods
    /// <summary>
    /// Конструктор.
    /// </summary>
    public NewModelMainPage()
    {
      try
      {
        InitializeComponent();
      }
      catch (System.Exception exc)
      {
        Helper.ShowError("NewModelMainPage.ctor", exc);
      }
    }
    /// <summary>
    /// Заполнить поля выбором проекта.
    /// </summary>
    private void Reload()
    {
      try
      {
        _projectComboBox.Items.Clear();
        foreach (VSProject item in Helper.CurrentProjects)
        {
          _projectComboBox.Items.Add(item);
          // Restores the project already held in _data. Matching uses Equals, so an equal
          // VSProject is selected even if it is a different instance.
          if (item.Equals(_data.Project))
          {
            _projectComboBox.SelectedItem = item;
          }
        }
        RaiseValidate();
      }
      catch (System.Exception exc)
      {
        Helper.ShowError("NewModelMainPage.Reload", exc);
      }
    }
    /// <summary>
    /// Сгенерировать событие Validate.
    /// </summary>
    private void RaiseValidate()
    {
      try
      {
        if (_data.Validate!=null)
        {
          _data.Validate();
        }
      }
      catch (System.Exception exc)
      {
        Helper.ShowError("NewModelMainPage.RaiseValidate", exc);
      }
    }
    /// <summary>
    /// Проверить есть ли в выбранном проекте файлы с таким же именем модели данных.
    /// </summary>
    /// <returns>True - совпадений нет, False - имя уже используется.</returns>
    private bool CheckProjectModelName()
    {
      bool resume = true;
      try
      {
        // Without a project no files are checked and the name is accepted.
        if (_data.Project!=null)
        {
          System.Collections.Generic.List<string> list = Helper.GetProjectFilesTree(_data.Project.ProjectItems);
          foreach (string file in list)
          {
            // Comparison ignores case, so a project file "Orders.x" blocks a model file named
            // "orders.x". A match on any one of the three names counts as taken.
            if (string.Compare(_data.Model.Design.Filename_Model, file, true)==0 || 
                string.Compare(_data.Model.Design.Filename_Code, file, true)==0 || 
                string.Compare(_data.Model.Design.Filename_ExtCode, file, true)==0)
            {
              resume = false;
              break;
            }
          }
        }
      }
      catch (System.Exception exc)
      {
        Helper.ShowError("NewModelMainPage.CheckProjectModelName", exc);
      }
      return resume;
    }
    #endregion
    #region IModelMasterPage
    /// <summary>
    /// Пропустить страницу.
    /// </summary>
    System.EventHandler IModelMasterPage.SkipPage{get;set;}
    /// <summary>
    /// Предыдущая страница.
    /// </summary>
    IModelMasterPage IModelMasterPage.BackPage{get{return _backPage;}set{_backPage=value;}}
    /// <summary>
    /// Данные.
    /// </summary>
    ModelMasterData IModelMasterPage.Data{get{return _data;} set{_data=value;}}
    /// <summary>
    /// Страница заполнена истинными данными.
    /// </summary>
    bool IModelMasterPage.IsValid
    {
      get
      {
        bool valid = true;
        try
        {
          // Checks run in the order project, name, namespace and stop at the first failure.
          if (valid)
          {
            valid = _data.Project!=null;
          }
          if (valid)
          {
            // The name is trimmed on input, so a name made only of spaces counts as empty here.
            valid = !string.IsNullOrEmpty(_data.Model.Name);
          }
          if (valid)
          {
            valid = !string.IsNullOrEmpty(_data.Model.Namespace);
          }
        }
        catch (System.Exception exc)
        {
          Helper.ShowError("NewModelMainPage.IsValid", exc);
        }
        return valid;
      }
    }
    /// <summary>
    /// Действие перед переходом на следующую страницу. В случае обнаружения ошибок возвращает False.
    /// </summary>
    /// <returns>True - нет ошибок, False - есть ошибки.</returns>
    bool IModelMasterPage.BeforeNext()
    {
      bool resume = true;
      try
      {
        // Relies on IsValid having required a project. Path and Filename are set before
        // CheckProjectModelName compares the Design file names. Example: the name "Orders" gives
        // "Orders." followed by ModelFileType.
        _data.Model.Design.Path = System.IO.Path.GetDirectoryName(_data.Project.FullName);
        _data.Model.Filename = _data.Model.Name + "." + ModelDesign.ModelFileType;
        if (!CheckProjectModelName())
        {
          System.Windows.MessageBox.Show("Указанное имя модели данных уже используется в проекте.");
          resume = false;
        }
      }
      catch (System.Exception exc)
      {
        Helper.ShowError("NewModelMainPage.BeforeNext", exc);
      }
      return resume;
    }
    /// <summary>
    /// Действие перед переходом на предыдущую страницу.
    /// </summary>
    void IModelMasterPage.BeforeBack()
    {
    }
    #endregion
    #region Events Handlers
    /// <summary>
    /// Страница загружена. Первичная инициализация и загрузка.
    /// </summary>
    /// <param name="sender">Отправитель.</param>
    /// <param name="e">Параметры события.</param>
    private void this_Loaded(object sender, System.Windows.RoutedEventArgs e)
    {
      try
      {
        // Loaded can fire more than once. The flag keeps the handlers from being attached twice.
        if (!_isloaded)
        {
          _projectComboBox = (System.Windows.Controls.ComboBox)Helper.GetByUid(this, "projectComboBox");
          _projectComboBox.SelectionChanged+=new System.Windows.Controls.SelectionChangedEventHandler(projectComboBox_SelectionChanged);
          _nameTextBox = (System.Windows.Controls.TextBox)Helper.GetByUid(this, "nameTextBox");
          _nameTextBox.TextChanged+=new System.Windows.Controls.TextChangedEventHandler(nameTextBox_TextChanged);
          _namespaceTextBox = (System.Windows.Controls.TextBox)Helper.GetByUid(this, "namespaceTextBox");
          _namespaceTextBox.TextChanged+=new System.Windows.Controls.TextChangedEventHandler(namespaceTextBox_TextChanged);
          _emptyCheckBox = (System.Windows.Controls.CheckBox)Helper.GetByUid(this, "emptyCheckBox");
          // Checked and Unchecked share one handler so that both states reach EmptyModel. An
          // indeterminate state is stored as false.
          _emptyCheckBox.Checked+=new System.Windows.RoutedEventHandler(emptyCheckBox_Checked);
          _emptyCheckBox.Unchecked+=new System.Windows.RoutedEventHandler(emptyCheckBox_Checked);
          // Runs after the handlers are attached. Restoring the selection in Reload therefore
          // raises SelectionChanged, which sets _data.Project and fills in the namespace.
          Reload();
          _isloaded = true;
        }
      }
      catch (System.Exception exc)
      {
        Helper.ShowError("NewModelMainPage.Loaded", exc);
      }
    }
    /// <summary>
    /// Изменен выбранный проект.
    /// </summary>
    /// <param name="sender">Отправитель.</param>
    /// <param name="e">Параметры события.</param>
    private void projectComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
      try
      {
        _data.Project = (VSProject)((System.Windows.Controls.ComboBox)sender).SelectedItem;
        if (!_manualNamespace)
        {
          // Fills in the namespace only while the user has not set it by hand. Setting Text raises
          // namespaceTextBox_TextChanged, which finds the project namespace and leaves
          // _manualNamespace false.
          _namespaceTextBox.Text = _data.Project!=null ? _data.Project.Namespace : string.Empty;
        }
        RaiseValidate();
      }
      catch (System.Exception exc)
      {
        Helper.ShowError("NewModelMainPage.SelectionChangedProjectComboBox", exc);
      }
    }
    /// <summary>
    /// Изменилось название будущей модели данных.
    /// </summary>
    /// <param name="sender">Отправитель.</param>
    /// <param name="e">Параметры события.</param>
    private void nameTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
      try
      {
        // Text is trimmed before it is stored, so leading or trailing spaces never reach the model
        // name.
        _data.Model.Name = (_nameTextBox.Text ?? string.Empty).Trim();
        RaiseValidate();
      }
      catch (System.Exception exc)
      {
        Helper.ShowError("NewModelMainPage.TextChangedNameTextBox", exc);
      }
    }
    /// <summary>
    /// Изменилось пространство имен будущей модели данных.
    /// </summary>
    /// <param name="sender">Отправитель.</param>
    /// <param name="e">Параметры события.</param>
    private void namespaceTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
      try
      {
        _data.Model.Namespace = (_namespaceTextBox.Text ?? string.Empty).Trim();
        // Empty text, or text equal to the project namespace, returns to automatic mode. Example:
        // with project namespace "Shop", typing "Shop.Data" makes it manual, and later project
        // changes leave it alone; clearing the box makes it automatic again.
        if (_data.Model.Namespace==string.Empty || (_data.Project!=null && _data.Project.Namespace==_data.Model.Namespace))
        {
          _manualNamespace = false;
        }
        else
        {
          _manualNamespace = true;
        }
        RaiseValidate();
      }
      catch (System.Exception exc)
      {
        Helper.ShowError("NewModelMainPage.TextChangedNamespaceTextBox", exc);
      }
    }
    /// <summary>
    /// Изменился режим создания модели данных.
    /// </summary>
    /// <param name="sender">Отправитель.</param>
    /// <param name="e">Параметры события.</param>
    private void emptyCheckBox_Checked(object sender, System.Windows.RoutedEventArgs e)
    {
      try
      {
        _data.EmptyModel = _emptyCheckBox.IsChecked??false;
        RaiseValidate();
      }
      catch (System.Exception exc)
      {
        Helper.ShowError("NewModelMainPage.CheckedEmptyCheckBox", exc);
      }
    }
    #endregion
  }
}
