/*
 * Describes a typed parameter of a source and renders it as a SourceParameter attribute for
 * generated code; SourceParameterList numbers its parameters by position.
 */
using System;
using System.Drawing;
using System.Xml.Serialization;
using System.ComponentModel;

namespace pelterel.Valviza.Design
{
	public class SourceParameter: BaseItem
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
		public FieldTypes Type
		{
			get
			{
				return this.GetEnum<FieldTypes>("Type");
			}
			set
			{
				this.SetEnum<FieldTypes>("Type", value);
			}
		}

		internal string D_DbTypeName
		{
			get
			{
				return XFieldTypes.GetDbFullName(this.Type);
			}
		}

		internal string D_SystemTypeName
		{
			get
			{
				return XFieldTypes.GetSysFullName(this.Type, true, BinaryTypes.None);
			}
		}

		internal string D_FunctionParameterName
		{
			get
			{
				return XString.FirstToLower(this.Name);
			}
		}


		[Field]
		public int Size
		{
			get
			{
				return this.GetInt("Size");
			}
			set
			{
				this.SetInt("Size", value);
			}
		}

		[Field, Browsable(false)]
		public int Order
		{
			get
			{
				return this.GetInt("Order");
			}
			set
			{
				this.SetInt("Order", value);
			}
		}
		
		/// <summary>
		/// Size -1 means no size, and the attribute code then omits Size.
		/// </summary>
		public SourceParameter ()
		{
			this.Size = -1;
		}

		/// <summary>
		/// Joins only the meaningful parts with commas. For a parameter "Id" in source "GetOrders",
		/// Size -1 and Order 0, it gives prefix + "[SourceParameter(Source = \"GetOrders\", Name =
		/// \"Id\", Type = ...)]". Type is always written, so parentheses always appear.
		/// </summary>
		internal string GenerateAttributeCode(string prefix)
		{
			string result = string.Empty;
			if(this.Owner is Source && (this.Owner as Source).Name != string.Empty)
				result +=  XString.Values("{0}Source = \"{1}\"", result != string.Empty ? ", " : "", (this.Owner as Source).Name);
			
			if(this.Name != string.Empty)
				result +=  XString.Values("{0}Name = \"{1}\"", result != string.Empty ? ", " : "", this.Name);

			result +=  XString.Values("{0}Type = {1}", result != string.Empty ? ", " : "", this.D_DbTypeName);

			if(this.Size != -1)
				result +=  XString.Values("{0}Size = {1}", result != string.Empty ? ", " : "", this.Size);

			if(this.Order != 0)
				result +=  XString.Values("{0}Order = {1}", result != string.Empty ? ", " : "", this.Order);

			result = XString.Values("{1}[SourceParameter{0}]", result != string.Empty ? XString.Values("({0})", result) : "", prefix);
			return result;
		}

		public override string ToString()
		{
			return this.Name;
		}
	}

	public class SourceParameterList: BaseList<SourceParameter>
	{
		public SourceParameterList () { }

		/// <summary>
		/// Renumbers Order as 0..Count-1 in current list order.
		/// </summary>
		public void SetOrder()
		{
			for(int i = 0; i < this.Count; ++i)
				this[i].Order = i;
		}
	}
}
