namespace pelterel.Valviza.Design
{
    /// <summary>
    /// Коллекция для параметров связи
    /// </summary>
    public class LinkParameterList : BaseList<LinkParameter>
    {
        /// <summary>
        /// Создает новый экземпляр объекта
        /// </summary>
        public LinkParameterList()
        {
        }
    }
}
