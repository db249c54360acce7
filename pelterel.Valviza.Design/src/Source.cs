using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using pelterel.Valviza.Design;

namespace pelterel.Valviza.Design
{
    /// <summary>
    /// Сущность источника данных
    /// </summary>
    public class Source : BaseItem, IInternalDesignedType, IDesignedType
    {
        /// <summary>
        /// Приостановлено ли переименование зависимостей
        /// </summary>
        private bool _isSuspendedRenamingDependencies = false;

        /// <summary>
        /// Задает и получает тип объекта, который обращается к источнику данных
        /// </summary>
        [FieldAttribute()]
        [RefreshProperties(RefreshProperties.All)]
        public SourceTypes Type
        {
            get
            {
                return this.GetEnum<SourceTypes>("Type");
            }

            set
            {
                this.SetEnum<SourceTypes>("Type", value);
            }
        }

        /// <summary>
        /// Задает и получает тип возвращаемого значения для функций
        /// </summary>
        internal string D_FunctionReturnType
        {
            get
            {
                // The Owner's name becomes the element type of the returned list; with no Item
                // owner the type argument is empty, e.g. "System.Collections.Generic.List<>".
                return XString.Values("System.Collections.Generic.List<{0}>", (Owner is Item) ? ((Item)Owner).Name : "");
            }
        }

        /// <summary>
        /// Задает и получает имя источника данных
        /// </summary>
        [FieldAttribute()]
        public string Name
        {
            get
            {
                return this.GetStringNotNull("Name");
            }

            set
            {
                // Before the new name is stored, links of every item in the model that point at
                // this source's item and use the old name are retargeted, so renaming keeps links
                // consistent. Skipped while renaming is suspended or when the name does not
                // change.
                if (!_isSuspendedRenamingDependencies && Owner != null && Name != value)
                {
                    // Assumes Owner is an Item whose Owner is a Model; any other owner shape
                    // throws an invalid cast here.
                    foreach (Item item in ((Model)((Item)Owner).Owner).Items)
                    {
                        foreach (Link link in item.Links)
                        {
                            if (link.Foreign == ((Item)Owner).Name)
                            {
                                // An unnamed source is referred to by links either as the designer
                                // default value or as an empty string, so both forms match when
                                // the current name is empty.
                                if (Name != string.Empty && link.Source == Name || Name == string.Empty && (link.Source == Constants.DesignerPropertyDefaultValue || link.Source == string.Empty))
                                {
                                    // Links never store an empty source name: clearing the name
                                    // writes the designer default value instead.
                                    link.Source = value == string.Empty ? Constants.DesignerPropertyDefaultValue : value;
                                }
                            }
                        }
                    }
                }

                // Stored after the loop because the loop compares links against the old Name.
                this.SetStringNotNull("Name", value);
            }
        }

        /// <summary>
        /// Получает необходимость в переопределении источника данных
        /// </summary>
        internal bool NeedOverrideItemSource
        {
            get
            {
                // Override is needed when the source is named or has at least one parameter; a
                // null parameter list counts as none.
                return this.Name != string.Empty || (this.Parameters != null && this.Parameters.Count > 0);
            }
        }

        /// <summary>
        /// Задает и получает имя источника данных для связи после переопределения
        /// </summary>
        [Browsable(false)]
        public string D_OverrideItemSourceName
        {
            get
            {
                // An unnamed source falls back to the literal "Select" as the override name.
                return this.Name != string.Empty ? this.Name : "Select";
            }

        }

        /// <summary>
        /// Задает и получает значение для использования в визуальном редакторе
        /// </summary>
        [Browsable(false)]
        public string V_Name
        {
            get
            {
                return this.Name != string.Empty ? this.Name : Constants.DesignerPropertyDefaultValue;
            }
        }

        /// <summary>
        /// Задает и получает описание источника данных
        /// </summary>
        [FieldAttribute()]
        public string Description
        {
            get
            {
                return this.GetStringNotNull("Description");
            }

            set
            {
                this.SetStringNotNull("Description", value);
            }
        }

        /// <summary>
        /// Задает и получает имя объекта в базе данных (функции или процедуры)
        /// </summary>
        [FieldAttribute()]
        public string DbObject
        {
            get
            {
                return this.GetStringNotNull("DbObject");
            }

            set
            {
                this.SetStringNotNull("DbObject", value);
            }
        }

