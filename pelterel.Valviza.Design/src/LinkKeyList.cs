namespace pelterel.Valviza.Design
{
    /// <summary>
    /// Коллекция для ключей связыи
    /// </summary>
    public class LinkKeyList : BaseList<LinkKey>
    {
        /// <summary>
        /// Создает новый экземпляр объекта
        /// </summary>
        public LinkKeyList()
        {
        }
    }
}
