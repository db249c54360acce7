namespace pelterel.Valviza
{
	using System;
    using System.Data;
	
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public sealed class ProcedureParameterAttribute : Attribute
	{
		#region properties

        private string _procedure = String.Empty;

        public string Procedure
        {
            get { return _procedure; }
            set { _procedure = (value ?? String.Empty).Trim(); }
        }


        private string _name = String.Empty;

        public string Name
        {
            get { return _name; }
            set { _name = (value ?? String.Empty).Trim(); }
        }

        public DbType Type { get; set; }


        /// <summary>
        /// -1 means no size was given.
        /// </summary>
        private int _size = -1;

        public int Size
        {
            get { return _size; }
            set { _size = value; }
        }

        /// <summary>
        /// Устанавливает порядковый номер параметра для подстановки в запрос. Если 
        /// значением задан 0, параметр именованной. Если задано не 0, порядковые 
        /// позиции параметров не должны повторяться.
        /// Последовательность номеров 1, 2, 3, 4, ....
        /// </summary>
        public int Order { get; set; }


        /// <summary>
        /// Output parameters are read back after the procedure runs.
        /// </summary>
        public bool IsOutput { get; set; }

		/// <summary>
        /// При создании SQL-команды параметры, указанные как IsOptional = true,
        /// не участвуют в формировании команды, если они имеют значения 
        /// "по умолчанию".
		/// </summary>
		public bool IsOptional { get; set; }


        /// <summary>
        /// Устанавливает поставщика данных для определения типа данных при создании
        /// объекта добавочного параметра.
        /// </summary>
        public Type Provider { get; set; }
        #endregion


        public ProcedureParameterAttribute()
        {
        }
    }
}