        /// <summary>
        /// Задает и получает параметры источника данных
        /// </summary>
        [FieldAttribute()]
        public SourceParameterList Parameters
        {
            get
            {
                return this.GetItem<SourceParameterList>("Parameters");
            }

            set
            {
                this.SetItem("Parameters", value);
            }
        }

        /// <summary>
        /// Задает и получает признак, что ссылка на источник данных не меняется при добавлении или удалении
        /// </summary>
        [FieldAttribute()]
        public bool IsLoyalty
        {
            get
            {
                return this.GetBool("IsLoyalty", false);
            }

            set
            {
                this.SetBool("IsLoyalty", value);
            }
        }

        /// <summary>
        /// Задает и получает значение для использования в визуальном редакторе
        /// </summary>
        internal string D_IsLoyalty
        {
            get
            {
                return this.IsLoyalty ? "true" : "false";
            }
        }

        /// <summary>
        /// Задает и получает признак, что ссылка на связанные объекты не строится на основе связей, определенных в модели
        /// </summary>
        /// <remarks>Указывает, что в коллекции объекта, использующем обобщение для представления нескольких связанных объектов, не указываются связи</remarks>
        [FieldAttribute()]
        [RefreshProperties(RefreshProperties.All)]
        public bool WithoutLinks
        {
            get
            {
                return this.GetBool("WithoutLinks", false);
            }

            set
            {
                this.SetBool("WithoutLinks", value);
            }
        }

        /// <summary>
        /// Задает и получает значение для использования в визуальном редакторе
        /// </summary>
        internal string D_WithoutLinks
        {
            get
            {
                return this.WithoutLinks ? "true" : "false";
            }
        }

        /// <summary>
        /// Создает новый экземпляр объекта
        /// </summary>
        public Source()
        {
        }

        /// <summary>
        /// Генерирует код атрибутов
        /// </summary>
        /// <param name="prefix">Префикс</param>
        /// <returns>Код атрибутов</returns>
        internal string GenerateAttributeCode(string prefix)
        {
            string result = string.Empty;

            if (this.Type != SourceTypes.Table)
            {
                // Each part is prefixed with ", " only when something was already appended, so the
                // list never starts with a separator.
                result += XString.Values("{0}Type = SourceTypes.{1}", result != string.Empty ? ", " : "", this.Type);
            }

            if (this.Name != string.Empty)
            {
                result += XString.Values("{0}Name = \"{1}\"", result != string.Empty ? ", " : "", this.Name);
            }

            if (this.DbObject != string.Empty)
            {
                result += XString.Values("{0}DbObject = \"{1}\"", result != string.Empty ? ", " : "", this.DbObject);
            }

            if (this.IsLoyalty)
            {
                result += XString.Values("{0}IsLoyalty = {1}", result != string.Empty ? ", " : "", this.D_IsLoyalty);
            }

            if (this.WithoutLinks)
            {
                result += XString.Values("{0}WithoutLinks = {1}", result != string.Empty ? ", " : "", this.D_WithoutLinks);
            }

            // With no parts the brackets stay bare, e.g. prefix "\t" gives "\t[Source]"; with Type
            // Function and Name "Get" it gives "\t[Source(Type = SourceTypes.Function, Name =
            // \"Get\")]".
            result = XString.Values("{1}[Source{0}]", result != string.Empty ? XString.Values("({0})", result) : "", prefix);

            return result;
        }

        /// <summary>
        /// Приостанавливает переименование зависимостей
        /// </summary>
        public void SuspendRenamingDependencies()
        {
            // Suspension does not nest: a second suspend without a resume throws.
            if (this._isSuspendedRenamingDependencies)
            {
                throw new CoreException("Переименование зависимостей уже приостановлено");
            }

            this._isSuspendedRenamingDependencies = true;
        }

        /// <summary>
        /// Возобновляет переименование зависимостей
        /// </summary>
        public void ResumeRenamingDependencies()
        {
            // Resume must match a prior suspend; an unpaired call throws.
            if (!this._isSuspendedRenamingDependencies)
            {
                throw new CoreException("Переименование зависимостей не было приостановлено");
            }

            this._isSuspendedRenamingDependencies = false;
        }

