using System;
using System.Data;
using System.Data.Common;
using System.Xml.XPath;
using System.Collections.Generic;
using System.Reflection;

namespace pelterel.Valviza
{
	/// <summary>
	/// Provides a information for the item's type.
	/// </summary>
	internal class ItemInfo
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="ItemInfo"/> class.
		/// </summary>
		/// <param name="type">The type of the item.</param>
		public ItemInfo(Type type)
		{
			_type = type;
		}

		/// <summary>
		/// Gets the item's type.
		/// </summary>
		/// <value>The item's type.</value>
		public Type Type { get { return _type; } }
		
		/// <summary>
		/// Gets the available procedures.
		/// </summary>
		/// <value>The available procedures.</value>
		public List<ProcedureAttribute> Procedures { get { return _procedures; } }

		/// <summary>
		/// Gets the available data sources.
		/// </summary>
		/// <value>The available data sources.</value>
		public List<SourceAttribute> Sources { get { return _sources; } }
		
		/// <summary>
		/// Gets the target info.
		/// </summary>
		/// <value>The target info.</value>
		public TargetAttribute Target { get { return _target; } }

		/// <summary>
		/// Gets a value indicating whether this <see cref="ItemInfo"/> is read only.
		/// </summary>
		/// <value><c>true</c> if read only; otherwise, <c>false</c>.</value>
		public bool IsReadOnly { get { return _isReadOnly; } }

		/// <summary>
		/// Gets the editing type.
		/// </summary>
		/// <value>The type of the editing.</value>
		public EditingTypes EditingType { get { return _editingType; } }

		/// <summary>
		/// Gets the editing mode.
		/// </summary>
		/// <value>The type of the editing.</value>
		public EditableModes EditableMode { get { return _editableMode; } }

		/// <summary>
		/// Gets the archive info.
		/// </summary>
		/// <value>The archive info.</value>
		public ArchiveAttribute Archive { get { return _archive; } }
		
		/// <summary>
		/// Gets the item's fields.
		/// </summary>
		/// <value>The item's fields.</value>
		public List<FieldAttribute> Fields { get { return _fields; } }

		/// <summary>
		/// Gets the manual fields.
		/// </summary>
		/// <value>The manual fields.</value>
		public List<FieldAttribute> ManualFields { get { return _manualFields; } }
		
		/// <summary>
		/// Gets a value indicating whether there are Manual fields.
		/// </summary>
		/// <value><c>true</c> if there are Manual fields; otherwise, <c>false</c>.</value>
		public bool HasManualFields { get { return _hasManualFields; } }

		/// <summary>
		/// Gets the fields for load.
		/// </summary>
		/// <value>The fields for load.</value>
		public List<FieldAttribute> FieldsForLoad { get { return _fieldsForLoad; } }

		/// <summary>
		/// Gets the fields for save.
		/// </summary>
		/// <value>The fields for save.</value>
		public List<FieldAttribute> FieldsForSave { get { return _fieldsForSave; } }

		/// <summary>
		/// Gets the fields for save to new items.
		/// </summary>
		/// <value>The fields for save to new items.</value>
		public List<FieldAttribute> FieldsForSaveNew { get { return _fieldsForSaveNew; } }

		/// <summary>
		/// Gets the fields for save to modified items.
		/// </summary>
		/// <value>The fields for save to modified items.</value>
		public List<FieldAttribute> FieldsForSaveModified { get { return _fieldsForSaveModified; } }

		/// <summary>
		/// Gets the fields for save to deleted items.
		/// </summary>
		/// <value>The fields for save to deleted items.</value>
		public List<FieldAttribute> FieldsForSaveDeleted { get { return _fieldsForSaveDeleted; } }
		
		/// <summary>
		/// Gets the key fields.
		/// </summary>
		/// <value>The key fields.</value>
		public List<FieldAttribute> KeyFields { get { return _keyFields; } }


        /// <summary>
        /// Gets a value indicating whether this instance contains key fields.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance contain keys; otherwise, <c>false</c>.
        /// </value>
        public bool ContainKeys { get { return _keyFields.Count != 0; } }


		/// <summary>
		/// Gets the key generation fields.
		/// </summary>
		/// <value>The key generation fields.</value>
		public List<FieldAttribute> KeyAutoFields { get { return _keyAutoFields; } }
		
		/// <summary>
		/// Gets a value indicating whether exist GUID key.
		/// </summary>
		/// <value><c>true</c> if exist GUD key; otherwise, <c>false</c>.</value>
		public bool ExistGuidKey { get; private set; }

		/// <summary>
		/// Gets the output fields.
		/// </summary>
		/// <value>The output fields.</value>
		public List<FieldAttribute> OutputFields { get { return _outputFields; } }

		/// <summary>
		/// Gets the field for identity.
		/// </summary>
		/// <value>The field for identity.</value>
		public FieldAttribute IdentityField { get { return _identityField; } }

		/// <summary>
		/// Gets the fields for archiving.
		/// </summary>
		/// <value>The fields for archiving.</value>
		public List<FieldAttribute> ArchiveFields { get { return _archiveFields; } }

		/// <summary>
		/// Gets the link fields.
		/// </summary>
		/// <value>The link fields.</value>
		public List<LinkAttribute> LinkFields { get { return _linkFields; } }
		
