/*
 * Stores a type name, a database object name and an archive target type as fields, and renders
 * them as the source text of an Archive attribute after a caller-supplied prefix.
 */
namespace pelterel.Valviza.Design
{
	using System;


	public class Archive : BaseItem
	{
		#region HELPERS

		#region PRIVATE

		#endregion


		#region PROTECTED

		#endregion


		#region PUBLIC

		internal string GenerateAttributeCode(string prefix)
		{
			string result = string.Empty;

			// Type is left out when it is empty or equals the designer default value.
			if (Type != string.Empty && Type != Constants.DesignerPropertyDefaultValue)
			{
				result += (result != string.Empty ? ", " : "") + "Type = \"" + Type + "\"";
			}			
			result += (result != string.Empty ? ", " : "") + "DbObject = \"" + DbObject + "\"";
			result += (result != string.Empty ? ", " : "") + "DbObjectType = ArchiveTargetTypes." + DbObjectType.ToString();

			// DbObject and DbObjectType are always added, so the parentheses always appear; for
			// example, Type "X", DbObject "T" and target V give prefix + [Archive(Type = "X",
			// DbObject = "T", DbObjectType = ArchiveTargetTypes.V)].
			result = prefix + "[Archive" + (result != string.Empty ? "(" + result + ")" : "") + "]";

			return result;
		}

		#endregion

		#endregion

		#region PROPERTY

		[Field]
		public string Type
		{
			get { return GetStringNotNull("Type"); }
			set { SetStringNotNull("Type", value); }
		}

		[Field]
		public string DbObject
		{
			get { return GetStringNotNull("DbObject"); }
			set { SetStringNotNull("DbObject", value); }
		}

		[Field]
		public ArchiveTargetTypes DbObjectType
		{
			get { return GetEnum<ArchiveTargetTypes>("DbObjectType"); }
			set { SetEnum<ArchiveTargetTypes>("DbObjectType", value); }
		}

		#endregion
	}
}
