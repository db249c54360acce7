/*
 * Describes a named, typed model parameter that belongs to a Model and renders it as attribute
 * source text. Renaming a parameter that already has an owner also rewrites every archive type and
 * link parameter in that model that referred to the old name, keeping the model's references
 * consistent. Size uses -1 to mean "not set", and the attribute text leaves out whatever is unset.
 */
using System;

namespace pelterel.Valviza.Design
{
    /// <summary>
    /// Сущность параметра объекта данных
    /// </summary>
    public class ModelParameter : BaseItem
    {
        /// <summary>
        /// Задает и получает имя параметра объекта данных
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
                // A non-null Owner is cast to Model, so a parameter must only be owned by a Model.
                // The inequality check skips the whole scan when the name is unchanged.
                if (Owner != null && Name != value)
                {
                    foreach (ArchiveType archiveType in ((Model)Owner).ArchiveTypes)
                    {
                        // References are matched only against a non-empty old name, so renaming a
                        // parameter away from an empty name never captures unrelated blank
                        // references.
                        if (archiveType.UserModelParameter != string.Empty)
                        {
                            if (archiveType.UserModelParameter == Name)
                            {
                                archiveType.UserModelParameter = value;
                            }
                        }
                    }

                    // Only link parameters flagged IsModelParameter hold model parameter names in
                    // Value. The others hold field names of the head item and are left untouched,
                    // even if their text matches.
                    foreach (Item item in ((Model)Owner).Items)
                    {
                        foreach (Link link in item.Links)
                        {
                            foreach (LinkParameter par in link.Parameters)
                            {
                                if (par.IsModelParameter && par.Value != string.Empty)
                                {
                                    if (par.Value == Name)
                                    {
                                        // This goes through the LinkParameter Value setter, so it
                                        // is stored like any other edit.
                                        par.Value = value;
                                    }
                                }
                            }
                        }
                    }
                }

                // Stored last on purpose: the comparisons above read Name, which must still return
                // the old name while the dependants are updated.
                this.SetStringNotNull("Name", value);
            }
        }

        /// <summary>
        /// Задает и получает описание параметра объекта данных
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
        /// Задает и получает тип параметра объекта данных
        /// </summary>
        [FieldAttribute()]
        public FieldTypes Type
        {
            get
            {
                return this.GetEnum<FieldTypes>("Type");
            }

            set
            {
                this.SetEnum<FieldTypes>("Type", value);
            }
        }

        /// <summary>
        /// Задает и получает имя системного типа параметра объекта данных
        /// </summary>
        internal string D_SystemTypeName
        {
            get
            {
                return XFieldTypes.GetSysFullName(this.Type, true, BinaryTypes.None);
            }
        }

        /// <summary>
        /// Задает и получает имя типа БД параметра объекта данных
        /// </summary>
        internal string D_DbTypeName
        {
            get
            {
                return XFieldTypes.GetDbFullName(this.Type);
            }
        }

        /// <summary>
        /// Задает и получает размер параметра объекта данных
        /// </summary>
        [FieldAttribute()]
        public int Size
        {
            get
            {
                return this.GetInt("Size");
            }

            set
            {
                this.SetInt("Size", value);
            }
        }

        /// <summary>
        /// Создает новый экземпляр объекта
        /// </summary>
        public ModelParameter()
        {
            // -1 means no size was given; GenerateAttributeCode then leaves out the Size argument.
            this.Size = -1;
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
                // Each argument gets a ", " separator only when some text already comes before it.
                result += XString.Values("{0}Name = \"{1}\"", result != string.Empty ? ", " : "", this.Name);
            }

            // Type is always written, so the argument list is never empty and the attribute always
            // has parentheses.
            result += XString.Values("{0}Type = {1}", result != string.Empty ? ", " : "", this.D_DbTypeName);

            if (this.Size != -1)
            {
                result += XString.Values("{0}Size = {1}", result != string.Empty ? ", " : "", this.Size);
            }

            // The prefix goes before the bracket. Example: prefix "\t", Name "Id", Size 10 gives a
            // tab followed by [ModelParameter(Name = "Id", Type = <db type name>, Size = 10)].
            result = XString.Values("{1}[ModelParameter{0}]", result != string.Empty ? XString.Values("({0})", result) : "", prefix);
            return result;
        }
    }
}