		/// <summary>
		/// Gets the link fields for loading in immediately mode.
		/// </summary>
		/// <value>The link fields for immediately mode.</value>
		public List<LinkAttribute> LinkImmediatelyFields { get { return _linkImmediatelyFields; } }

		/// <summary>
		/// Gets the R121 link fields.
		/// </summary>
		/// <value>The R121 link fields.</value>
		public List<LinkAttribute> R121Fields { get { return _r121Fields; } }

		/// <summary>
		/// Gets the RM21 link fields.
		/// </summary>
		/// <value>The RM21 link fields.</value>
		public List<LinkAttribute> RM21Fields { get { return _rM21Fields; } }

		/// <summary>
		/// Gets the R12M link fields.
		/// </summary>
		/// <value>The R12M link fields.</value>
		public List<LinkAttribute> R12MFields { get { return _r12MFields; } }

		/// <summary>
		/// The item's type.
		/// </summary>
	    private Type _type;
		
		/// <summary>
		/// The available procedures.
		/// </summary>
	    private List<ProcedureAttribute> _procedures = new List<ProcedureAttribute>();

		/// <summary>
		/// The available data sources .
		/// </summary>
	    private List<SourceAttribute> _sources = new List<SourceAttribute>();
		
		/// <summary>
		/// The target info.
		/// </summary>
		private TargetAttribute _target;

		/// <summary>
		/// The read-only flag.
		/// </summary>
		private bool _isReadOnly = false;
		
		/// <summary>
		/// The editing type.
		/// </summary>
		private EditingTypes _editingType;

		/// <summary>
		/// The editing mode.
		/// </summary>
		private EditableModes _editableMode;

		/// <summary>
		/// The archive info.
		/// </summary>
		private ArchiveAttribute _archive;

		/// <summary>
		/// The item's fields.
		/// </summary>
		private List<FieldAttribute> _fields = new List<FieldAttribute>();

		/// <summary>
		/// The manual fields.
		/// </summary>
		private List<FieldAttribute> _manualFields = new List<FieldAttribute>();

		/// <summary>
		/// The Manual fields flag.
		/// </summary>
		private bool _hasManualFields = false;

		/// <summary>
		/// The fields for load.
		/// </summary>
		private List<FieldAttribute> _fieldsForLoad = new List<FieldAttribute>();
		
		/// <summary>
		/// The fields for save.
		/// </summary>
		private List<FieldAttribute> _fieldsForSave = new List<FieldAttribute>();

		/// <summary>
		/// The fields for save to new items.
		/// </summary>
		private List<FieldAttribute> _fieldsForSaveNew = new List<FieldAttribute>();
		
		/// <summary>
		/// The fields for save to modified items.
		/// </summary>
		private List<FieldAttribute> _fieldsForSaveModified = new List<FieldAttribute>();
		
		/// <summary>
		/// The fields for save to deleted items.
		/// </summary>
		private List<FieldAttribute> _fieldsForSaveDeleted = new List<FieldAttribute>();

		/// <summary>
		/// The key fields.
		/// </summary>
		private List<FieldAttribute> _keyFields = new List<FieldAttribute>();

		/// <summary>
		/// The key generation fields.
		/// </summary>
		private List<FieldAttribute> _keyAutoFields = new List<FieldAttribute>();

		/// <summary>
		/// The output fields.
		/// </summary>
		private List<FieldAttribute> _outputFields = new List<FieldAttribute>();

		/// <summary>
		/// The field for identity.
		/// </summary>
		private FieldAttribute _identityField;
		
		/// <summary>
		/// The fields for archiving.
		/// </summary>
		private List<FieldAttribute> _archiveFields = new List<FieldAttribute>();

		/// <summary>
		/// The link fields.
		/// </summary>
		private List<LinkAttribute> _linkFields = new List<LinkAttribute>();

		/// <summary>
		/// The link fields for immediately mode.
		/// </summary>
		private List<LinkAttribute> _linkImmediatelyFields = new List<LinkAttribute>();
		
		/// <summary>
		/// The R121 link fields.
		/// </summary>
		private List<LinkAttribute> _r121Fields = new List<LinkAttribute>();
		
		/// <summary>
		/// The RM21 link fields.
		/// </summary>
		private List<LinkAttribute> _rM21Fields = new List<LinkAttribute>();
		
		/// <summary>
		/// The R12M link fields.
		/// </summary>
		private List<LinkAttribute> _r12MFields = new List<LinkAttribute>();

		/// <summary>
		/// Read info.
		/// </summary>
		private void ReadInfo()
		{
			// The order of these reads matters. ReadFields uses IsReadOnly, set by ReadItem, and
			// consults the target, set by ReadTarget. ReadArchive needs the archive fields that
			// ReadFields collects. ReadLinkFields needs this type's fields and the foreign type's
			// sources.
			ReadItem();
			
			ReadProcedures();
			
			ReadSources();
			ReadTarget();
			ReadFields();
			
			ReadArchive();
			
			ReadLinkFields();
		}
	
