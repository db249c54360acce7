/*
 * Holds one named, described attribute entry stored through BaseItem's keyed string accessors, and
 * renders its name behind a caller-supplied prefix for generated code; ExtAttributeList is the
 * observable list of such entries.
 */
using System.ComponentModel;

namespace pelterel.Valviza.Design
{
	public class ExtAttribute: BaseItem
	{
		[Field]
		public string Name
		{
			get
			{
				return this.GetStringNotNull("Name");
			}
			set
			{
				this.SetStringNotNull("Name", value);
			}
		}
		[Field]
		public string Description
		{
			get
			{
				return this.GetStringNotNull("Description");
			}
			set
			{
				this.SetStringNotNull("Description", value);
			}
		}

		public ExtAttribute() { }

		internal string GenerateAttributeCode(string prefix)
		{
			return XString.Values("{0}{1}", prefix, this.Name);
		}
	}

	public class ExtAttributeList: BaseList<ExtAttribute>
	{
		public ExtAttributeList() { }
	}
}
