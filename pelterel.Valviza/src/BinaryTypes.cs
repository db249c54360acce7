using System.ComponentModel;

namespace pelterel.Valviza {

    /// <summary>
    /// Варианты чтения двоичных данных
    /// </summary>
    public enum BinaryTypes {

        /// <summary>
        /// Не читать
        /// </summary>
        [Description("None")]
        None,

        /// <summary>
        /// Как изображение
        /// </summary>
        [Description("Image")]
        Image
    }
}
