namespace pelterel.Valviza.Design
{
    /// <summary>
    /// Коллекция источников данных
    /// </summary>
    public class SourceList : BaseList<Source>
    {
        /// <summary>
        /// Создает новый экземпляр объекта
        /// </summary>
        public SourceList()
        {
        }
    }
}
