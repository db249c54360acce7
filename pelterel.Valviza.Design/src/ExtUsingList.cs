namespace pelterel.Valviza.Design
{
	/// <summary>
	/// Коллекция элементов Using.
	/// </summary>
	public class ExtUsingList: BaseList<ExtUsing>
	{
	}
}
