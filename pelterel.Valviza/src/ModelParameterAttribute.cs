using System;
using System.Data;

namespace pelterel.Valviza
{
    /// <summary>
    /// Атрибут, сопоставляющий параметр запроса бизнес уровня реальному свойству
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class ModelParameterAttribute : Attribute
    {
        /// <summary>
        /// Возвращает и записывает имя
        /// </summary>
        public string Name { get { return _name; } set { _name = (value ?? string.Empty).Trim(); } }

        /// <summary>
        /// Возвращает и записывает тип
        /// </summary>
        public DbType Type { get; set; }

        /// <summary>
        /// Возвращает и записывает размер
        /// </summary>
        public int Size { get { return _size; } set { _size = value; } }

        /// <summary>
        /// Создает экземпляр класса ModelParameterAttribute
        /// </summary>
        public ModelParameterAttribute()
        {
        }

        /// <summary>
        /// Возвращает значение связанного параметра
        /// </summary>
        /// <param name="model">Бизнес модель</param>
        /// <returns>Значение параметра</returns>
        internal object GetValue(BaseModel model)
        {
            // The value is stored on the model under this attribute's trimmed name.
            object value = model.GetParameterValue(Name);
            return value;
        }

        /// <summary>
        /// Устанавливает значение связанного параметра
        /// </summary>
        /// <param name="model">Бизнес модель</param>
        /// <param name="value">Устанавливаемое значение</param>
        internal void SetValue(BaseModel model, object value)
        {
            model.SetParameterValue(Name, value);
        }


        #region не public

        /// <summary>
        /// Name is never null: the setter turns null into an empty string and trims whitespace.
        /// </summary>
        private string _name = string.Empty;

        /// <summary>
        /// -1 means no size was given.
        /// </summary>
        private int _size = -1;
        #endregion
    }
}
