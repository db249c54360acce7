/*
 * Base for data models that hand out item sources, hold named parameters, run declared procedures
 * through a provider and can log saving commands for later replay. The constructor reads the
 * type's ModelInfo, seeds every declared parameter with null, builds the Cache and, when
 * syncTracking is true, a DataTracker. Item sources are made lazily by reflection and cached per
 * property name or per item type under one lock. Each database operation raised here is bracketed
 * by a started and a finished event, and a shared counter lets the finished event report when no
 * operation is still open. Saving commands sent through ExecuteReader or ExecuteNonQuery are
 * logged while tracking is on, and Sync replays that log into another model.
 */
namespace pelterel.Valviza
{
    using System;
    using System.Collections.Generic;
    using System.Data.Common;
	using System.ComponentModel;
    using System.Reflection;

    /// <summary>
    /// Модель обеспечивает решение трех задач:
    /// 1. Организация запроса данных из БД.
    /// 2. Организация записи объектов данных в БД.
    /// 3. Кэширования загруженных данных для снижения численности обращений к
    ///    БД и сохранения перемененных состояний объектов.
    /// 
    /// По умолчанию модель выполняет обновление кэшированных данных
    /// автоматически после их изменения с помощью методов, имеющих доступ к
    /// внутренним механизмом кэширвоания данных. К таким методам, в том числе
    /// относится и перегрузка метода OnPropertyChanged() для базового типа
    /// элементов данных. При порядок регистрации объектов данных может быть
    /// изменен. Тогда ложится на разработчика.
    /// </summary>
    public abstract class BaseModel
    {
		#region subclasses

		/// <summary>
		/// Kind of database work reported in the operation events; this class raises Load, Save and
		/// Execute but never None.
		/// </summary>
		public enum DbOperations
		{
			None = 0,
			Load = 1,
			Save = 2,
			Execute = 3,
		}


		public class DbOperationStartedEventArgs : EventArgs
		{
			public Type ItemType { get; private set; }
			public string Execution { get; private set; }
			public DbOperations Operation { get; private set; }

			internal DbOperationStartedEventArgs(DbOperations operation, Type itemType, string execution)
			{
				this.Operation = operation;
				this.ItemType = itemType;
				this.Execution = execution;
			}
		}

		public class DbOperationFinishedEventArgs : DbOperationStartedEventArgs
		{
			public bool IsFinal { get; private set; }

			internal DbOperationFinishedEventArgs(DbOperations operation, Type itemType, string execution, bool isFinal)
				: base(operation, itemType, execution)
			{
				this.IsFinal = isFinal;
			}
		}

		#endregion


        #region properties

        /// <summary>
        /// Count of operations started but not yet finished, changed only while _asynclocker is
        /// held.
        /// </summary>
        private int _dbOperationNumber;

        // Экземпляр поставщика данных, используемый для доступа к объекту.
        private BaseProvider _provider;
        public BaseProvider Provider
        {
            get
            {
                return _provider;
            }
        }

        // Информация о данных, отражаемых в модели.
        private ModelInfo _info;
        internal ModelInfo Info
        {
            get
            {
                return _info;
            }
        }

        // Экземпляр внутреннего хранилища данных.
        private Cache _cache;
        public Cache Cache
        {
            get
            {
                return _cache;
            }
        }

        // Экземпляр, который обеспечивает отслеживание изменений одного набора
        // элементов.
        private DataTracker _tracker;
        /// <summary>
        /// Needs both a tracker, which exists only when the model was built with syncTracking true,
        /// and the flag that Sync clears while it replays.
        /// </summary>
        public bool IsTracking
        {
            get
            {
                return _tracker != null && _isTracking;
            }
        }
        #endregion


        #region events

        public event PropertyChangedEventHandler ParameterChanged;

		public event EventHandler<DbOperationStartedEventArgs> DbOperationStarted;

		public event EventHandler<DbOperationFinishedEventArgs> DbOperationFinished;

		#endregion


        #region constructors

        // Хранит источники информации для данной модели.
        object _lockObject = new object();
        Dictionary<string, IInternalItemSource> _sources = new Dictionary<string, IInternalItemSource>();

        // Ссылки на объекты для получения данных зарегистрированных типов.
        Dictionary<Type, IInternalItemSource> _dsources = new Dictionary<Type, IInternalItemSource>();
		
		/// <summary>
		/// Guards _dbOperationNumber and the raising of both operation events, so their handlers
		/// run while this lock is held.
		/// </summary>
		object _asynclocker = new object();

        protected IItemSource GetSource(string name)
        {
            IInternalItemSource source;

			lock (_lockObject)
			{
				// On first request the public property of that name on the concrete model type
				// gives the source type, which is built with this model as its constructor
				// argument and reused on every later call.
				if (!_sources.TryGetValue(name, out source))
				{
					PropertyInfo info = GetType().GetProperty(name);
					source = (IInternalItemSource) Activator.CreateInstance(info.PropertyType, this);

					_sources.Add(name, source);
				}
			}

            return source;
        }


