namespace pelterel.Valviza.Design
{
	/// <summary>
	/// Ссылочные поля объекта.
	/// </summary>
	public class LinkList: BaseList<Link>
	{
	}
}