        /// <summary>
        /// Добавляет параметр процедуры источника данных
        /// </summary>
        /// <param name="parameter">Параметр процедуры источника данных</param>
        public void AddParameter(SourceParameter parameter)
        {
            // Owner is set before adding so the parameter belongs to this source once it is in the
            // list.
            parameter.Owner = this;

            // Assumes Parameters is not null; the collection is then marked changed by hand.
            this.Parameters.Add(parameter);
            ((IXmlItem)this.Parameters).HasChanges = true;
        }

        /// <summary>
        /// Удаляет параметр процедуры источника данных
        /// </summary>
        /// <param name="parameter">Параметр хранимой процедуры источника данных</param>
        public void RemoveParameter(SourceParameter parameter)
        {
            // Removing a parameter not in the list still marks the collection changed.
            this.Parameters.Remove(parameter);
            ((IXmlItem)this.Parameters).HasChanges = true;
        }

        #region Methods

        /// <summary>
        /// Получает ассоциированную со сущностью строку
        /// </summary>
        /// <returns>Строка, ассоциированная с сущностью</returns>
        public override string ToString()
        {
            return this.Name != string.Empty ? this.Name : Constants.DesignerPropertyDefaultValue;
        }

        /// <summary>
        /// Выполняет действия, необходимые перед сохранением в xml
        /// </summary>
        protected override void OnBeforeSave()
        {
            base.OnBeforeSave();

            if (this.Parameters != null)
            {
                // Order is written from list position just before saving so that the load-time
                // sort restores the same order.
                this.Parameters.SetOrder();
            }

            ((IInternalDesignedType)this).GetDynamicProperties();
        }

        /// <summary>
        /// Выполняет действия, необходимые после загрузки из xml
        /// </summary>
        protected override void OnAfterLoad()
        {
            base.OnAfterLoad();

            if (this.Parameters != null)
            {
                // Restores the saved sequence by Order. The comparer never returns 0, so equal
                // Order values have no defined relative order.
                this.Parameters.Sort(delegate(SourceParameter a, SourceParameter b)
                {
                    return a.Order > b.Order ? 1 : -1;
                });
            }
        }

        #endregion
        
        #region IInternalDesignedType Members

        /// <summary>
        /// Получает имя для экземпляра использовании в визуальном редакторе
        /// </summary>
        string IInternalDesignedType.EditorName
        {
            get { return XString.Values("{0} [{1}.{2}]", this.GetType().Name, (Owner is Item) ? ((Item)Owner).Name : "?", this.V_Name); }
        }

        /// <summary>
        /// Определяет, какие свойства видимы при определенных условиях
        /// </summary>
        /// <returns>Видимость свойств</returns>
        Dictionary<string, DesignerTypeDescriptor.Browsables> IInternalDesignedType.GetDynamicProperties()
        {
            Dictionary<string, DesignerTypeDescriptor.Browsables> result = new Dictionary<string, DesignerTypeDescriptor.Browsables>();

            result.Add("Type", DesignerTypeDescriptor.Browsables.Yes);
            result.Add("Name", DesignerTypeDescriptor.Browsables.Yes);
            result.Add("Description", DesignerTypeDescriptor.Browsables.Yes);
            result.Add("DbObject", DesignerTypeDescriptor.Browsables.Yes);
            result.Add("IsLoyalty", DesignerTypeDescriptor.Browsables.Yes);
            result.Add("WithoutLinks", DesignerTypeDescriptor.Browsables.Yes);
            DesignerTypeDescriptor.Browsables browsableValueSourceParameter = DesignerTypeDescriptor.Browsables.No;

            // Parameters are shown in the editor only for function and procedure sources.
            if (this.Type == SourceTypes.Function || this.Type == SourceTypes.Procedure)
            {
                browsableValueSourceParameter = DesignerTypeDescriptor.Browsables.Yes;
            }

            result.Add("Parameters", browsableValueSourceParameter);

            return result;
        }

        /// <summary>
        /// Получает объект представления типа, который выделяет и осуществляет управление свойствами
        /// </summary>
        ICustomTypeDescriptor IDesignedType.CurrentDescriptor
        {
            get { return new DesignerTypeDescriptor(this); }
        }

        /// <summary>
        /// Убирает свойства, не попадающие в область видимости
        /// </summary>
        void IInternalDesignedType.ClearUnusedProperties()
        {
            ((DesignerTypeDescriptor)((IDesignedType)this).CurrentDescriptor).ClearUnusedProperties();
        }

        #endregion
    }
}
