using System;
using System.ComponentModel;
using System.IO;
using System.Xml;

namespace pelterel.Valviza.Design
{
    /// <summary>
    /// Модель объекта
    /// </summary>
    public abstract class BaseModel : BaseItem
    {
        /// <summary>
        /// Получает версию модели
        /// </summary>
        /// <returns>Версия модели</returns>
        protected abstract Version GetActualVersion();

        /// <summary>
        /// Получает экземпляр сущности
        /// </summary>
        /// <param name="name">Имя (тег) сущности</param>
        /// <returns>Объект сущности</returns>
        protected abstract IXmlItem GetInstance(string name);

        /// <summary>
        /// Задает и получает имя файла, в котором хранится информация о модели
        /// </summary>
        [Browsable(false)]
        public string Filename
        {
            get;

            set;
        }

        /// <summary>
        /// Задает и получает версию модели
        /// </summary>
        [FieldAttribute()]
        [Browsable(false)]
        public int MajorVersion
        {
            get
            {
                return this.GetInt("MajorVersion");
            }

            set
            {
                this.SetInt("MajorVersion", value);
            }
        }

        /// <summary>
        /// Задает и получает версию модели
        /// </summary>
        [FieldAttribute()]
        [Browsable(false)]
        public int MinorVersion
        {
            get
            {
                return this.GetInt("MinorVersion");
            }

            set
            {
                this.SetInt("MinorVersion", value);
            }
        }

        /// <summary>
        /// Задает и получает версию модели
        /// </summary>
        [FieldAttribute()]
        [Browsable(false)]
        public int BuildVersion
        {
            get
            {
                return this.GetInt("BuildVersion");
            }

            set
            {
                this.SetInt("BuildVersion", value);
            }
        }

        /// <summary>
        /// Задает и получает версию модели
        /// </summary>
        [FieldAttribute()]
        [Browsable(false)]
        public int RevisionVersion
        {
            get
            {
                return this.GetInt("RevisionVersion");
            }

            set
            {
                this.SetInt("RevisionVersion", value);
            }
        }

        #region Constructors

        /// <summary>
        /// Создает новый экземпляр объекта
        /// </summary>
        public BaseModel()
        {
            // New models start stamped with the program's current version.
            Version actualVersion = this.GetActualVersion();

            this.MajorVersion = actualVersion.Major;
            this.MinorVersion = actualVersion.Minor;
            this.BuildVersion = actualVersion.Build;
            this.RevisionVersion = actualVersion.Revision;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Проверяет совместимость команды с версией модели
        /// </summary>
        /// <returns>Признак совместимости с версией модели. -1 модель старая, 1 модель новая, 0 совместимы</returns>
        public int CheckModelVersion()
        {
            int result;

            Version actualVersion = this.GetActualVersion();

            if (this.MajorVersion < actualVersion.Major)
            {
                result = -1;
            }
            else if (this.MajorVersion > actualVersion.Major)
            {
                result = 1;
            }
            else if (this.MinorVersion < actualVersion.Minor)
            {
                result = -1;
            }
            else if (this.MinorVersion > actualVersion.Minor)
            {
                result = 1;
            }
            else if (this.BuildVersion < actualVersion.Build)
            {
                result = -1;
            }
            else if (this.BuildVersion > actualVersion.Build)
            {
                result = 1;
            }
            else if (this.RevisionVersion < actualVersion.Revision)
            {
                result = -1;
            }
            else if (this.RevisionVersion > actualVersion.Revision)
            {
                result = 1;
            }
            else
            {
                result = 0;
            }

            return result;
        }

        /// <summary>
        /// Создает экземпляр сущности
        /// </summary>
        /// <param name="name">Имя (тег) сущности</param>
        /// <returns>Объект сущности</returns>
        internal IXmlItem CreateInstance(string name)
        {
            return this.GetInstance(name);
        }

        /// <summary>
        /// Загружает из файла
        /// </summary>
        /// <typeparam name="TModel">Тип модели объекта</typeparam>
        /// <param name="filename">Имя загружаемого файла</param>
        /// <returns>Модель объекта</returns>
        protected static TModel Load<TModel>(string filename) where TModel : BaseModel, new()
        {
            TModel result = null;

            if (File.Exists(filename))
            {
                XmlDocument xml = new XmlDocument();
                // With no resolver, external entities and DTDs referenced by the file are not
                // fetched during load.
                xml.XmlResolver = null;

                xml.Load(filename);

                result = new TModel();
                ((IXmlItem)result).ReadXml(result, xml.DocumentElement);
            }
            else
            {
                // A missing file yields a fresh model at the current version rather than an error;
                // Filename is still set so a later Save creates it.
                result = new TModel();
            }

            result.Filename = filename;
            return result;
        }

        /// <summary>
        /// Сохраняет в файл под другим именем
        /// </summary>
        /// <param name="filename">Имя файла</param>
        public void SaveAs(string filename)
        {
            this.Filename = filename;
            this.Save();
        }

        /// <summary>
        /// Сохраняет экземпляр объекта
        /// </summary>
        public void Save()
        {
            // Saving always restamps the model with the current version, so a file loaded from an
            // older version is written as current.
            Version actualVersion = this.GetActualVersion();
            this.MajorVersion = actualVersion.Major;
            this.MinorVersion = actualVersion.Minor;
            this.BuildVersion = actualVersion.Build;
            this.RevisionVersion = actualVersion.Revision;

            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.IndentChars = "\t";
            settings.NewLineChars = "\n";
            // Output is tab-indented with "\n" line breaks and no XML declaration.
            settings.OmitXmlDeclaration = true;

            using (XmlWriter writer = XmlWriter.Create(this.Filename, settings))
            {
                ((IXmlItem)this).WriteXml(writer);

                writer.Flush();
                writer.Close();
            }
        }

        #endregion
    }
}
