/*
 * Logs the saving SQL commands of a tracked model as XML rows and replays them into another model.
 * AddInfo turns a command and an optional error into a DataTrack, serializes it and saves it as a
 * TransactionLog row through a private DataModel on the same provider; that model is built without
 * a tracker, so writing the log is not itself logged. Sync reads the rows, rebuilds each command
 * on the destination's connection and runs it, deleting each entry once it has run. One lock
 * serializes logging, clearing and replay.
 */
namespace pelterel.Valviza
{
	using System;
	using System.Collections.Generic;
	using System.Data.Common;

	public class DataTracker
	{
        #region subclasses

        public class NKeyValue
        {
            #region properties

            public object Value { get; set; }
			public string Key { get; set; }
			public System.Data.DbType DBType { get; set; }
			#endregion

			public NKeyValue()
			{
			}

			public NKeyValue(string key, object value, System.Data.DbType type)
			{
				this.Key = key;
				this.Value = value;
				this.DBType = type;
			}
		}

		public class DataTrack
		{
			#region properties

			public string CommandText { get; set; }
			public List<NKeyValue> Parameters { get; set; }
			public string Error { get; set; }
			#endregion

			public DataTrack()
			{
			}

			/// <summary>
			/// Copies the command text and each parameter's name, value and DbType; Error stays
			/// null for a successful command, and Sync replays only entries whose Error is null.
			/// </summary>
			internal DataTrack(DbCommand command, Exception error)
			{
				CoreException.CheckEmpty("command", command);

				this.CommandText = command.CommandText;
				this.Parameters = new List<NKeyValue>();
				foreach (DbParameter p in command.Parameters)
				{
					NKeyValue kv = new NKeyValue();
                    kv.Key = p.ParameterName;
                    if (p.Value is DBNull)
                    {
                        // DBNull is stored as null so it survives XML serialisation; on replay the
                        // provider sends a null value as DBNull.
                        kv.Value = null;
                    }
                    else
                    {
						kv.Value = p.Value;
					}
					kv.DBType = p.DbType;
					this.Parameters.Add(kv);
				}

				if (error != null)
					this.Error = error.Message;
			}
		}


		/// <summary>
		/// Internal model exposing a single item source for the log table.
		/// </summary>
		internal class DataModel : BaseModel
		{
			public ItemSource<TransactionLog> TransactionLog { get { return (ItemSource<TransactionLog>) this.GetSource("TransactionLog"); } }

			public DataModel(BaseProvider provider) : base(provider) { }
		}


		[Target(DbObject = "TransactionLog")]
		[Source(DbObject = "TransactionLog")]
		internal class TransactionLog : BaseItem
		{
            #region properties

            [Field(Type = System.Data.DbType.Guid, IsKey = true, AutoId = true)]
            public Guid Id
            {
                get { return this._id; }
                set { this.Set("Id", ref this._id, value); }
            }
			private Guid _id = new Guid();

            [Field(Type = System.Data.DbType.String)]
            public string Info
            {
                get { return this._info; }
                set { this.Set("Info", ref this._info, value); }
            }
			private string _info;

            [Field(Type = System.Data.DbType.DateTime)]
            public DateTime Time
            {
                get { return this._time; }
                set { this.Set("Time", ref this._time, value); }
            }
			private DateTime _time = new DateTime();
            #endregion


            public TransactionLog() { }

            /// <summary>
            /// Описывает заполнение значениями полей объекта данных значениями,
            /// полученными из источника данных.
            /// </summary>
            /// <param name="map"></param>
            /// <param name="record"></param>
            protected override void ReadItem(byte[] map, object[] record)
            {
                // map gives the record position of each field in declaration order: map[0] for Id,
                // map[1] for Info and map[2] for Time; the casts expect a Guid, a string and a
                // DateTime in those positions.
                this._id = (Guid) record[map[0]];
                this._info = (string) record[map[1]];
                this._time = (DateTime) record[map[2]];
            }

            /// <summary>
            /// Сравнивает значения полей объекта со значениями в объекте item.
            /// </summary>
            /// <param name="item">
            /// Объект данных для сравнения.
            /// </param>
			protected override bool Compare(BaseItem item)
			{
				bool result = true;

				// Two entries are equal only when all three fields match.
				if (this._id != ((TransactionLog)item)._id
					|| this._info != ((TransactionLog)item)._info
					|| this._time != ((TransactionLog)item)._time)
				{
					result = false;
				}

				return result;
			}
		}


        #endregion


        #region properties

		private DataModel _model = null;
		private object _lockObject = new object();
        #endregion


        internal DataTracker(BaseModel model)
        {
			CoreException.CheckEmpty("model", model);

			_model = new DataModel(model.Provider);
        }


        internal void AddInfo(DbCommand command, Exception error)
        {
			lock (_lockObject)
			{
				// The lock keeps concurrent callers from interleaving the creation and saving of
				// entries.
				TransactionLog log = _model.TransactionLog.New();
				log.Info = XmlConverters.ToXml(new DataTrack(command, error));
				// Local time is stored; entries are replayed in the order of this time.
				log.Time = DateTime.Now;

				log.Save();
			}
		}


		internal void Clear()
		{
			lock (_lockObject)
			{
				// Deletes every logged entry, whatever its error state.
				List<TransactionLog> logs = _model.TransactionLog.Select();

				foreach (TransactionLog log in logs)
					log.Delete(true);
			}
		}


		internal void Sync(BaseModel destinationModel, BaseModel sourceModel, DirectSyncHandler syncMethod)
		{
			CoreException.CheckEmpty("synMethod", syncMethod);
			CoreException.CheckEmpty("destination", destinationModel);

			lock (_lockObject)
			{
				// One connection from the destination provider serves all replayed commands; the
				// lock is held for the whole replay, so AddInfo waits until it ends.
				DbConnection cnn = destinationModel.Provider.GetConnection();

				try
				{
					cnn.Open();

					foreach (TransactionLog log in _model.TransactionLog.Select(new Condition(0, string.Empty, "Time")))
					{
						DataTrack track = XmlConverters.ToObject<DataTrack>(log.Info);
						// Entries that recorded an error are skipped and stay in the log, because
						// only a replayed entry is deleted.
						if (track.Error == null)
						{
							List<DbParameter> parameters = new List<DbParameter>();

							foreach (NKeyValue s in track.Parameters)
							{
								// Each parameter is recreated by the destination provider from its
								// stored DbType and value, with size -1 and no binary type, and
								// then given its stored name.
								DbParameter par = destinationModel.Provider.CreateParameter(s.DBType, -1, BinaryTypes.None, s.Value);
								par.ParameterName = s.Key;
								parameters.Add(par);
							}

							DbCommand command = destinationModel.Provider.CreateCommand(cnn, track.CommandText, parameters);
							// Runs as a saving command, so it is logged in turn if the destination
							// model is tracking.
							destinationModel.ExecuteNonQuery(command, true);

							// Each entry is deleted right after its command ran, so an interrupted
							// sync resumes without repeating done commands; a command that fails
							// stops the sync and stays in the log.
							log.Delete(true);
						}
					}

					// Вызывает метод для синхронзации после передачи данных в
					// конечную модель, в конце этого метода.
					if (syncMethod != null)
						syncMethod(sourceModel, destinationModel);
				}
				finally
				{
					// Closing errors are swallowed so that they do not hide an exception raised by
					// the replay.
					try { cnn.Close(); }
					catch { }
				}
			}
		}
	}
}
