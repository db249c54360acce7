namespace pelterel.Valviza {
    /// <summary>
    /// Варианты блокировки записи при редактировании
    /// </summary>
    public enum EditingTypes {

        /// <summary>
        /// Не блокировать
        /// </summary>
        None,

        /// <summary>
        /// Без блокировки
        /// </summary>
        Concurrent,

        /// <summary>
        /// Проверить всю запись перед сохранением
        /// </summary>
        CheckConflicts,

        /// <summary>
        /// Монопольно
        /// *Используется только для процедурных обновлений
        /// </summary>
        Exclusive
    }
}
