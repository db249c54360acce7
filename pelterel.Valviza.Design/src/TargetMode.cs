/*
 * Describes one mode of a model's procedure targets: its name, a database parameter name, and
 * expressions for new, modified and deleted instances. Renaming the mode also rewrites the Mode of
 * every procedure target in the owning model that pointed to it. GenerateAttributeCode emits only
 * the non-empty fields as attribute arguments.
 */
using System;

namespace pelterel.Valviza.Design
{
    /// <summary>
    /// Сущность режимов цели
    /// </summary>
    public class TargetMode : BaseItem
    {
        /// <summary>
        /// Задает и получает имя режима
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
                // A non-null Owner is cast to Model. Nothing is rewritten when the value is
                // unchanged or the mode has no owner yet.
                if (Owner != null && Name != value)
                {
                    foreach (Item item in ((Model)Owner).Items)
                    {
                        // Only procedure targets carry a mode, and items without a Target are
                        // skipped.
                        if (item.Target != null && item.Target.Type == TargetTypes.Procedure)
                        {
                            // An empty mode name is stored in targets as
                            // Constants.DesignerPropertyDefaultValue. An empty old name therefore
                            // matches that placeholder rather than an empty string.
                            if (Name != string.Empty && item.Target.Mode == Name || Name == string.Empty && item.Target.Mode == Constants.DesignerPropertyDefaultValue)
                            {
                                // This is symmetrical: renaming to an empty string writes the
                                // placeholder, so the old-name test above still finds it later.
                                item.Target.Mode = value == string.Empty ? Constants.DesignerPropertyDefaultValue : value;
                            }
                        }
                    }
                }

                // Stored after the loop, because the matching above needs Name to return the old
                // value.
                this.SetStringNotNull("Name", value);
            }
        }

        /// <summary>
        /// Задает и получает имя параметра в базе данных
        /// </summary>
        [FieldAttribute()]
        public string Parameter
        {
            get
            {
                return this.GetStringNotNull("Parameter");
            }

            set
            {
                this.SetStringNotNull("Parameter", value);
            }
        }

        /// <summary>
        /// Задает и получает выражение для нового экземпляра
        /// </summary>
        [FieldAttribute()]
        public string New
        {
            get
            {
                return this.GetStringNotNull("New");
            }

            set
            {
                this.SetStringNotNull("New", value);
            }
        }

        /// <summary>
        /// Задает и получает выражение для измененного экземпляра
        /// </summary>
        [FieldAttribute()]
        public string Modified
        {
            get
            {
                return this.GetStringNotNull("Modified");
            }

            set
            {
                this.SetStringNotNull("Modified", value);
            }
        }

        /// <summary>
        /// Задает и получает выражение для удаленного экземпляра
        /// </summary>
        [FieldAttribute()]
        public string Deleted
        {
            get
            {
                return this.GetStringNotNull("Deleted");
            }

            set
            {
                this.SetStringNotNull("Deleted", value);
            }
        }

        /// <summary>
        /// Создает новый экземпляр объекта
        /// </summary>
        public TargetMode()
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

            if (this.Name != string.Empty)
            {
                // The ", " separator is added only when an earlier argument was already written.
                result += XString.Values("{0}Name = \"{1}\"", result != string.Empty ? ", " : "", this.Name);
            }

            if (this.Parameter != string.Empty)
            {
                result += XString.Values("{0}Parameter = \"{1}\"", result != string.Empty ? ", " : "", this.Parameter);
            }

            if (this.New != string.Empty)
            {
                result += XString.Values("{0}New = \"{1}\"", result != string.Empty ? ", " : "", this.New);
            }

            if (this.Modified != string.Empty)
            {
                result += XString.Values("{0}Modified = \"{1}\"", result != string.Empty ? ", " : "", this.Modified);
            }

            if (this.Deleted != string.Empty)
            {
                result += XString.Values("{0}Deleted = \"{1}\"", result != string.Empty ? ", " : "", this.Deleted);
            }

            // If all five fields are empty the parentheses are dropped, giving prefix +
            // [TargetMode]. Example: Name "Edit", Parameter "mode" gives [TargetMode(Name =
            // "Edit", Parameter = "mode")].
            result = XString.Values("{1}[TargetMode{0}]", result != string.Empty ? XString.Values("({0})", result) : "", prefix);
            return result;
        }
    }
}
