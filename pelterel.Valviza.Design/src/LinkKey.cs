using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace pelterel.Valviza.Design
{
    /// <summary>
    /// Сущность ключа связи
    /// </summary>
    public class LinkKey : BaseItem
    {
        /// <summary>
        /// Задает и получает имя поля в головном объекте
        /// </summary>
        [FieldAttribute()]
        [TypeConverter(typeof(PrimaryValueConverter))]
        public string Primary
        {
            get
            {
                return this.GetStringNotNull("Primary");
            }

            set
            {
                this.SetStringNotNull("Primary", value);
            }
        }

        /// <summary>
        /// Задает и получает имя поля в связанном объекте
        /// </summary>
        [FieldAttribute()]
        [TypeConverter(typeof(ForeignValueConverter))]
        public string Foreign
        {
            get
            {
                return this.GetStringNotNull("Foreign");
            }

            set
            {
                this.SetStringNotNull("Foreign", value);
            }
        }

        /// <summary>
        /// Создает новый экземпляр объекта
        /// </summary>
        public LinkKey()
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

            if (this.Primary != string.Empty)
            {
                result += XString.Values("{0}Primary = \"{1}\"", result != string.Empty ? ", " : "", this.Primary);
            }

            if (this.Foreign != string.Empty)
            {
                result += XString.Values("{0}Foreign = \"{1}\"", result != string.Empty ? ", " : "", this.Foreign);
            }

            // Same shape as the other generators: e.g. Primary "Id" and Foreign "ParentId" give
            // "[LinkKey(Primary = \"Id\", Foreign = \"ParentId\")]" after the prefix.
            result = XString.Values("{1}[LinkKey{0}]", result != string.Empty ? XString.Values("({0})", result) : "", prefix);

            return result;
        }

        /// <summary>
        /// Копирует объект
        /// </summary>
        /// <returns>Копия объекта</returns>
        public LinkKey Clone()
        {
            LinkKey result = new LinkKey();
            // Copies only Primary and Foreign; Owner is left unset on the copy.
            result.Apply(this);

            return result;
        }

        /// <summary>
        /// Применяет параметры объекта к текущему
        /// </summary>
        /// <param name="source">Источник копирования</param>
        internal void Apply(LinkKey source)
        {
            this.Primary = source.Primary;
            this.Foreign = source.Foreign;
        }

        #region Value Converters

        /// <summary>
        /// Осуществляет преобразования для поля "Primary" при редактировании
        /// </summary>
        public class PrimaryValueConverter : StringConverter
        {
            /// <summary>
            /// Создает новый экземпляр объекта 
            /// </summary>
            public PrimaryValueConverter()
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
                // Exclusive, so the editor allows only values from the list.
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

                // Offers the field names of the item that owns the link; outside a link the list
                // is empty.
                if (context.Instance is LinkKey && ((LinkKey)context.Instance).Owner is Link)
                {
                    Item head = (Item)((Link)((LinkKey)context.Instance).Owner).Owner;

                    foreach (Field field in head.Fields)
                    {
                        availableValues.Add(field.Name);
                    }
                }

                // The list is sorted by culture-sensitive string comparison.
                availableValues.Sort(delegate(string x, string y)
                {
                    return string.Compare(x, y);
                });

                result = new StandardValuesCollection(availableValues);

                return result;
            }
        }

        /// <summary>
        /// Осуществляет преобразования для поля "Foreign" при редактировании
        /// </summary>
        public class ForeignValueConverter : StringConverter
        {
            /// <summary>
            /// Создает новый экземпляр объекта 
            /// </summary>
            public ForeignValueConverter()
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

                if (context.Instance is LinkKey && ((LinkKey)context.Instance).Owner is Link)
                {
                    Link link = (Link)((LinkKey)context.Instance).Owner;
                    Item head = (Item)link.Owner;
                    Model model = (Model)head.Owner;

                    // The linked item is looked up by the link's Foreign name; if none matches, no
                    // values are offered.
                    Item slave = model.Items.Find(delegate(Item it)
                    {
                        return it.Name == link.Foreign;
                    });

                    if (slave != null)
                    {
                        foreach (Field field in slave.Fields)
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
