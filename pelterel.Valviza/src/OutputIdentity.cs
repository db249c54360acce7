/*
 * Holds an output field, its item and its parameter together with the LinkItem they belong to.
 * Either constructor rejects any missing argument. The first copies field, item and parameter from
 * an OutputField but does not carry over its LinkedParameters.
 */
namespace pelterel.Valviza
{
	using System.Data.Common;

	internal class OutputIdentity
	{
	    #region properties

        public FieldAttribute Field { get; private set; }

        public BaseItem Item { get; private set; }

        public LinkItem Link { get; private set; }

		public DbParameter Parameter { get; private set; }

	    #endregion


        public OutputIdentity(OutputField outfield, LinkItem link)
        {
            CoreException.CheckEmpty("outfield", outfield);
            this.Field = outfield.Field;
            this.Item = outfield.Item;
            this.Parameter = outfield.Parameter;

            CoreException.CheckEmpty("link", link);
            this.Link = link;
        }


        public OutputIdentity(FieldAttribute field, BaseItem item, DbParameter parameter, LinkItem link)
        {
            CoreException.CheckEmpty("field", field);
            this.Field = field;

            CoreException.CheckEmpty("item", item);
            this.Item = item;

            CoreException.CheckEmpty("parameter", parameter);
            this.Parameter = parameter;

            CoreException.CheckEmpty("link", link);
            this.Link = link;
		}
	}
}
