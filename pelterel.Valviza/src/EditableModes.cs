namespace pelterel.Valviza {
        /// <summary>
        /// Вариант обработки изменений при сохранении
        /// </summary>
        public enum EditableModes {

            /// <summary>
            /// Автоматически. При сохранении всех изменённых полей обновит
            /// </summary>
            Auto,

            /// <summary>
            /// Вручную. При сохранении будет обновлён только один элемент (последний отредактированный)
            /// </summary>
            Manual
        }

}