		/// <summary>
		/// Reads the procedures.
		/// </summary>
		private void ReadProcedures()
		{
			// All procedures are registered before any parameter is read, so each parameter can
			// find its procedure by name. Names are compared case-insensitively, and a duplicate
			// name throws.
			object[] attributes = _type.GetCustomAttributes(typeof(ProcedureAttribute), false);
			
			foreach (ProcedureAttribute attr in attributes)
			{
				if (attr.Name == string.Empty)
					throw new CoreException(XString.Values("Логическая процедура должна иметь имя ({0}.", _type.FullName));

				if (GetProcedure(attr.Name) != null)
					throw new CoreException(XString.Values("Логическая процедура '{0}' уже описана для сущности данных '{1}'.", attr.Name, _type.FullName));

				_procedures.Add(attr);
			}
			
			attributes = _type.GetCustomAttributes(typeof(ProcedureParameterAttribute), false);
			
			foreach (ProcedureParameterAttribute parameter in attributes)
			{
				if (parameter.Name == string.Empty)
					throw new CoreException(XString.Values("В сущности данных '{0}' описан параметр логической процедуры без определенного имени.", _type.FullName));

				ProcedureAttribute procedure = GetProcedure(parameter.Procedure);
				if (procedure == null)
					throw new CoreException(XString.Values("Логическая процедура '{0}' не описана для сущности данных '{1}'.", parameter.Procedure, _type.FullName));

				if (procedure.Parameters.Exists(it => { return string.Compare(it.Name, parameter.Name, true) == 0; }))
					throw new CoreException(XString.Values("Для логической процедуры '{0}' уже описан параметр '{1}' в модели данных '{2}'.", parameter.Procedure, parameter.Name, _type.FullName));

				procedure.Parameters.Add(parameter);
			}
			
			// Parameters are ordered by Order only after all of them have been attached. List.Sort
			// is not stable, so parameters with equal Order may end up in any order.
			foreach (ProcedureAttribute item in _procedures)
				item.Parameters.Sort(delegate(ProcedureParameterAttribute a, ProcedureParameterAttribute b) { return (a.Order > b.Order) ? 1 : ((a.Order < b.Order) ? -1 : 0); });
		}

		/// <summary>
		/// Reads the sources.
		/// </summary>
		private void ReadSources()
		{
			// Source names are not required to be non-empty. GetSource treats a null name as
			// empty, so a single unnamed source is found by a null or empty name. A second unnamed
			// source throws as a duplicate.
			object[] attributes = _type.GetCustomAttributes(typeof(SourceAttribute), false);
			
			foreach (SourceAttribute attr in attributes)
			{
				if (GetSource(attr.Name) != null)
					throw new CoreException(XString.Values("Источник данных '{0}' уже описан для сущности '{1}'.", attr.DisplayName, _type.FullName));

				if (attr.DbObject == string.Empty)
					throw new CoreException(XString.Values("В источнике данных '{0}' сущности '{1}' не проинициализирован объект базы данных.", attr.DisplayName, _type.FullName));

				_sources.Add(attr);
			}
		
			attributes = _type.GetCustomAttributes(typeof(SourceParameterAttribute), false);
			
			foreach (SourceParameterAttribute parameter in attributes)
			{
				SourceAttribute source = GetSource(parameter.Source);
				if (source == null)
					throw new CoreException(XString.Values("Источник данных '{0}' не описан для параметра '{1}' в сущности '{2}'.", parameter.DisplaySourceName, parameter.Name, _type.FullName));

				if (parameter.Name == string.Empty)
					throw new CoreException(XString.Values("В источнике данных '{0}' сущности '{1}' не проинициализировано имя параметра.", source.DisplayName, _type.FullName));

				if (source.Parameters.Exists(it => { return string.Compare(it.Name, parameter.Name, true) == 0; } ))
					throw new CoreException(XString.Values("Для источника данных '{0}' уже описан параметр '{1}' в сущности '{2}'.", parameter.DisplaySourceName, parameter.Name, _type.FullName));

				source.Parameters.Add(parameter);
			}
			
			// Source parameters are sorted by Order, just like procedure parameters. Parameters
			// with equal Order have no fixed sequence.
			foreach (SourceAttribute item in _sources)
				item.Parameters.Sort(delegate(SourceParameterAttribute a, SourceParameterAttribute b) { return (a.Order > b.Order) ? 1 : ((a.Order < b.Order) ? -1 : 0); });
		}
		
