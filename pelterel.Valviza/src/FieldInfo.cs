using System.Data;

namespace pelterel.Valviza
{
    /// <summary>
    /// Определяет описание столбца выходных данных.
    /// </summary>
    public sealed class FieldInfo
    {
        /// <summary>
        /// Имя столбца для сопоставления данных.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Значение, используемое для сопоставления столбцов с полями объекта.
        /// </summary>
        public string LoadAlias { get; private set; }

        /// <summary>
        /// Тип столбца.
        /// </summary>
        public DbType DbType { get; private set; }

        /// <summary>
        /// Описание столбца.
        /// </summary>
        public string Description { get; private set; }

        /// <summary>
        /// Инициализирует новый экземпляр класса FieldInfo.
        /// </summary>
        public FieldInfo(string name, string loadAlias, DbType dbType, string description)
        {
            // Values are stored as given with no checks, so null or empty names and aliases are
            // accepted.
            this.Name = name;
            this.LoadAlias = loadAlias;
            this.DbType = dbType;
            this.Description = description;
        }

        /// <summary>
        /// Инициализирует новый экземпляр класса FieldInfo.
        /// </summary>
        public FieldInfo(string name, string loadAlias)
            : this(name, loadAlias, DbType.AnsiString, null)
        {
        }
    }
}
