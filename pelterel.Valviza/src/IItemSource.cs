using System.Data.Common;
using System.Collections;
using System.Collections.Generic;

namespace pelterel.Valviza {
    /// <summary>
    /// Public entry point for loading items from a table, view, function or procedure.
    /// </summary>
    public interface IItemSource {

        /// <summary>
        /// Загрузка списка объектов из источника данных
        /// </summary>
        /// <param name="source">Источник данных объекта</param>
        /// <param name="values">Параметры источника данных</param>
        /// <param name="condition">Условие выборки данных</param>
        /// <param name="withManualFields">
        /// Загружать значения полей работающих вручную
        /// </param>
        /// <returns>Список объектов полей один объект</returns>
        IList Select(string source, List<NValue> values, Condition condition, bool withManualFields);

        /// <summary>
        /// Загрузка одного объекта из источника данных
        /// </summary>
        /// <param name="source">Источник данных объекта</param>
        /// <param name="values">Параметры источника данных</param>
        /// <param name="condition">Условие выборки данных</param>
        /// <param name="withManualFields">
        /// Загружать значения полей работающих вручную
        /// </param>
        /// <returns>Один объект</returns>
        BaseItem SelectOne(string source, List<NValue> values, Condition condition, bool withManualFields);

        /// <summary>
        /// Создать новый объект на основе шаблона источника
        /// </summary>
        /// <returns>Новый объект</returns>
        BaseItem New();
    }
}
