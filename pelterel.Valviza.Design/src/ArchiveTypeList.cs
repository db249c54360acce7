namespace pelterel.Valviza.Design
{
	/// <summary>
	/// Коллекция расширительных элементов типов архивов.
	/// </summary>
	public class ArchiveTypeList: BaseList<ArchiveType>
	{
	}
}
