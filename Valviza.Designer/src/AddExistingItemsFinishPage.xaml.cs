/*
 * Final page of a wizard that adds existing data sources to a model. It shows a text description
 * of the shared wizard data and then calls that data's Validate callback. When the user moves on,
 * it reads the database schema for each item in AddedItems, places the items on the design
 * surface, and fills them with fields and parameters. Data must be assigned before the page's
 * Loaded event fires, because Reload reads it on first load.
 */
namespace pelterel.Valviza.Design
{
  /// <summary>
  /// Последняя страница мастера добавления источников данных в существующею модель.
  /// </summary>
  public partial class AddExistingItemsFinishPage : System.Windows.Controls.UserControl, IModelMasterPage
  {
    /// <summary>Загружена.</summary>
    private bool _isloaded;
    /// <summary>Предыдущая страница.</summary>
    private IModelMasterPage _backPage;
    /// <summary>Данные.</summary>
    private ModelMasterData _data;
    #region Elements
    /// <summary>
    /// Тестовое поле описания будущей модели данных.
    /// </summary>
    private System.Windows.Controls.TextBlock _descriptionTextBlock;
    #endregion
    #region Public & Private Methods
    /// <summary>
    /// Конструктор.
    /// </summary>
    public AddExistingItemsFinishPage()
    {
      try
      {
        // A failure while building the XAML is shown to the user and not rethrown, so the page
        // object still gets created.
        InitializeComponent();
      }
      catch (System.Exception exc)
      {
        Helper.ShowError("AddExistingItemsFinishPage.ctor", exc);
      }
    }
    /// <summary>
    /// Перезагрузить страницу.
    /// </summary>
    private void Reload()
    {
      try
      {
        // The whole summary text comes from the data object's ToString, so the page has no layout
        // logic of its own.
        _descriptionTextBlock.Text = _data.ToString();
        RaiseValidate();
      }
      catch (System.Exception exc)
      {
        Helper.ShowError("AddExistingItemsFinishPage.Load", exc);
      }
    }
    /// <summary>
    /// Сгенерировать событие Validate.
    /// </summary>
    private void RaiseValidate()
    {
      try
      {
        // Validate is an optional callback, so a wizard that does not set it skips this step
        // quietly.
        if (_data.Validate!=null)
        {
          _data.Validate();
        }
      }
      catch (System.Exception exc)
      {
        Helper.ShowError("AddExistingItemsFinishPage.RaiseValidate",exc);
      }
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
    IModelMasterPage IModelMasterPage.BackPage{get{return _backPage;} set{_backPage=value;}}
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
        // This page collects no input, so navigation is never blocked by it.
        return true;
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
        // The schema helper is chosen by the model's provider, and one connection string built
        // from the model's design settings is shared by every item below.
        BaseProviderSchema schema = BaseProviderSchema.GetDbSchemaScripts(_data.Model.Design.DbProvider);
        string connectionString = schema.GetConnectionString(_data.Model.Design.Server, _data.Model.Design.Database, _data.Model.Design.IntegratedSecurity, _data.Model.Design.User, _data.Model.Design.Password);
        foreach (Item item in _data.AddedItems)
        {
          item.CheckDesign();
          // Left and Top get the same value, so items are placed diagonally 24 units apart, for
          // example the third item (index 2) at 72,72.
          item.Design.Left = item.Design.Top = (_data.AddedItems.IndexOf(item) + 1) * 24;
          // Only the first source of each item decides which schema queries run.
          switch (item.Sources[0].Type)
          {
            case SourceTypes.Table:
              foreach (Field field in schema.GetTableItemFields(connectionString, item.Sources[0].DbObject))
              {
                item.AddField(field);
              }
              break;
            case SourceTypes.View:
              foreach (Field field in schema.GetViewItemFields(connectionString, item.Sources[0].DbObject))
              {
                item.AddField(field);
              }
              break;
            case SourceTypes.Function:
              foreach (Field field in schema.GetFunctionItemFields(connectionString, item.Sources[0].DbObject))
              {
                item.AddField(field);
              }
              foreach (SourceParameter parameter in schema.GetFunctionItemParameters(connectionString, item.Sources[0].DbObject))
              {
                item.Sources[0].AddParameter(parameter);
              }
              break;
            // For procedures, parameters are added first because the field query below receives
            // the source's parameter list.
            case SourceTypes.Procedure:
              foreach (SourceParameter parameter in schema.GetProcedureItemParameters(connectionString, item.Sources[0].DbObject))
              {
                item.Sources[0].AddParameter(parameter);
              }
              foreach (Field field in schema.GetProcedureItemFields(connectionString, item.Sources[0].DbObject, item.Sources[0].Parameters.ToList()))
              {
                item.AddField(field);
              }
              break;
            default:
              // This exception ends the loop, so the items after the unsupported one are not
              // processed; the catch below only displays the error.
              throw new CoreException(XString.Values("Тип источника данных '{0}' не поддерживается ({1}).", item.Sources[0].Type, item.Name));
          }
          item.CheckDesign();
        }
      }
      catch (System.Exception exc)
      {
        Helper.ShowError("AddExistingItemsFinishPage.BeforeNext", exc);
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
        // Loaded can fire again when the control is re-attached, and this flag keeps the element
        // lookup and Reload to the first time.
        if (!_isloaded)
        {
          // The text block is found by its Uid at run time rather than through a generated field.
          _descriptionTextBlock = (System.Windows.Controls.TextBlock)Helper.GetByUid(this, "descriptionTextBlock");
          Reload();
          _isloaded = true;
        }
      }
      catch (System.Exception exc)
      {
        Helper.ShowError("AddExistingItemsFinishPage.Loaded", exc);
      }
    }
    #endregion
  }
}
