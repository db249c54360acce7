namespace pelterel.Valviza {
    /// <summary>
    /// Правила срабатывания ограничений
    /// </summary>
    public enum LinkRules {

        /// <summary>
        /// Игнорировать
        /// </summary>
        NoAction = 0,

        /// <summary>
        /// Установить null
        /// </summary>
        SetNull = 1,

        /// <summary>
        /// Установить значение по умолчанию
        /// </summary>
        SetDefault = 2,

        /// <summary>
        /// Каскадная обработка
        /// </summary>
        Cascade = 3,
    }
}