        internal IItemSource GetItemSource(string name)
        {
            IItemSource source = GetSource(name);
            return source;
        }


        /// <summary>
        /// Runs a procedure declared for this model by name with no item type; an undeclared name
        /// throws before any event is raised.
        /// </summary>
        public int ExecuteProcedure(string name, List<NValue> values)
        {
            ProcedureAttribute procedure = this.Info.GetProcedure(name);
            if (procedure == null)
                throw new CoreException(XString.Values("Логическая процедура '{0}' не описана для модели данных '{1}'.", name, this.GetType().FullName));

            int result = ExecuteProcedure(this, null, procedure, values, this.Provider);
            return result;
        }


        internal static int ExecuteProcedure(BaseModel model, Type itemType, ProcedureAttribute procedure, List<NValue> values, BaseProvider provider)
        {
            try
            {
                // The started event is raised inside the try, so the finished event in finally
                // always balances the counter, even when the provider or a handler throws.
                model.RaiseExecutionStarted(itemType, procedure.DbObject);
                int result = provider.ExecuteProcedure(model, itemType, procedure, values);
                return result;
            }
            finally
            {
                model.RaiseExecutionFinished(itemType, procedure.DbObject);
            }
        }


        public object GetParameterValue(string name)
        {
            object value;
            if(!_parameters.TryGetValue(name, out value))
                throw new CoreException(XString.Values("В модели '{0}' не описан параметр '{1}'.", this.GetType(), name));

            return value;
        }


        /// <summary>
        /// Wraps a parameter's current value under the new name vname with the DbType declared for
        /// pname; the value comes from the dictionary and the type from ModelInfo, and a miss in
        /// either throws.
        /// </summary>
        internal NValue GetParameterNValue(string vname, string pname)
        {
            object value;
            if (!_parameters.TryGetValue(pname, out value))
                throw new CoreException(XString.Values("В модели '{0}' не описан параметр '{1}'.", this.GetType(), pname));

            ModelParameterAttribute info =
                _info.Parameters.Find(delegate(ModelParameterAttribute it) { return String.Compare(it.Name, pname, true) == 0; });

            if (info == null)
                throw new CoreException(XString.Values("В модели '{0}' не описан параметр '{1}'.", this.GetType(), pname));

            NValue v = new NValue(vname, value, info.Type);
            return v;
        }


        public void SetParameterValue(string name, object value)
        {
            if(!_parameters.ContainsKey(name))
                throw new CoreException(XString.Values("В модели '{0}' не описан параметр '{1}'.", this.GetType(), name));

            // Only a real change is stored and announced: null to a value, or a value whose Equals
            // rejects the new one; setting 5 over 5, or null over null, raises no
            // ParameterChanged.
            if((this._parameters[name] == null && value != null) ||
                (this._parameters[name] != null && !this._parameters[name].Equals(value)))
            {
                this._parameters[name] = value;
                RaiseParameterChanged(name);
            }
        }


        private void RaiseParameterChanged(string name)
        {
            if (this.ParameterChanged != null)
            {
                this.ParameterChanged(this, new PropertyChangedEventArgs(name));
            }
        }


		/// <summary>
		/// Like GetSource this cache is locked, so concurrent first calls for one type do not
		/// race on Add.
		/// </summary>
		internal IInternalItemSource GetDSource(Type itemtype)
		{
			IInternalItemSource source;

			lock (_lockObject)
			{
				if (!_dsources.TryGetValue(itemtype, out source))
				{
					// The open generic is found by name and closed over the item type, giving
					// ItemSource<T> for that type.
					string generic = "pelterel.Valviza.ItemSource`1";

					Type gen = Type.GetType(generic);
					Type itemsource = gen.MakeGenericType(itemtype);

					source = (IInternalItemSource) Activator.CreateInstance(itemsource, this);
					_dsources.Add(itemtype, source);
				}
			}

			return source;
		}

        #endregion


        private void RaiseOperationStarted(DbOperations operation, Type itemType, string execution)
        {
            lock (_asynclocker)
            {
                // Incremented before the handlers run, so a handler already sees this operation as
                // open.
                _dbOperationNumber++;

                if (DbOperationStarted != null)
				{
					DbOperationStarted(this, new DbOperationStartedEventArgs(operation, itemType, execution));
				}
            }
        }


        private void RaiseOperationFinished(DbOperations operation, Type itemType, string execution)
        {
            lock (_asynclocker)
            {
                // For a load that has an execute nested inside it, the counter goes 1, 2, then 1
                // when the execute ends (IsFinal false) and 0 when the load ends (IsFinal true).
                _dbOperationNumber--;

				if (DbOperationFinished != null)
				{
					DbOperationFinished(this, new DbOperationFinishedEventArgs(operation, itemType, execution, _dbOperationNumber == 0));
				}
            }
        }


