/*
 * Links an output DbParameter to the item property it fills. After a command runs, ApplyFieldValue
 * writes the parameter's value back into that property and turns DBNull into null, with the item's
 * change control suspended for the write and resumed in finally even if the setter throws.
 */
namespace pelterel.Valviza
{
	using System;
	using System.Collections.Generic;
	using System.Data.Common;

	internal class OutputField
	{
        #region properties

        public FieldAttribute Field { get; private set; }
        public BaseItem Item { get; private set; }
        public DbParameter Parameter { get; private set; }
        /// <summary>
        /// Starts empty; callers add related parameters to it.
        /// </summary>
        public List<DbParameter> LinkedParameters { get; private set; }

        #endregion


        public OutputField(FieldAttribute field, BaseItem item, DbParameter parameter)
        {
            CoreException.CheckEmpty("field", field);
            this.Field = field;

            CoreException.CheckEmpty("item", item);
            this.Item = item;

            CoreException.CheckEmpty("parameter", parameter);
            this.Parameter = parameter;

            this.LinkedParameters = new List<DbParameter>();
        }


        public void ApplyFieldValue()
        {
            try
            {
                ((IInternalBaseItem) this.Item).SuspendChangeControl();
                this.Field.SetValue(this.Item, this.Parameter.Value == DBNull.Value ? null : this.Parameter.Value);
            }
            finally
            {
                ((IInternalBaseItem) this.Item).ResumeChangeControl();
            }
        }
    }
}
