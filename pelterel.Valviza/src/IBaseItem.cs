using System.Collections.Generic;

namespace pelterel.Valviza {
    /// <summary>
    /// Интерфейс с общий функциональностью объектов
    /// </summary>
    public interface IBaseItem {

        /// <summary>
        /// Текущее состояние объекта
        /// </summary>
        ItemStates State { get; }

        /// <summary>
        /// Проверка удаления объекта
        /// </summary>
        bool IsDeleted { get; }

        /// <summary>
        /// Проверка изменения данных объекта
        /// </summary>
        bool HasChanges { get; }

        /// <summary>
        /// Очистка списка ссылок с объекта
        /// </summary>
        void ClearLinks();

        //! Workaround
        void InitFields(BaseItem source);

        /// <summary>
        /// Запрос на монопольную блокировку записи объекта
        /// Блокировка будет доступна при попытке сохранения
        /// </summary>
        /// <param name="type">Вариант блокировки записи</param>
        void BeginEdit(EditingTypes type);

        /// <summary>
        /// Выполнение хранимой процедуры
        /// </summary>
        /// <param name="name">Имя хранимой процедуры</param>
        /// <param name="values">Значения параметров запроса</param>
        /// <returns>Пустое значение</returns>
        int ExecuteProcedure(string name, List<NValue> values);

        /// <summary>
        /// Ручная загрузка объекта
        /// </summary>
        /// <param name="names">Список имен полей для загрузки</param>
        void ManualLoad(params string[] names);

        /// <summary>
        /// Ручная загрузка объекта
        /// </summary>
        /// <param name="names">Список имен полей для загрузки</param>
        void ManualLoad(string source, List<NValue> parameters, params string[] names);

        /// <summary>
        /// Ручная загрузка объекта
        /// </summary>
        /// <param name="names">Список имен полей для загрузки</param>
        void ManualLoad(List<NValue> keys, params string[] names);

        /// <summary>
        /// Ручная загрузка объекта
        /// </summary>
        /// <param name="names">Список имен полей для загрузки</param>
        void ManualLoad(string source, List<NValue> parameters, List<NValue> keys, params string[] names);

        /// <summary>
        /// Дозагрузка значений объекта
        /// </summary>
        void Reload();

        /// <summary>
        /// Дозагрузка значений объекта
        /// </summary>
        /// <param name="withManualFields">
        /// Подгружать значения полей работающих вручную
        /// </param>
        void Reload(bool withManualFields);

        /// <summary>
        /// Дозагрузка значений объекта
        /// </summary>
        /// <param name="source">Источник данных объекта</param>
        /// <param name="withManualFields">
        /// Подгружать значения полей работающих вручную
        /// </param>
        void Reload(string source, bool withManualFields);

        /// <summary>
        /// Дозагрузка значений объекта
        /// </summary>
        /// <param name="source">Источник данных объекта</param>
        /// <param name="parameters">Параметры источника данных</param>
        void Reload(string source, List<NValue> parameters);

        /// <summary>
        /// Дозагрузка значений объекта
        /// </summary>
        /// <param name="source">Источник данных объекта</param>
        /// <param name="parameters">Параметры источника данных</param>
        /// <param name="withManualFields">
        /// Подгружать значения полей работающих вручную
        /// </param>
        void Reload(string source, List<NValue> parameters, bool withManualFields);

        /// <summary>
        /// Дозагрузка значений объекта
        /// </summary>
        /// <param name="keys">Список значений ключей для загрузки</param>
        void Reload(List<NValue> keys);

        /// <summary>
        /// Дозагрузка значений объекта
        /// </summary>
        /// <param name="keys">Список значений ключей для загрузки</param>
        /// <param name="withManualFields">
        /// Подгружать значения полей работающих вручную
        /// </param>
        void Reload(List<NValue> keys, bool withManualFields);

        /// <summary>
        /// Дозагрузка значений объекта
        /// </summary>
        /// <param name="source">Источник данных объекта</param>
        /// <param name="parameters">Параметры источника данных</param>
        /// <param name="keys">Список значений ключей для загрузки</param>
        /// <param name="withManualFields">
        /// Подгружать значения полей работающих вручную
        /// </param>
        void Reload(string source, List<NValue> parameters, List<NValue> keys, bool withManualFields);
    }
}
