namespace pelterel.Valviza.Design
{
    /// <summary>
    /// Коллекция для обработчиков запроса
    /// </summary>
    public class TargetModeList : BaseList<TargetMode>
    {
        /// <summary>
        /// Создает новый экземпляр объекта
        /// </summary>
        public TargetModeList()
        {
        }
    }
}