		/// <summary>
		/// Reads the target.
		/// </summary>
		private void ReadTarget()
		{
			object[] attributes = _type.GetCustomAttributes(typeof(TargetAttribute), false);
			
			// The target is taken only when exactly one TargetAttribute is present. Otherwise
			// Target stays null, and the type is treated as having no save target.
			if (attributes.Length == 1)
			{
				TargetAttribute attribute = (TargetAttribute)attributes[0];
			
				if (attribute.Type == TargetTypes.Table || attribute.Type == TargetTypes.Procedure)
				{
					if (attribute.DbObject == string.Empty)
						throw new CoreException(XString.Values("В приемнике данных сущности '{0}' не проинициализирован объект базы данных.", _type.FullName));
				}

				if (attribute.Type == TargetTypes.Procedures && attribute.DbObjectNew == string.Empty)
					throw new CoreException(XString.Values("В приемнике данных сущности '{0}' не проинициализирован объект базы данных для состояния '{1}'.", _type.FullName, ItemStates.New));

				if (attribute.Type == TargetTypes.Procedures && attribute.DbObjectModified == string.Empty)
					throw new CoreException(XString.Values("В приемнике данных сущности '{0}' не проинициализирован объект базы данных для состояния '{1}'.", _type.FullName, ItemStates.Modified));

				if (attribute.Type == TargetTypes.Procedures && attribute.DbObjectDeleted == string.Empty)
					throw new CoreException(XString.Values("В приемнике данных сущности '{0}' не проинициализирован объект базы данных для состояния '{1}'.", _type.FullName, ItemStates.Deleted));

				// Only targets other than Table and Procedures may carry a Mode value.
				if ((attribute.Type == TargetTypes.Procedures || attribute.Type == TargetTypes.Table) && attribute.Mode != string.Empty)
					throw new CoreException(XString.Values("Для приемника данных типа '{0}' нельзя задавать значение режима приемника.", attribute.Type));
				
				// Table and Procedure targets use one database object for every item state. Any
				// per-state name that differs, ignoring case, is rejected.
				if ((attribute.Type == TargetTypes.Procedure || attribute.Type == TargetTypes.Table) && (
					string.Compare(attribute.DbObject, attribute.DbObjectNew, true) != 0 ||
					string.Compare(attribute.DbObject, attribute.DbObjectModified, true) != 0 ||
					string.Compare(attribute.DbObject, attribute.DbObjectDeleted, true) != 0))
						throw new CoreException(XString.Values("Для приемника данных типа '{0}' нельзя задавать имена объектов в БД для разных состояний объекта данных.", attribute.Type));

				_target = attribute;
			}
		}
		
		/// <summary>
		/// Reads the item.
		/// </summary>
		private void ReadItem()
		{
			// Without exactly one ExtItemInfoAttribute, the type stays writable and the editing
			// settings keep their enum defaults.
			object[] attributes = _type.GetCustomAttributes(typeof(ExtItemInfoAttribute), false);
			
			if (attributes.Length == 1)
			{
				ExtItemInfoAttribute attribute = (ExtItemInfoAttribute)attributes[0];
				
				_isReadOnly = attribute.IsReadOnly;
			    _editingType = attribute.EditingType;
				_editableMode = attribute.EditableMode;
			}
		}

