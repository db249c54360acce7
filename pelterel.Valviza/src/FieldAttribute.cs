namespace pelterel.Valviza
{
	using System;
	using System.Reflection;
    using System.Data;

    /// <summary>
	/// Описывает атрибуты, которые устанавливают связь свойства объекта данных с
	/// полем в какой-либо таблице.
	/// 
	/// FieldAttribute может устанавривать связь одного свойства объекта данных только
	/// с одним полем таблицы (но не наоборот).
	/// 
	/// При выполнении запроса данных FieldAttribute обязательно должен содержать имя
	/// поля (физическое или псевдоним), которое возвращается запросом данных.
	/// 
	/// При сохранении объекта данных FieldAttribute определяет имена парамерта
	/// параметризованного запроса, который записывается в свойство атрибута.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
	public sealed class FieldAttribute : Attribute
	{
		#region properties

        /// <summary>
        /// Устанавливает свойство объекта данных, к которому применен атрибут
        /// FieldAttribute
        /// </summary>
        internal PropertyInfo Property { get; set; }

        /// <summary>
        /// Empty until the property is attached, so alias getters fall back to an empty name before
        /// then.
        /// </summary>
        internal string Name
        {
            get
            {
                if (this.Property == null)
                    return String.Empty;

                return this.Property.Name;
            }
        }

        /// <summary>
        /// -1 means no size was given.
        /// </summary>
        private int _size = -1;

        public bool IsKey { get; set; }

        public DbType Type { get; set; }

        public bool IsOutput { get; set; }

        public bool IsIdentity { get; set; }

		/// <summary>
		/// Устанавливает размер поля. Задается для строчных и бинарных типов.
		/// </summary>
		public int Size
		{
			get { return _size; }
			set { _size = value; }
		}

		private bool _forLoad = true;

		public bool ForLoad
		{
			get { return _forLoad; }
            set { _forLoad = value; }
		}

		private string _loadAlias = String.Empty;

		/// <summary>
		/// Устанавливает имя колонки/псевдонима в запросе на выборку. Если не
		/// задан, применяется имя свойства.
		/// </summary>
		public string LoadAlias
		{
			// Empty alias falls back to the property name, e.g. property Title with no alias loads
			// column Title.
			get { return (_loadAlias == String.Empty ? Name : _loadAlias); }
			set { _loadAlias = (value ?? String.Empty).Trim(); }
		}

        private bool _isManualLoad = false;

        public bool IsManualLoad
        {
            get { return _isManualLoad; }
            set { _isManualLoad = value; }
        }

        internal string LoadAliasForMap { get; set; }

        private bool _forSave = true;

		public bool ForSave
		{
			get { return _forSave; }
			set { _forSave = value; }
		}

		private string _saveAlias = String.Empty;

		/// <summary>
        /// Устанавливает имя параметра для сохранения объекта. Если не задан,
        /// применяется имя свойства.
		/// </summary>
		public string SaveAlias
		{
			get { return (_saveAlias == String.Empty ? Name : _saveAlias); }
			set { _saveAlias = (value ?? String.Empty).Trim(); }
		}

		private bool? _forSaveNew = null;

		public bool ForSaveNew
		{
			// Unset per-state flags inherit ForSave, so ForSave = false turns off New, Modified
			// and Deleted unless each is set explicitly.
			get { return (_forSaveNew.HasValue ? _forSaveNew.Value : ForSave); }
			set { _forSaveNew = value; }
		}

		private string _saveAliasNew = String.Empty;

		/// <summary>
        /// Устанавливает имя параметра для сохранения нового объекта. Если не
        /// задан, применяется значение свойства FieldAttribute.SaveAlias.
		/// </summary>
		public string SaveAliasNew
		{
			// Chain of fallbacks: state alias, then SaveAlias, then property name.
			get { return (_saveAliasNew == String.Empty ? SaveAlias : _saveAliasNew); }
			set { _saveAliasNew = (value ?? String.Empty).Trim(); }
		}

		private bool? _forSaveModified = null;

		public bool ForSaveModified
		{
			get { return (_forSaveModified.HasValue ? _forSaveModified.Value : ForSave); }
			set { _forSaveModified = value; }
		}

		private string _saveAliasModified = String.Empty;

		/// <summary>
        /// Устанавливает имя параметра для сохранения измененного объекта. Если
        /// не задан, применяется значение свойства FieldAttribute.SaveAlias.
		/// </summary>
		public string SaveAliasModified
		{
			get { return (_saveAliasModified == String.Empty ? SaveAlias : _saveAliasModified); }
			set { _saveAliasModified = (value ?? String.Empty).Trim(); }
		}

		private bool? _forSaveDeleted = null;

		public bool ForSaveDeleted
		{
			get { return (_forSaveDeleted.HasValue ? _forSaveDeleted.Value : ForSave); }
			set { _forSaveDeleted = value; }
		}

		private string _saveAliasDeleted = String.Empty;

		/// <summary>
        /// Устанавливает имя параметра для удаления объекта. Если не задан,
        /// применяется значение свойства FieldAttribute.SaveAlias.
		/// </summary>
		public string SaveAliasDeleted
		{
			get { return (_saveAliasDeleted == String.Empty ? SaveAlias : _saveAliasDeleted); }
			set { _saveAliasDeleted = (value ?? String.Empty).Trim(); }
		}

		public BinaryTypes BinaryType { get; set; }

        private bool _forArchive = true;

		/// <summary>
		/// Определяет, участвует ли поле в архивировании объекта.
		/// 
		/// Никакие эффекты не наблюдаются при загрузке, сохранении или изменении, если
		/// при описании связанного объекта данных отсутствует атрибут ArchiveAttribute.
		/// </summary>
		public bool ForArchive
		{
			get { return _forArchive; }
			set { _forArchive = value; }
		}

        /// <summary>
        /// Устанавливает поставщика данных для определения типа данных при создании
        /// объекта добавочного параметра.
        /// </summary>
        public Type Provider { get; set; }

        public bool AutoId { get; set; }

		#endregion


        #region internal members

        internal object GetValue(BaseItem item)
        {
            object value = this.Property.GetValue(item, null);
            return value;
        }
        
        
        internal void SetValue(BaseItem item, object value)
        {
            this.Property.SetValue(item, value, null);
        }


        /// <summary>
        /// Value types get their default instance, e.g. 0 for int; reference types get null.
        /// </summary>
        internal void SetDefaultValue(BaseItem item)
        {
            if (this.Property.PropertyType.IsValueType)
            {
                this.Property.SetValue(item, Activator.CreateInstance(this.Property.PropertyType), null);
            }
            else
            {
                this.Property.SetValue(item, null, null);
            }
        }
        #endregion
    }
}
