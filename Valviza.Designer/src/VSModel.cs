using System;
using System.IO;
using EnvDTE;

namespace pelterel.Valviza.Design
{
  /// <summary>
  /// Класс, который хранит или описывает свойства модели, находящейся в рабочем пространстве
  /// </summary>
  internal class VSModel
  {
    string _path = string.Empty;
    string _filename = string.Empty;
    string _name = string.Empty;
    string _projectName = string.Empty;

    #region Основные методы

    /// <summary>
    /// Конструктор
    /// </summary>
    /// <param name="projectitem">Ссылка на элемент проекта в VS</param>
    public VSModel(ProjectItem projectitem)
    {
      // Проверить на пустую ссылку
      CoreException.CheckEmpty("projectitem", projectitem);

      // Сохранить ссылку
      ProjectItem = projectitem;

      // Получить атрибуты окружения
      _path = Path;
      // The values are cached at construction so the getters still have values after ProjectItem
      // is cleared.
      _filename = Filename;
      _name = Name;
      _projectName = ProjectName;
    }

    /// <summary>
    /// Загрузить модель
    /// </summary>
    public void Load()
    {
      // CheckDesign runs right after loading, so a Model is assigned even if that check throws.
      this.Model = Model.Load(FilenameSXM);          // Загружаем метаданные
      this.Model.CheckDesign();                  // Загружаем данные
    }

    /// <summary>
    /// Сохранить модель
    /// </summary>
    public void Save()
    {
      if (this.Model != null)
        this.Model.Save();
    }

    /// <summary>
    /// Выполнить сборку на основе приведения к строковому типу
    /// </summary>
    /// <returns>Проекция объекта</returns>
    public override string ToString()
    {
      // Project item access can fail once the item is removed from the solution, so a fixed text
      // is returned instead.
      try { return XString.Values("{0} | {1}", Name, ProjectName); }
      catch { return "undefined model"; };
    }

    /// <summary>
    /// Получить хэш-код по элементу проекта
    /// </summary>
    /// <returns>Хэш-код</returns>
    public override int GetHashCode()
    {
      // Hashed by ProjectItem, as Equals matches by it, so equal models have equal hash codes.
      return ProjectItem != null ? ProjectItem.GetHashCode() : base.GetHashCode();
    }

    /// <summary>
    /// Удостовериться в том, что объекты равны по ссылке или содержимому
    /// </summary>
    /// <param name="obj">Внешний объект</param>
    /// <returns>true/false</returns>
    public override bool Equals(object obj)
    {
      bool result = base.Equals(obj);
      if (!result)
      {
        VSModel target = obj as VSModel;
        if (target != null && ProjectItem != null)
          result = ProjectItem.Equals(target.ProjectItem);
      };

      return result;
    }
    #endregion

    #region Публичные свойства

    /// <summary>
    /// Получить/задать ссылку на элемент проекта в IDE
    /// </summary>
    public ProjectItem ProjectItem
    { get; private set; }

    /// <summary>
    /// Получить проект подключения
    /// </summary>
    public Project Project
    {
      get { return ProjectItem == null ? null : ProjectItem.ContainingProject; }
    }

    /// <summary>
    /// Получить путь к файлу дескриптора данных
    /// </summary>
    public string Path
    {
      // Only the first file name of the project item decides the folder.
      get { return ProjectItem == null ? _path : System.IO.Path.GetDirectoryName(ProjectItem.get_FileNames(0)); }
    }

    /// <summary>
    /// Получить имя файла дескриптора данных
    /// </summary>
    public string Filename
    {
      get { return ProjectItem == null ? _filename : ProjectItem.Name; }
    }

    /// <summary>
    /// Получить имя модели данных
    /// </summary>
    public string Name
    {
      get { return ProjectItem == null ? _name : System.IO.Path.GetFileNameWithoutExtension(Filename); }
    }

    /// <summary>
    /// Получить имя проекта, в котором расположен дескриптор целиком
    /// </summary>
    public string ProjectName
    {
      get { return Project == null ? _projectName : System.IO.Path.GetFileNameWithoutExtension(Project.Name); }
    }

    /// <summary>
    /// Получить имя файла дескриптора данных
    /// </summary>
    public string FilenameSXM
    {
      // Joins with a backslash, for example "C:\\Proj" and "A.sxm" give "C:\\Proj\\A.sxm".
      get { return XString.Values("{0}\\{1}", Path, Filename); }
    }

    /// <summary>
    /// Получить/задать модел данных
    /// </summary>
    public Valviza.Design.Model Model
    { get; private set; }

    #endregion
  }
}