		/// <summary>
		/// Reads the fields.
		/// </summary>
		private void ReadFields()
		{
			PropertyInfo[] properties = _type.GetProperties();

			foreach (PropertyInfo property in properties)
			{
				object[] fields = property.GetCustomAttributes(typeof(FieldAttribute), false);
				
				// Only properties with exactly one FieldAttribute become fields. Properties
				// without one are ignored here.
				if (fields.Length == 1)
				{
					FieldAttribute field = (FieldAttribute)fields[0];
					field.Property = property;
					// The bracket quoting is stripped because reader column names come back
					// unquoted. For example, "[Name]" is looked up as "Name". LoadAlias itself
					// keeps the brackets.
					field.LoadAliasForMap = field.LoadAlias.Replace("[", "").Replace("]", "");
	
					if (field.IsKey)
					{
					    if (!IsReadOnly)
					    {
							// On a writable type, a key field must be saved in all three states,
							// or it throws NotSaveKeyException. Read-only types skip this check.
							if (!field.ForSaveDeleted || !field.ForSaveModified || !field.ForSaveNew)
								throw new NotSaveKeyException(XString.Values("Ключевое поле сущности данных всегда должно быть сохраняемым ({0}.{1}).", _type.FullName, property.Name));
					    }
							
						if (!field.ForLoad)
							throw new CoreException(XString.Values("Ключевое поле сущности данных всегда должно быть загружаемым ({0}.{1}).", _type.FullName, property.Name));
						
						if (field.IsManualLoad)
							throw new CoreException(XString.Values("Ключевое поле сущности данных не должно быть загружаемым в ручном режиме ({0}.{1}).", _type.FullName, property.Name));
						
						_keyFields.Add(field);

						// Automatic key values are allowed only on Guid key fields. Any other
						// type, or AutoId on a non-key field, throws.
						if (field.AutoId)
						{
							if (field.Type == DbType.Guid)
								_keyAutoFields.Add(field);
							else
								throw new CoreException(XString.Values("Автоматическая генерация значения ключевого поля поддерживается только для: Guid ({0}.{1}).", _type.FullName, property.Name));
						}
					}
					else if (field.AutoId)
							throw new CoreException(XString.Values("Только ключевое поле сущности данных может быть с автоматической генерацией значения ({0}.{1}).", _type.FullName, property.Name));

					if (field.IsIdentity)
					{
						// At most one identity field is allowed per type.
						if (_identityField != null)
							throw new CoreException(XString.Values("Сущность '{0}' содержит более одного Identity поля.", _type.FullName));
						
						_identityField = field;
					}
					
					if (field.ForLoad)
					{
						// A manually loaded field can be left unset when its column is not loaded,
						// so its property must accept null: a reference type or Nullable<T>.
						if (field.IsManualLoad && field.Property.PropertyType.IsValueType && Nullable.GetUnderlyingType(field.Property.PropertyType) == null)
							throw new CoreException(XString.Values("Тип поля с ручной загрузкой должен поддерживать значение null ({0}.{1}).", _type.FullName, property.Name));

						_fieldsForLoad.Add(field);
					}
					
					if (field.IsManualLoad)
					{
						// Manual loading is rejected for every target type except Table. It is
						// still allowed when the type has no target.
						if (_target != null && _target.Type != TargetTypes.Table)
							throw new CoreException(XString.Values("Поля с ручной загрузкой не поддерживаются для приемника данных типа '{0}' ({1}.{2}).", _target.Type, _type.FullName, property.Name));
						
						_manualFields.Add(field);
					}
					
					if (_target != null)
					{
						if (_target.Type == TargetTypes.Procedure)
						{
							if (field.IsIdentity && !field.IsOutput)
								throw new CoreException(XString.Values("В сущности с типом приемником данных '{2}' поле Identity должно быть Output ({0}.{1}).", _type.FullName, property.Name, _target.Type));
							
							// A Procedure target uses one save alias for every state. The New,
							// Modified and Deleted aliases must equal SaveAlias, ignoring case.
							if (string.Compare(field.SaveAliasNew, field.SaveAlias, true) != 0 || 
								string.Compare(field.SaveAliasModified, field.SaveAlias, true) != 0 || 
								string.Compare(field.SaveAliasDeleted, field.SaveAlias, true) != 0)
								throw new CoreException(XString.Values("Тип приемника данных '{0}' не поддерживает управление псевдонимами сохранения для отдельных состояний объектов данных ({1}).", _target.Type, _type.FullName));
						}

						if (_target.Type == TargetTypes.Table)
						{
							// A Table target deletes by its keys alone: the Deleted flag either follows
							// ForSave or is the one the designer fixes (true for keys, false for the rest).
							if (field.ForSaveDeleted != field.ForSave && field.ForSaveDeleted != field.IsKey)
								throw new CoreException(XString.Values("Тип приемника данных '{0}' не поддерживает управление признаком сохранения для состояния Deleted объектов данных ({1}).", _target.Type, _type.FullName));
						}

						if (field.IsOutput)
						{
							// Output fields are collected only for Procedure and Procedures
							// targets. Any other target, or no target, throws.
							if (_target.Type == TargetTypes.Procedure || _target.Type == TargetTypes.Procedures)
								_outputFields.Add(field);
							else
								throw new CoreException(XString.Values("Output поля не поддерживаются только для сущностей с приемником данных типа '{2}' ({0}.{1}).", _type.FullName, property.Name, _target.Type));
						}
					}
					else
					{
						if (field.IsOutput)
							throw new CoreException(XString.Values("Output поля поддерживаются только для сущностей с описанным приемником данных ({0}.{1}).", _type.FullName, property.Name));
					}
				
					// FieldsForSave is the union of the three per-state lists. A field saved in
					// any one state appears in it.
					if (field.ForSaveNew || field.ForSaveModified || field.ForSaveDeleted)
						_fieldsForSave.Add(field);
					
					if (field.ForSaveNew)
						_fieldsForSaveNew.Add(field);
					
					if (field.ForSaveModified)
						_fieldsForSaveModified.Add(field);
					
					if (field.ForSaveDeleted)
						_fieldsForSaveDeleted.Add(field);
					
					if (field.ForArchive)
						_archiveFields.Add(field);

					_fields.Add(field);
				}
			}
            // ExistGuidKey is set only after every key field has been collected.
            ExistGuidKey = _keyFields.Exists(it => { return it.Type == DbType.Guid; });
			
			if (_manualFields.Count > 0)
				_hasManualFields = true;
		}

		/// <summary>
		/// Reads the archive.
		/// </summary>
		private void ReadArchive()
		{
			object[] attributes = _type.GetCustomAttributes(typeof(ArchiveAttribute), false);
			
			// An archive needs a database object and at least one field marked for archiving. Both
			// checks depend on ReadFields having run first.
			if (attributes.Length == 1)
			{
				ArchiveAttribute attribute = (ArchiveAttribute)attributes[0];

				if (attribute.DbObject == string.Empty)
					throw new CoreException(XString.Values("В механизме архивации данных сущности '{0}' не проинициализирован объект базы данных.", _type.FullName));

				if (_archiveFields.Count == 0)
					throw new CoreException(XString.Values("В сущности '{0}' не указаны поля данных для архивации.", _type.FullName));
				
				_archive = attribute;
			}
		}
		
