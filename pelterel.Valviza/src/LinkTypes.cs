namespace pelterel.Valviza {
    /// <summary>
    /// Тип связи с другим объектом
    /// </summary>
    public enum LinkTypes {

        /// <summary>
        /// Многие к одному
        /// </summary>
        rM21,

        /// <summary>
        /// Один к одному
        /// </summary>
        r121,

        /// <summary>
        /// Один ко многим
        /// </summary>
        r12M
    }
}
