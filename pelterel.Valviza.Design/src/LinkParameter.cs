using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace pelterel.Valviza.Design
{
    /// <summary>
    /// Сущность параметра связи
    /// </summary>
    public class LinkParameter : BaseItem
    {
        /// <summary>
        /// Задает и получает имя параметра в связанном объекте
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
                this.SetStringNotNull("Name", value);
            }
        }

        /// <summary>
        /// Задает и получает выражение, по которым осуществляется связь
        /// </summary>
        /// <value>В зависимости от IsModelParameters значение представляет собой имя параметра модели или имя поля головного объекта</value>
        [FieldAttribute()]
        [TypeConverter(typeof(ValueValueConverter))]
        public string Value
        {
            get
            {
                return this.GetStringNotNull("Value");
            }

            set
            {
                this.SetStringNotNull("Value", value);
            }
        }

        /// <summary>
        /// Задает и получает значение, определяющее источник значения для параметра связи (параметр или поле)
        /// </summary>
        [FieldAttribute()]
        public bool IsModelParameter
        {
            get
            {
                return this.GetBool("IsModelParameter", false);
            }

            set
            {
                // The value is stored first, then Value is checked against the newly chosen kind
                // of source.
                this.SetBool("IsModelParameter", value);

                if (Owner != null)
                {
                    if (value)
                    {
                        // When switched to model parameters, a Value that names no model parameter
                        // is cleared.
                        Model model = (Model)((Item)((Link)Owner).Owner).Owner;

                        if (!model.Parameters.Exists(delegate(ModelParameter it) { return it.Name == this.Value; }))
                        {
                            Value = string.Empty;
                        }
                    }
                    else
                    {
                        // When switched to fields, a Value that names no field of the owning item
                        // is cleared.
                        Item head = (Item)((Link)Owner).Owner;

                        if (!head.Fields.Exists(delegate(Field it) { return it.Name == this.Value; }))
                        {
                            Value = string.Empty;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Задает и получает значение для использования в визуальном редакторе
        /// </summary>
        internal string D_IsModelParameter
        {
            get
            {
                return this.IsModelParameter ? "true" : "false";
            }
        }

        #region Constructors

        /// <summary>
        /// Создает новый экземпляр объекта
        /// </summary>
        public LinkParameter()
        {
        }

        #endregion

        /// <summary>
        /// Генерирует код атрибутов
        /// </summary>
        /// <param name="prefix">Префикс</param>
        /// <returns>Код атрибутов</returns>
        internal string GenerateAttributeCode(string prefix)
        {
            string result = string.Empty;

            if (this.Name != string.Empty)
            {
                result += XString.Values("{0}Name = \"{1}\"", result != string.Empty ? ", " : "", this.Name);
            }

            if (this.Value != string.Empty)
            {
                result += XString.Values("{0}Value = \"{1}\"", result != string.Empty ? ", " : "", this.Value);
            }

            if (this.IsModelParameter)
            {
                result += XString.Values("{0}IsModelParameter = {1}", result != string.Empty ? ", " : "", this.D_IsModelParameter);
            }

            result = XString.Values("{1}[LinkParameter{0}]", result != string.Empty ? XString.Values("({0})", result) : "", prefix);

            return result;
        }

        /// <summary>
        /// Копирует объект
        /// </summary>
        /// <returns>Копия объекта</returns>
        internal LinkParameter Clone()
        {
            LinkParameter result = new LinkParameter();
            result.Apply(this);

            return result;
        }

        /// <summary>
        /// Применяет параметры объекта к текущему
        /// </summary>
        /// <param name="source">Источник копирования</param>
        internal void Apply(LinkParameter source)
        {
            this.Name = source.Name;
            this.Value = source.Value;
            // Set last: its setter may clear the Value copied just above if it does not fit the
            // new kind, once the copy has an owner.
            this.IsModelParameter = source.IsModelParameter;
        }

        #region Value Converters

        /// <summary>
        /// Осуществляет преобразования для поля "Value" при редактировании
        /// </summary>
        public class ValueValueConverter : StringConverter
        {
            /// <summary>
            /// Создает новый экземпляр объекта 
            /// </summary>
            public ValueValueConverter()
            { 
            }

            /// <summary>
            /// Может ли объект переключать список значений, соответствующий методу GetStandardValues
            /// </summary>
            /// <param name="context">Поставщик контекста</param>
            /// <returns>true, если метод GetStandardValuesSupported() поддерживается; иначе - false</returns>
            public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
            {
                return true;
            }

            /// <summary>
            /// Является ли коллекция значений закрытым множеством
            /// </summary>
            /// <param name="context">Поставщик контекста</param>
            /// <returns>true, если является закрытым множеством; иначе - false</returns>
            public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
            {
                return true;
            }

            /// <summary>
            /// Создает экземпляр объекта, который может быть установлен для EditValue,
            /// используя заданный контекст и сервис пользовательского интерфейса
            /// </summary>
            /// <param name="context">Поставщик контекста</param>
            /// <returns>Список значений</returns>
            public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
            {
                StandardValuesCollection result = null;
                List<string> availableValues = new List<string>();

                if (context.Instance is LinkParameter && ((LinkParameter)context.Instance).Owner is Link)
                {
                    LinkParameter linkParameter = (LinkParameter)context.Instance;

                    // The offered values follow IsModelParameter: model parameter names, or field
                    // names of the item that owns the link.
                    if (linkParameter.IsModelParameter)
                    {
                        Model model = (Model)((Item)((Link)linkParameter.Owner).Owner).Owner;

                        foreach (ModelParameter parameter in model.Parameters)
                        {
                            availableValues.Add(parameter.Name);
                        }
                    }
                    else
                    {
                        Item head = (Item)((Link)linkParameter.Owner).Owner;

                        foreach (Field field in head.Fields)
                        {
                            availableValues.Add(field.Name);
                        }
                    }
                }

                availableValues.Sort(delegate(string x, string y)
                {
                    return string.Compare(x, y);
                });

                result = new StandardValuesCollection(availableValues);

                return result;
            }
        }

        #endregion
    }
}
