using System;
using System.Reflection;

namespace pelterel.Valviza.Design
{
    /// <summary>
    /// Помечает свойство как поле объекта
    /// </summary>
    public sealed class FieldAttribute : Attribute
    {
        /// <summary>
        /// Задает и получает свойство, к которому примненен атрибут
        /// </summary>
        internal PropertyInfo Property
        {
            get;

            set;
        }

        /// <summary>
        /// Получает имя
        /// </summary>
        internal string Name
        {
            get
            {
                // Empty until the attribute is bound to a property by ItemInfo.
                return this.Property != null ? this.Property.Name : string.Empty;
            }
        }

        /// <summary>
        /// Задает и получает влияние на статус объекта
        /// </summary>
        public bool IsAffectChanges
        {
            get
            {
                return this._isAffectChanges;
            }
            set
            {
                this._isAffectChanges = value;
            }
        }

        /// <summary>
        /// Хранит влияние на статус объекта
        /// </summary>
        private bool _isAffectChanges = true;
    }
}
