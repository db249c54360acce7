namespace pelterel.Valviza.Design
{
	/// <summary>
	/// Хранимые процедуры.
	/// </summary>
	public class ProcedureList: BaseList<Procedure>
	{
	}
}