		/// <summary>
		/// Reads the link fields.
		/// </summary>
		private void ReadLinkFields()
		{
			PropertyInfo[] properties = _type.GetProperties();

			foreach (PropertyInfo property in properties)
			{
				LinkAttribute fieldLink = null;

				object[] links = property.GetCustomAttributes(typeof(LinkAttribute), false);

				if (links.Length == 1)
				{
					fieldLink = (LinkAttribute)links[0];
					fieldLink.Property = property;
					
					// A link with a Function gets its values from a public method of this type,
					// found by name. Such a link cannot use Immediately mode, keys or parameters.
					if (fieldLink.Function != string.Empty)
					{
						if ((fieldLink.FunctionInfo = _type.GetMethod(fieldLink.Function)) == null)
							throw new CoreException(XString.Values("Ссылочное поле '{0}.{1}' ссылается на несуществующую функцию для получения значений '{2}'.", _type.FullName, property.Name, fieldLink.Function));
						
						if (fieldLink.Mode == LinkModes.Immediately)
							throw new CoreException(XString.Values("Запрещено использовать ссылочное поля в режиме '{0}' на основе пользовательских функций для получения значения ссылочного поля ({1}.{2}).", LinkModes.Immediately, _type.FullName, property.Name));
					}
					else
					{
						// A link without a Function reads from a source of the foreign type. That
						// source cannot be of type Procedure.
						if ((fieldLink.ForeignInfo = GetInfo(fieldLink.Foreign)) == null)
							throw new CoreException(XString.Values("Ссылочное поле '{0}.{1}' ссылается на несуществующую вторичную сущность '{2}'.", _type.FullName, property.Name, fieldLink.Foreign.FullName));

						if ((fieldLink.SourceInfo = fieldLink.ForeignInfo.GetSource(fieldLink.Source)) == null)
							throw new CoreException(XString.Values("Ссылочное поле '{0}.{1}' ссылается на несуществующую источник данных '{2}' вторичной сущности '{3}'.", _type.FullName, property.Name, fieldLink.DisplaySource, fieldLink.Foreign.FullName));
							
						if (fieldLink.SourceInfo.Type == SourceTypes.Procedure)
							throw new CoreException(XString.Values("Для источников данных типа '{0}' ссылочные поля не поддерживаются ({1}.{2}).", fieldLink.SourceInfo.Type, _type.FullName, property.Name));
					}

					_linkFields.Add(fieldLink);

					if (fieldLink.Mode == LinkModes.Immediately)
						_linkImmediatelyFields.Add(fieldLink);

					// Every link lands in exactly one of the three type lists. Any other link type
					// throws.
					switch (fieldLink.Type)
					{
						case LinkTypes.r121: _r121Fields.Add(fieldLink); break;
						case LinkTypes.r12M: _r12MFields.Add(fieldLink); break;
						case LinkTypes.rM21: _rM21Fields.Add(fieldLink); break;
						
						default: throw new CoreException(XString.Values("Ссылочные поля типа '{0}' не поддерживаются ({1}.{2}).", fieldLink.Type, _type.FullName, property.Name));
					}
				}
			
				links = property.GetCustomAttributes(typeof(LinkKeyAttribute), false);
				
				if (links.Length > 0)
				{
					// Link keys and link parameters are valid only on a property that also carries
					// a LinkAttribute.
					if (fieldLink == null)
						throw new CoreException(XString.Values("Использование ключей для связки сущностей без атрибута ссылочного поля ({0}.{1}).", _type.FullName, property.Name));
						
					if (fieldLink.Function != string.Empty)
						throw new CoreException(XString.Values("Запрещено использование ключей для связки сущностей ссылочного поля на основе функции для получения значения ({0}.{1}).", _type.FullName, property.Name));
					
					foreach (LinkKeyAttribute key in links)
					{
						if (key.Primary == string.Empty)
							throw new CoreException(XString.Values("Первичный ключ связи не может быть пустым ({0}.{1}).", _type.FullName, property.Name));
						
						if (key.Foreign == string.Empty)
							throw new CoreException(XString.Values("Вторичный ключ связи не может быть пустым ({0}.{1}).", _type.FullName, property.Name));
						
						switch (fieldLink.Type)
						{
							// For r121 links, both ends of each key pair must be key fields. All
							// field names are matched case-insensitively.
							case LinkTypes.r121:
								key.PrimaryInfo = _fields.Find(delegate (FieldAttribute it) { return string.Compare(it.Name, key.Primary, true) == 0; });
								if (key.PrimaryInfo == null)
									throw new CoreException(XString.Values("В сущности '{0}' не удалось найти поле '{1}' для ссылочной связи поля '{2}.{3}'.", _type.FullName, key.Primary, _type.FullName, property.Name));
								
								if (!key.PrimaryInfo.IsKey)
									throw new CoreException(XString.Values("Для ссылочного поля типа '{0}' необходимо использовать ключи для связи, являющиеся первичными ключами сущностей ({1}.{2}).", fieldLink.Type, _type.FullName, property.Name));

								key.ForeignInfo = fieldLink.ForeignInfo.Fields.Find(delegate (FieldAttribute it) { return string.Compare(it.Name, key.Foreign, true) == 0; });
								if (key.ForeignInfo == null)
									throw new CoreException(XString.Values("В сущности '{0}' не удалось найти поле '{1}' для ссылочной связи поля '{2}.{3}'.", fieldLink.Foreign.FullName, key.Foreign, _type.FullName, property.Name));
								
								if (!key.ForeignInfo.IsKey)
									throw new CoreException(XString.Values("Для ссылочного поля типа '{0}' необходимо использовать ключи для связи, являющиеся первичными ключами сущностей ({1}.{2}).", fieldLink.Type, _type.FullName, property.Name));
								
								break;
							
							// For rM21 links, only the foreign end must be a key field.
							case LinkTypes.rM21:
								key.PrimaryInfo = _fields.Find(delegate (FieldAttribute it) { return string.Compare(it.Name, key.Primary, true) == 0; });
								if (key.PrimaryInfo == null)
									throw new CoreException(XString.Values("В сущности '{0}' не удалось найти поле '{1}' для ссылочной связи поля '{2}.{3}'.", _type.FullName, key.Primary, _type.FullName, property.Name));
								
								key.ForeignInfo = fieldLink.ForeignInfo.Fields.Find(delegate (FieldAttribute it) { return string.Compare(it.Name, key.Foreign, true) == 0; });
								if (key.ForeignInfo == null)
									throw new CoreException(XString.Values("В сущности '{0}' не удалось найти поле '{1}' для ссылочной связи поля '{2}.{3}'.", fieldLink.Foreign.FullName, key.Foreign, _type.FullName, property.Name));
								
								if (!key.ForeignInfo.IsKey)
									throw new CoreException(XString.Values("Для ссылочного поля типа '{0}' необходимо использовать ключи для связи, являющиеся первичными ключами сущностей ({1}.{2}).", fieldLink.Type, _type.FullName, property.Name));
								
								break;
							
							// For r12M links, only this type's end must be a key field.
							case LinkTypes.r12M:
								key.PrimaryInfo = _fields.Find(delegate (FieldAttribute it) { return string.Compare(it.Name, key.Primary, true) == 0; });
								if (key.PrimaryInfo == null)
									throw new CoreException(XString.Values("В сущности '{0}' не удалось найти поле '{1}' для ссылочной связи поля '{2}.{3}'.", _type.FullName, key.Primary, _type.FullName, property.Name));
								
								if (!key.PrimaryInfo.IsKey)
									throw new CoreException(XString.Values("Для ссылочного поля типа '{0}' необходимо использовать ключи для связи, являющиеся первичными ключами сущностей ({1}.{2}).", fieldLink.Type, _type.FullName, property.Name));

								key.ForeignInfo = fieldLink.ForeignInfo.Fields.Find(delegate (FieldAttribute it) { return string.Compare(it.Name, key.Foreign, true) == 0; });
								if (key.ForeignInfo == null)
									throw new CoreException(XString.Values("В сущности '{0}' не удалось найти поле '{1}' для ссылочной связи поля '{2}.{3}'.", fieldLink.Foreign.FullName, key.Foreign, _type.FullName, property.Name));
								
								break;
							
							default:
								throw new CoreException(XString.Values("Ссылочные поля типа '{0}' не поддерживаются ({1}.{2}).", fieldLink.Type, _type.FullName, property.Name));
						}
						
						fieldLink.Keys.Add(key);
					}
				}
				else
				{
					// A source-based link with no LinkKey attributes is rejected.
					if (fieldLink != null && fieldLink.Function == string.Empty)
						throw new CoreException(XString.Values("Не описаны ключи для связки сущностей ({0}.{1}).", _type.FullName, property.Name));
				}
					
				links = property.GetCustomAttributes(typeof(LinkParameterAttribute), false);
				
				if (links.Length > 0)
				{
					if (fieldLink == null)
						throw new CoreException(XString.Values("Использование параметров для связки сущностей без атрибута ссылочного поля ({0}.{1}).", _type.FullName, property.Name));

					// The number of link parameters must equal the number of parameters on the
					// foreign source.
					if (fieldLink.Function == string.Empty && fieldLink.SourceInfo.Parameters.Count != links.Length)
						throw new CoreException(XString.Values("Использование неверного количества параметров для связки сущностей для источника данных вторичной сущности ({0}.{1}).", _type.FullName, property.Name));
						
					if (fieldLink.Function != string.Empty)
						throw new CoreException(XString.Values("Запрещено использование ключей для связки сущностей ссылочного поля на основе функции для получения значения ({0}.{1}).", _type.FullName, property.Name));
					
					foreach (LinkParameterAttribute parameter in links)
					{
						if (parameter.Name == string.Empty)
							throw new CoreException(XString.Values("Имя параметра вторичного источника не может быть пустым ({0}.{1}).", _type.FullName, property.Name));
						
						if (parameter.Value == string.Empty)
							throw new CoreException(XString.Values("Имя сопоставляемого поля сущности данных или параметра модели не может быть пустым ({0}.{1}).", _type.FullName, property.Name));

						// ValueFieldInfo stays null when no field of this type matches the value
						// name.
						parameter.ValueFieldInfo = _fields.Find(delegate (FieldAttribute it) { return string.Compare(it.Name, parameter.Value, true) == 0; });

						// In Immediately mode, every link parameter must be a model parameter, not
						// a value taken from this item's fields.
						if (fieldLink.Mode == LinkModes.Immediately && !parameter.IsModelParameter)
							throw new CoreException(XString.Values("Запрещено использовать ссылочные поля в режиме '{0}' на основе параметризированных источников данных, использующие поля данных основной сущности в качестве параметров, необходимо использовать признак IsModelParameter ({1}.{2}).", LinkModes.Immediately, _type.FullName, property.Name));

						fieldLink.Parameters.Add(parameter);
					}
				}
				else
				{
					// A source-based link may omit parameters only when the foreign source
					// declares none.
					if (fieldLink != null && fieldLink.Function == string.Empty && fieldLink.SourceInfo.Parameters.Count > 0)
						throw new CoreException(XString.Values("Не описаны параметры для связки сущностей ({0}.{1}).", _type.FullName, property.Name));
				}
			}
		}
		
