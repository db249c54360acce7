using System;
using System.Collections.Generic;
using System.Reflection;
using System.Data;

namespace pelterel.Valviza
{
    /// <summary>
    /// Определяет внешний ключ элемента данных.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public sealed class LinkAttribute : Attribute
    {
        #region Implementation
        internal PropertyInfo Property { get; set; }
        /// <summary>
        /// Yields an empty name while Property is unassigned, so the name can be read before the
        /// attribute is bound to a property.
        /// </summary>
        internal string Name { get { return this.Property == null ? string.Empty : this.Property.Name; } }
        private LinkTypes _type;
        private LinkModes _mode;
        private Type _foreign;
        internal ItemInfo ForeignInfo { get; set; }
        private string _source = string.Empty;
        internal SourceAttribute SourceInfo { get; set; }
        /// <summary>
        /// An empty source is shown as the default label; Source is trimmed on assignment, so a
        /// value of blanks also counts as empty here.
        /// </summary>
        internal string DisplaySource { get { return this._source == string.Empty ? "по умолчанию" : this._source; } }
        private List<LinkKeyAttribute> _keys = new List<LinkKeyAttribute>();
        private List<LinkParameterAttribute> _parameters = new List<LinkParameterAttribute>();
        private string _function = string.Empty;
        private LinkRules _deleteRule;
        internal MethodInfo FunctionInfo { get; set; }
        internal void InitializeValue(BaseItem item)
        {
            // The returned value is discarded; the call only runs the property getter. Property
            // must already be set, or this throws.
            this.Property.GetValue(item, null);
        }
        internal void SetValue(BaseItem item, object value)
        {
            this.Property.SetValue(item, value, null);
        }
        #endregion

        #region Properties
        /// <summary>
        /// Получает или задает тип загружаемого свойства.
        /// </summary>
        public LinkTypes Type { get { return this._type; } set { this._type = value; } }

        /// <summary>
        /// Получает или задает режим загрузки свойства.
        /// </summary>
        public LinkModes Mode { get { return this._mode; } set { this._mode = value; } }

        /// <summary>
        /// Получает или задает тип внешнего элемента данных.
        /// </summary>
        public Type Foreign { get { return this._foreign; } set { this._foreign = value; } }

        /// <summary>
        /// Получает или задает источник внешнего объекта.
        /// </summary>
        /// <remarks>
        /// Определяет особые условия доступа к "внешнему" экземпляру объекта. См. описание атрибута Source.
        /// </remarks>
        public string Source
        {
            get
            {
                return this._source;
            }
            set
            {
                // Null and surrounding whitespace are normalized to a trimmed string, so _source
                // is never null, and comparisons with string.Empty cover unset values.
                this._source = (value ?? string.Empty).Trim();
            }
        }

        /// <summary>
        /// Получает список ключей.
        /// </summary>
        internal List<LinkKeyAttribute> Keys { get { return this._keys; } }

        /// <summary>
        /// Получает список параметров.
        /// </summary>
        internal List<LinkParameterAttribute> Parameters { get { return this._parameters; } }

        /// <summary>
        /// Получает или задает имя функции, которая будет возвращать значение, отображаемое в свойстве.
        /// </summary>
        public string Function
        {
            get
            {
                return _function;
            }
            set
            {
                // The same normalization applies as for Source: null becomes empty, and the name
                // is trimmed.
                _function = (value ?? string.Empty).Trim();
            }
        }

        /// <summary>
        /// Получает или задает правило удаления связи.
        /// </summary>
        public LinkRules DeleteRule { get { return this._deleteRule; } set { this._deleteRule = value; } }

        /// <summary>
        /// Получает или задает тип поставщика данных, к которому принадлежит модель элемента.
        /// </summary>
        public Type Provider { get; set; }
        #endregion
    }
}
