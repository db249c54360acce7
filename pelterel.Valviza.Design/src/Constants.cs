/*
 * Holds the placeholder text the designer shows in place of empty names.
 */
namespace pelterel.Valviza.Design
{
	#region using


	#endregion

	internal static class Constants
	{
		/// <summary>
		/// Code generation leaves out a Source or Mode equal to this text.
		/// </summary>
		internal static string DesignerPropertyDefaultValue = "(default)";
	}
}