		/// <summary>
		/// Gets the procedure.
		/// </summary>
		/// <param name="name">The name.</param>
		public ProcedureAttribute GetProcedure(string name)
		{
			// Returns null when no procedure matches. The name is compared case-insensitively.
			ProcedureAttribute item = _procedures.Find(delegate(ProcedureAttribute it) { return string.Compare(it.Name, name, true) == 0; });
			
			return item;
		}

		/// <summary>
		/// Gets the source.
		/// </summary>
		/// <param name="name">The name.</param>
		public SourceAttribute GetSource(string name)
		{
			SourceAttribute item = _sources.Find(delegate(SourceAttribute it) { return string.Compare(it.Name, name ?? string.Empty, true) == 0; });
			
			return item;
		}
		
		// Dictionary of information by types
	    private static Dictionary<string, ItemInfo> _types = new Dictionary<string, ItemInfo>();
		
		/// <summary>
		/// Gets the information.
		/// </summary>
		/// <param name="type">The type.</param>
		public static ItemInfo GetInfo(Type type)
		{
			ItemInfo info;
			// The cache is keyed by the type's full name. The new info is added before ReadInfo
			// runs, because ReadLinkFields calls GetInfo for the types it links to. When a type
			// links back to itself, or to a type already being read, it gets the same instance
			// instead of starting a new read. That instance may not have its link fields filled
			// yet at that point. An info whose reading fails is taken out again, so the next
			// request reads the type anew and fails the same way.
			if (!_types.TryGetValue(type.FullName, out info))
			{
				info = new ItemInfo(type);
				
				_types.Add(type.FullName, info);

				try
				{
					info.ReadInfo();
				}
				catch
				{
					_types.Remove(type.FullName);
					throw;
				}
			}
			
			return info;
		}
		
