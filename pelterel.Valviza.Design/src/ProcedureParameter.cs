using System;
using System.ComponentModel;
using System.Linq;

namespace pelterel.Valviza.Design
{
    /// <summary>
    /// Сущность параметра процедуры
    /// </summary>
    public class ProcedureParameter : BaseItem
    {
        /// <summary>
        /// Задает и получает имя параметра хранимой процедуры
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
        /// Задает и получает имя параметра метода
        /// </summary>
        internal string D_MethodParameterName
        {
            get
            {
                // The method parameter name is the procedure parameter name with its first letter
                // lowered.
                return XString.FirstToLower(this.Name);
            }
        }

        /// <summary>
        /// Задает и получает тип параметра хранимой процедуры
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
        /// Задает и получает имя системного типа параметра хранимой процедуры
        /// </summary>
        internal string D_SystemTypeName
        {
            get
            {
                return XFieldTypes.GetSysFullName(this.Type, true, BinaryTypes.None);
            }
        }

        /// <summary>
        /// Задает и получает имя типа в БД параметра хранимой процедуры
        /// </summary>
        internal string D_DbTypeName
        {
            get
            {
                return XFieldTypes.GetDbFullName(this.Type);
            }
        }

        /// <summary>
        /// Задает и получает размер параметра хранимой процедуры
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
        /// Задает и получает порядок передачи аргументов
        /// </summary>
        [FieldAttribute()]
        [Browsable(false)]
        public int Order
        {
            get
            {
                return this.GetInt("Order");
            }

            set
            {
                this.SetInt("Order", value);
            }
        }

        /// <summary>
        /// Задает и получает признак выходного параметра
        /// </summary>
        [FieldAttribute()]
        public bool IsOutput
        {
            get
            {
                return this.GetBool("IsOutput", false);
            }

            set
            {
                this.SetBool("IsOutput", value);
            }
        }

        /// <summary>
        /// Задает и получает значение для использования в визуальном редакторе
        /// </summary>
        internal string D_IsOutput
        {
            get
            {
                return this.IsOutput ? "true" : "false";
            }
        }

        /// <summary>
        /// Задает и получает признак необязательного параметра
        /// </summary>
        [FieldAttribute()]
        public bool IsOptional
        {
            get
            {
                return this.GetBool("IsOptional", false);
            }

            set
            {
                this.SetBool("IsOptional", value);
            }
        }

        /// <summary>
        /// Задает и получает значение для использования в визуальном редакторе
        /// </summary>
        internal string D_IsOptional
        {
            get
            {
                return this.IsOptional ? "true" : "false";
            }
        }

        /// <summary>
        /// Создает новый экземпляр объекта
        /// </summary>
        public ProcedureParameter()
        {
            // -1 means no size, and then Size is left out of generated code.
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

            // The owning procedure's name is written first when the owner is a named Procedure.
            if (this.Owner is Procedure && ((Procedure)this.Owner).Name != string.Empty)
            {
                result += XString.Values("{0}Procedure = \"{1}\"", result != string.Empty ? ", " : "", ((Procedure)this.Owner).Name);
            }

            if (this.Name != string.Empty)
            {
                result += XString.Values("{0}Name = \"{1}\"", result != string.Empty ? ", " : "", this.Name);
            }

            // Type is always written, even for the default type.
            result += XString.Values("{0}Type = {1}", result != string.Empty ? ", " : "", this.D_DbTypeName);

            if (this.Size != -1)
            {
                result += XString.Values("{0}Size = {1}", result != string.Empty ? ", " : "", this.Size);
            }

            // Order 0 is the default and is left out of generated code.
            if (this.Order != 0)
            {
                result += XString.Values("{0}Order = {1}", result != string.Empty ? ", " : "", this.Order);
            }

            if (this.IsOutput)
            {
                result += XString.Values("{0}IsOutput = {1}", result != string.Empty ? ", " : "", this.D_IsOutput);
            }

            if (this.IsOptional)
            {
                result += XString.Values("{0}IsOptional = {1}", result != string.Empty ? ", " : "", this.D_IsOptional);
            }

            // E.g. Name "Id", Type written as its db type name, Order 2 gives
            // "[ProcedureParameter(Name = \"Id\", Type = ..., Order = 2)]" after the prefix.
            result = XString.Values("{1}[ProcedureParameter{0}]", result != string.Empty ? XString.Values("({0})", result) : "", prefix);
            return result;
        }
    }
}
