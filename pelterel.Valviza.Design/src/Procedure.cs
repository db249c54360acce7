namespace pelterel.Valviza.Design
{
	#region using

	using System;

	#endregion

	/// <summary>
	/// Хранимая процедура.
	/// </summary>
	public class Procedure: BaseItem
	{
		/// <summary>
		/// Название Procedure.
		/// </summary>
		[Field]
		public string Name
		{
			get { return GetStringNotNull("Name"); }
			set { SetStringNotNull("Name", value); }
		}

		/// <summary>
		/// Описание.
		/// </summary>
		[Field]
		public string Description
		{
			get { return GetStringNotNull("Description"); }
			set { SetStringNotNull("Description", value); }
		}

		/// <summary>
		/// Объект БД, с которым связана таблица(для таргета таблиц) или процедура(для таргета процедур).
		/// </summary>
		[Field]
		public string DbObject
		{
			get { return GetStringNotNull("DbObject"); }
			set { SetStringNotNull("DbObject", value); }
		}

		/// <summary>
		/// Параметры, например, IN, INOUT, OUT.
		/// </summary>
		[Field]
		public ProcedureParameterList Parameters
		{
			get { return GetItem<ProcedureParameterList>("Parameters"); }
			set { SetItem("Parameters", value); }
		}

		/// <summary>
		/// Инициализует экземпляр класса, описывающего хранимую процедуру.
		/// </summary>
		public Procedure()
		{
		}

		/// <summary>
		/// Builds the [Procedure(...)] line from Name and DbObject. With both empty, the result is
		/// just prefix + "[Procedure]".
		/// </summary>
		internal string GenerateAttributeCode(string prefix)
		{
			string result = string.Empty;

			#region Name

			if (Name != string.Empty)
			{
				result += XString.Values("{0}Name = \"{1}\"", (result != string.Empty) ? ", " : "", Name);
			}

			#endregion

			#region DbObject

			if (DbObject != string.Empty)
			{
				result += XString.Values("{0}DbObject = \"{1}\"", (result != string.Empty) ? ", " : "", DbObject);
			}

			#endregion

			result = XString.Values("{1}[Procedure{0}]", (result != string.Empty) ? XString.Values("({0})", result) : "", prefix);

			return result;
		}

		/// <summary>
		/// Добавляем проперти в процедуру.
		/// </summary>
		/// <param name="parameter">Параметр.</param>
		public void AddParameter(ProcedureParameter parameter)
		{
			// The owner is set before the parameter joins the list. The list is flagged as changed
			// so the addition is saved.
			parameter.Owner = this;
			Parameters.Add(parameter);
			((IXmlItem)Parameters).HasChanges = true;
		}

		/// <summary>
		/// Удаляет параметры из процедуры.
		/// </summary>
		/// <param name="parameter">Параметр.</param>
		public void RemoveParameter(ProcedureParameter parameter)
		{
			// Removal flags the list as changed. The removed parameter's Owner is not reset.
			Parameters.Remove(parameter);
			((IXmlItem)Parameters).HasChanges = true;
		}

        /// <summary>
        /// Вызывается перед сохранением XML.
        /// </summary>
        protected override void OnBeforeSave()
        {
            base.OnBeforeSave();
            // Order values are written from the current list position before saving, so that the
            // load step can restore the sequence.
            if (Parameters != null)
                Parameters.SetOrder();
        }

        /// <summary>
        /// Вызывается после загрузки XML.
        /// </summary>
        protected override void OnAfterLoad()
        {
            base.OnAfterLoad();
            if (Parameters != null)
                Parameters.Sort((a, b) => (a.Order > b.Order) ? 1 : (a.Order < b.Order) ? -1 : 0);
        }
	}
}