		/// <summary>
		/// Gets the record map.
		/// </summary>
		/// <param name="reader">The reader.</param>
		/// <param name="emptyvalues">The emptyvalues.</param>
		public byte[] GetRecordMap(DbDataReader reader, out object[] emptyvalues)
		{
			// Builds a column map for a reader: one byte per entry of FieldsForLoad, holding
			// either the reader ordinal of that field's column or a substitute slot past the
			// reader's last column. Each substitute slot has its default value in emptyvalues, at
			// the slot index minus reader.FieldCount. For example, with 5 reader columns, a
			// missing int field gets 5 with emptyvalues[0] = 0, a missing string field gets 6 with
			// emptyvalues[1] = null, and a second missing int field reuses 5.
			byte[] retValue = new byte[_fieldsForLoad.Count];

			List<string> nullTypes = new List<string>();
			List<object> emptyvaluesList = new List<object>();
			
			byte nullIndex = 0;
			int i = 0, n = 0;
			// GetOrdinal throws when a column name is absent. The catch block maps that one field
			// to a substitute slot, sets n past it, and the do-while restarts the for loop from
			// there. Missing columns therefore do not abort the whole map.
			do
			{
				try
				{
					for (i = n; i < _fieldsForLoad.Count; i++)
						retValue[i] = (byte)reader.GetOrdinal(_fieldsForLoad[i].LoadAliasForMap);
				}
				catch
				{
					// A key column can never be substituted, because the loaded item could not be
					// identified without it.
					if (_fieldsForLoad[i].IsKey)
						throw new WithoutKeyLoadException(XString.Values("The key field '{0}.{1}' is not found in the returned dataset.", _type.FullName, _fieldsForLoad[i].LoadAliasForMap));

					int index;
					// Value-type fields share one slot per property type, filled with that type's
					// default instance. The slot index is the reader column count plus its
					// position in nullTypes.
					if (_fieldsForLoad[i].Property.PropertyType.IsValueType)
					{
						if ((index = nullTypes.IndexOf(_fieldsForLoad[i].Property.PropertyType.FullName)) == -1)
						{
							index = (byte)(reader.FieldCount + nullTypes.Count);

							nullTypes.Add(_fieldsForLoad[i].Property.PropertyType.FullName);
							emptyvaluesList.Add(Activator.CreateInstance(_fieldsForLoad[i].Property.PropertyType));
						}
						else
							index += reader.FieldCount;
					}
					else
					{
						// All reference-type fields share a single null slot. A nullIndex of 0
						// means that slot has not been created yet.
						index = nullIndex;
						if (index == 0)
						{
							index = nullIndex = (byte)(reader.FieldCount + nullTypes.Count);

							nullTypes.Add("null");
							emptyvaluesList.Add(null);
						}
					}

					// Indexes are stored as bytes, so the map is correct only while reader columns
					// plus substitute slots stay below 256.
					retValue[i] = (byte)index;

					n = ++i;
				}
			} while (i < _fieldsForLoad.Count);

			emptyvalues = new object[emptyvaluesList.Count];
			for (int j = 0; j < emptyvaluesList.Count; j++)
				emptyvalues[j] = emptyvaluesList[j];
			
			return retValue;
		}
		
		/// <summary>
		/// Gets the keys and values.
		/// </summary>
		/// <param name="item">The item.</param>
		public List<NValue> GetKeyValues(BaseItem item)
		{
			// Key values are requested only for types that declare a key, and a type without one
			// throws here.
			if (!ContainKeys)
				throw new CoreException(XString.Values("Для сущности '{0}' не описан первичный ключ.", _type.FullName));
			
			List<NValue> values = new List<NValue>(_keyFields.Count);
			
			foreach (var field in _keyFields)
				values.Add(new NValue(field.LoadAlias, field.GetValue(item), field.Type, field.Size));
		
			return values;
		}
	}
}
