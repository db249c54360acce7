namespace pelterel.Valviza.Design
{
    /// <summary>
    /// Коллекция для параметров хранимой процедуры
    /// </summary>
    public class ProcedureParameterList : BaseList<ProcedureParameter>
    {
        /// <summary>
        /// Создает новый экземпляр объекта
        /// </summary>
        public ProcedureParameterList()
        {
        }

        /// <summary>
        /// Выставляет порядок параметров в коллекции
        /// </summary>
        public void SetOrder()
        {
            for (int i = 0; i < this.Count; i++)
            {
                // Order is the zero-based list position, e.g. three parameters get 0, 1, 2.
                this[i].Order = i;
            }
        }
    }
}
