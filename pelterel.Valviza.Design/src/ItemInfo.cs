using System;
using System.Collections.Generic;
using System.Reflection;

namespace pelterel.Valviza.Design
{
    /// <summary>
    /// Хранит информацию об объекте (типах его полей)
    /// </summary>
    internal class ItemInfo
    {
        /// <summary>
        /// Задает и получает тип объекта
        /// </summary>
        public Type Type
        {
            get;

            private set;
        }

        /// <summary>
        /// Задает и получает поля объекта
        /// </summary>
        public Dictionary<string, FieldAttribute> Fields
        {
            get;

            private set;
        }

        /// <summary>
        /// Создает новый экземлпяр клсса
        /// </summary>
        /// <param name="type">Тип объекта</param>
        private ItemInfo(Type type)
        {
            this.Type = type;
        }

        /// <summary>
        /// Получает тип объекта
        /// </summary>
        /// <param name="type">Тип объекта</param>
        /// <returns>Тип объекта</returns>
        public static ItemInfo GetInfo(Type type)
        {
            ItemInfo result;

            // Info is built once per type and cached in a static dictionary; it is added to the
            // cache before being read, and the dictionary is not synchronized.
            if (!_types.TryGetValue(type, out result))
            {
                result = new ItemInfo(type);
                _types.Add(type, result);

                result.ReadInfo();
            }

            return result;
        }

        /// <summary>
        /// Читает информацию об объекте
        /// </summary>
        private void ReadInfo()
        {
            this.ReadFields();
        }

        /// <summary>
        /// Читает информацию о полях объекта
        /// </summary>
        private void ReadFields()
        {
            this.Fields = new Dictionary<string, FieldAttribute>();

            // Public and non-public instance properties are scanned; only those carrying exactly
            // one FieldAttribute become fields.
            foreach (PropertyInfo prop in this.Type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                object[] attributes = prop.GetCustomAttributes(typeof(FieldAttribute), false);

                if (attributes.Length == 1)
                {
                    FieldAttribute attribute = (FieldAttribute)attributes[0];
                    // The attribute instance is bound to its property so that its Name is the
                    // property name.
                    attribute.Property = prop;

                    // Two properties with the same name in the scanned set would make Add throw.
                    this.Fields.Add(attribute.Name, attribute);
                }
            }
        }

        /// <summary>
        /// Определяет, не является ли поле устаревшим
        /// </summary>
        /// <param name="name">Имя поля</param>
        /// <returns>Признак, является ли поле устаревшим</returns>
        public bool IsObsoleteField(string name)
        {
            // Any name with no matching field, including one no longer declared, counts as
            // obsolete.
            return (!this.Fields.ContainsKey(name));
        }

        /// <summary>
        /// Получает признак, что поле влияет на статус объекта
        /// </summary>
        /// <param name="name">Имя поля</param>
        /// <returns>Признак, что поле влияет на статус объекта</returns>
        public bool IsAffectChangesField(string name)
        {
            try
            {
                // An unknown field name makes the lookup throw, which is turned into false.
                return this.Fields[name].IsAffectChanges;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Хранит типы объектов
        /// </summary>
        private static Dictionary<Type, ItemInfo> _types = new Dictionary<Type, ItemInfo>();
    }
}
