namespace pelterel.Valviza.Design
{
    /// <summary>
    /// Коллекция для прараметров объекта данных
    /// </summary>
    public class ModelParameterList : BaseList<ModelParameter>
    {
        /// <summary>
        /// Создает новый экземпляр объекта
        /// </summary>
        public ModelParameterList()
        {
        }
    }
}