        internal void RaiseLoadStarted(Type itemType)
        {
            RaiseOperationStarted(DbOperations.Load, itemType, String.Empty);
        }


        internal void RaiseLoadFinished(Type itemType)
        {
            RaiseOperationFinished(DbOperations.Load, itemType, String.Empty);
        }


        internal void RaiseSaveStarted(Type itemType)
        {
            RaiseOperationStarted(DbOperations.Save, itemType, String.Empty);
        }


        internal void RaiseSaveFinished(Type itemType)
        {
            RaiseOperationFinished(DbOperations.Save, itemType, String.Empty);
        }


        internal void RaiseExecutionStarted(Type itemType, string execution)
        {
            RaiseOperationStarted(DbOperations.Execute, itemType, execution);
        }


        internal void RaiseExecutionFinished(Type itemType, string execution)
        {
            RaiseOperationFinished(DbOperations.Execute, itemType, execution);
        }


		/// <summary>
		/// Errors are logged when saving under tracking and then go on to the caller.
		/// </summary>
		internal DbDataReader ExecuteReader(DbCommand command, bool isSaving)
		{
            try
            {
                DbDataReader reader = DbDebugInfo.ExecuteReader(command);

                // Only saving commands are logged, and only while tracking; a reader is logged as
                // soon as the command has run, before its rows are read.
                if (isSaving && this.IsTracking)
                    _tracker.AddInfo(command, null);

                return reader;
            }
            catch (Exception error)
            {
                if (isSaving && this.IsTracking)
                    _tracker.AddInfo(command, error);

                // The bare throw keeps the original stack trace after the failure has been logged.
                throw;
            }
		}


		/// <summary>
		/// A failed write is logged as a tracked entry with its error text and then goes on to the caller.
		/// </summary>
		internal void ExecuteNonQuery(DbCommand command, bool isSaving)
		{
			try
			{
                DbDebugInfo.ExecuteNonQuery(command);

                // A successful saving command is logged with no error, which is what lets Sync
                // replay it later.
                if (isSaving == true && this.IsTracking)
                    _tracker.AddInfo(command, null);
            }
            catch (Exception error)
            {
                if (isSaving == true && this.IsTracking)
                    _tracker.AddInfo(command, error);

                throw;
            }
		}


		/// <summary>
		/// Replays the tracker's log into destinationModel and then calls syncMethod; throws when
		/// this model has no tracker or tracking is currently off.
		/// </summary>
		public void Sync(BaseModel destinationModel, DirectSyncHandler syncMethod)
		{
            if (this.IsTracking)
            {
                try
                {
                    // While suspended, IsTracking is false, so saving commands run through this
                    // model during the replay or from syncMethod are not added to the log; finally
                    // turns tracking back on even if the replay throws.
                    this.SuspendTracking();
                    _tracker.Sync(destinationModel, this, syncMethod);
                }
                finally
                {
                    this.ResumeTracking();
                }
            }
            else
            {
                throw new CoreException("Tracking is not started.");
            }
		}


        private void SuspendTracking()
        {
            _isTracking = false;
        }


        /// <summary>
        /// Starts true, so a model built with a tracker logs from construction; only Sync clears
        /// it, and only for the length of the replay.
        /// </summary>
        private bool _isTracking = true;
        private void ResumeTracking()
        {
            _isTracking = true;
        }


		// Список имен и значений параметров модели.
		private Dictionary<string, object> _parameters = new Dictionary<string, object>();
        /// <summary>
        /// The shorter constructors default to CacheRegisterModes.Manual and to no tracking.
        /// </summary>
        public BaseModel(BaseProvider provider, bool syncTracking) : this(provider, CacheRegisterModes.Manual, syncTracking)
        {
        }


        public BaseModel(BaseProvider provider) : this(provider, CacheRegisterModes.Manual, false)
        {
        }


        public BaseModel(BaseProvider provider, CacheRegisterModes mode) : this(provider, mode, false)
        {
        }


        public BaseModel(BaseProvider provider, CacheRegisterModes mode, bool syncTracking)
        {
            // A missing provider is rejected before any other setup.
            CoreException.CheckEmpty("provider", provider);
            _provider = provider;

            _info = ModelInfo.GetInfo(this.GetType());

            // Every parameter declared in ModelInfo starts as null, and only these names are
            // accepted later by the get and set methods; two declarations with one name would make
            // Add throw.
            foreach (ModelParameterAttribute attribute in _info.Parameters)
            {
                _parameters.Add(attribute.Name, null);
            }

            // The cache receives this model only after its info and parameters are in place.
            _cache = new Cache(this, mode);

            if (syncTracking == true)
            {
                // The tracker builds its own internal model on the same provider to store the log.
                _tracker = new DataTracker(this);
            }
        }
	}
}
