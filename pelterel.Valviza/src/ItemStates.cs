namespace pelterel.Valviza {
        /// <summary>
        /// Состояния объектов
        /// </summary>
        public enum ItemStates {

            /// <summary>
            /// Новый (не сохранен)
            /// </summary>
            New,

            /// <summary>
            /// Текущий (сохранен), данные не изменены
            /// </summary>
            Actual,

            /// <summary>
            /// Изменен (сохранен), данные изменены
            /// </summary>
            Modified,

            /// <summary>
            /// Удален
            /// </summary>
            Deleted
        }

}
