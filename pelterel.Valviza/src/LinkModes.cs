namespace pelterel.Valviza {
    /// <summary>
    /// Варианты загрузки ссылок с объекта
    /// </summary>
    public enum LinkModes {

        /// <summary>
        /// Ленивая загрузка
        /// </summary>
        Lazy,

        /// <summary>
        /// Выполняет загрузку ссылок объекта в момент загружки самого объекта
        /// </summary>
        Immediately
    }
}
