using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace pelterel.Valviza {

    /// <summary>
    /// Shared contract for items and item lists that take part in links between objects.
    /// </summary>
    internal interface ILinkable : ICloneable, INotifyPropertyChanged {

        /// <summary>
        /// Проверить наличие изменений объекта в списке
        /// *желательно запросить принудительно
        /// </summary>
        /// <param name="items">Первичный список объектов - игнорировать при проверке</param>
        /// <returns>Данные изменены. Статус изменен</returns>
        bool CheckChanges(List<BaseItem> items = null);

        /// <summary>
        /// Проверить наличие изменений объекта в списке
        /// *желательно запросить принудительно
        /// </summary>
        /// <returns>Данные изменены. Статус изменен</returns>
        bool HasChanges { get; }

        Type ItemType { get; }

        /// <summary>
        /// Runs before deletion so that link rules such as SetNull, SetDefault or Cascade reach
        /// dependent items.
        /// </summary>
        void PrepareDelete();

        /// <summary>
        /// Установить null для заданных ключей в источнике
        /// </summary>
        /// <param name="keys">Список ключей</param>
        void SetNullKeys(List<LinkKeyAttribute> keys);

        /// <summary>
        /// Установить значения по умолчанию для заданных ключей в источнике
        /// </summary>
        /// <param name="keys">Список ключей</param>
        void SetDefaultKeys(List<LinkKeyAttribute> keys);

        /// <summary>
        /// Задать вариант блокировки записи при редактировании
        /// </summary>
        /// <param name="type">Вариант блокировки записи</param>
        void SetEditingType(EditingTypes type);
    }
}
