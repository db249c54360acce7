namespace pelterel.Valviza.Design
{
    /// <summary>
    /// Описывает операцию над моделью
    /// </summary>
    internal class ModelOperation
    {
        /// <summary>
        /// Задает и получает имя редактированного свойства
        /// </summary>
        public string Property { get; set; }

        /// <summary>
        /// Задает и получает предыдущее значение свойства
        /// </summary>
        public object OldValue { get; set; }

        /// <summary>
        /// Задает и получает новое значение свойства
        /// </summary>
        public object NewValue { get; set; }
    }
}
