namespace pelterel.Valviza
{
    /// <summary>
    /// Представляет информацию о конфликтах, возникших в процессе сохранения объекта данных в базу данных
    /// </summary>
    public sealed class SaveConflict
    {
        /// <summary>
        /// Создает экземпляр класса SaveConflict
        /// </summary>
        internal SaveConflict()
        {
        }
    }
}
