namespace pelterel.Valviza
{
	using System;


	/// <summary>
	/// Устанавливает хранимые процедуры для внесения изменений в объекты при их
	/// сохранении
	/// 
	/// Если объект данных, помеченный атрибутом TargetModeAttribute предоставляет
	/// приемник, поставщик данных должен работать с этим приемником. Поставщик
	/// данных выполняет следующие действия:
	///		- при учете изменений и сохранении данных, при условии _forSave = true
	///		работает с параметрами приемника, описанными свойством DbObject, свойство
	///		target :TargetAttribute заменяется значением свойства DbObject
	///		соответствующего TargetModeAttribute; 
	///		- вызывает значения New для имени хранимой процедуры при
	///		сохраниении новых объектов;
	///		- вызывает значения Modified для имени хранимой процедуры при
	///		сохраниении измененных объектов;
	///		- вызывает значения Deleted для имени хранимой процедуры при
	///		сохраниении удаляемых объектов;
	///
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple=true)]
	public sealed class TargetModeAttribute : Attribute
	{
		#region properties

		/// <summary>
		/// Устанавливает имя режима приемника данных.
		/// </summary>
		public string Name
		{
			get { return _name; }
			set { _name = (value ?? String.Empty).Trim(); }
		}

		private string _name = String.Empty;

		internal string DisplayName
		{
			// An empty name is the default mode and is shown with a readable label in messages.
			get { return _name == String.Empty ? "по умолчанию" : _name; }
		}

		/// <summary>
		/// Устанавливает имя параметра в модели BaseModel.
		/// Параметр моделируем поведение объекта в трех описанных состояниях.
		/// </summary>
		public string Parameter
		{
			get { return _parameter; }
			set { _parameter = (value ?? String.Empty).Trim(); }
		}

		private string _parameter = String.Empty;

		/// <summary>
		/// Имя внешнего приемника для операции New.
		/// </summary>
		public string New
		{
			get { return _new; }
			set { _new = (value ?? String.Empty).Trim(); }
		}

		private string _new = String.Empty;

		/// <summary>
		/// Имя внешнего приемника для операции Modified.
		/// </summary>
		public string Modified
		{
			get { return _modified; }
			set { _modified = (value ?? String.Empty).Trim(); }
		}

		private string _modified = String.Empty;

		/// <summary>
		/// Имя внешнего приемника для операции Deleted.
		/// </summary>
		public string Deleted
		{
			get { return _deleted; }
			set { _deleted = (value ?? String.Empty).Trim(); }
		}

		private string _deleted = String.Empty;
		#endregion


		#region tools

		/// <summary>
		/// Only New, Modified and Deleted map to a receiver name; any other state throws.
		/// </summary>
		internal string GetValue(ItemStates state)
		{
			string result;

			switch (state)
			{
				case ItemStates.New: result = this.New; break;
				case ItemStates.Modified: result = this.Modified; break;
				case ItemStates.Deleted: result = this.Deleted; break;
				default: throw new CoreException(XString.Values("Для состояния объекта данных '{0}' не предусмотрен режим приемника данных.", state));
			}

			return result;
		}
		#endregion


		public TargetModeAttribute()
		{
		}
	}
}
