using System;
using System.Collections;
using System.Collections.Generic;

namespace pelterel.Valviza
{
    /// <summary>
    /// Статический класс общего назначения для отслеживания чтения и сохранения данных бизнес уровнем
    /// </summary>
    public static class Sync
    {
        #region Constants

        /// <summary>
        /// Определят возможные действия, которые могут быть произведены с синхронизируемыми объектами
        /// </summary>
        public enum Actions
        {
            /// <summary>
            /// Нет действий
            /// </summary>
            None,

            /// <summary>
            /// Загрузка
            /// </summary>
            Load,

            /// <summary>
            /// Сохранение
            /// </summary>
            Save
        }
        #endregion

        #region Types

        /// <summary>
        /// Представляет метод, который будет обрабатывать событие изменения объекта
        /// </summary>
        /// <param name="items">Измененные объекты</param>
        /// <param name="action">Действие, которое было произведено с объектами</param>
        public delegate void ChangedEventHandler(IList items, Actions action);
        #endregion

        #region Public Members

        /// <summary>
        /// Регистрирует обработчик события об изменениях объектов с заданным типом
        /// </summary>
        /// <param name="type">Тип объектов, представлющих интерес</param>
        /// <param name="handler">Обработчик события об изменении объектов с заданным типом</param>
        public static void RegisterHandler(Type type, ChangedEventHandler handler)
        {
            List<ChangedEventHandler> handlers;

            CoreException.CheckEmpty("handler", handler);
            // A null type registers the handler for every type.
            if (type != null)
            {
                if (!_typedHandlers.TryGetValue(type, out handlers))
                {
                    _typedHandlers.Add(type, handlers = new List<ChangedEventHandler>());
                }
                // The same delegate is registered only once per type, so repeated registration
                // does not cause repeated calls.
                if (!handlers.Exists(it => it.Equals(handler)))
                {
                    handlers.Add(handler);
                }
            }
            else
            {
                if (!_untypedHandlers.Exists(it => it.Equals(handler)))
                {
                    _untypedHandlers.Add(handler);
                }
            }
        }

        /// <summary>
        /// Регистрирует обработчик события об изменениях объектов всех типов
        /// </summary>
        /// <param name="handler">Обработчик события об изменении объектов всех типов</param>
        public static void RegisterHandler(ChangedEventHandler handler)
        {
            RegisterHandler(null, handler);
        }

        /// <summary>
        /// Удаляет обработчик события об изменениях объектов с заданным типом
        /// </summary>
        /// <param name="type">Тип объектов, представлющих интерес</param>
        /// <param name="handler">Обработчик события об изменении объектов с заданным типом</param>
        public static void UnregisterHandler(Type type, ChangedEventHandler handler)
        {
            List<ChangedEventHandler> handlers;

            CoreException.CheckEmpty("handler", handler);
            if (type != null)
            {
                if (_typedHandlers.TryGetValue(type, out handlers))
                {
                    handlers.Remove(handler);
                }
            }
            else
            {
                // Removing a handler that was never registered does nothing.
                _untypedHandlers.Remove(handler);
            }
        }

        /// <summary>
        /// Удаляет обработчик события об изменениях объектов всех типов
        /// </summary>
        /// <param name="handler">Обработчик события об изменении объектов всех типов</param>
        public static void UnregisterHandler(ChangedEventHandler handler)
        {
            UnregisterHandler(null, handler);
        }
        #endregion

        #region Private Members

        /// <summary>
        /// Регистрирует, что конкретный объект был загружен из базы данных
        /// </summary>
        /// <param name="item">Загружаемый объект</param>
        internal static void RegisterLoadItem(BaseItem item)
        {
            RegisterChanges(new List<BaseItem> { item }, Actions.Load);
        }

        /// <summary>
        /// Регистрирует, что переданные объекты были загружены из базы данных
        /// </summary>
        /// <param name="items">Загружаемые объекты</param>
        internal static void RegisterLoadItems(IList items)
        {
            RegisterChanges(items, Actions.Load);
        }

        /// <summary>
        /// Регистрирует, что объект сохраняется в базу данных
        /// </summary>
        /// <param name="item">Сохраняемый объект</param>
        internal static void RegisterSaveItem(BaseItem item)
        {
            RegisterChanges(new List<BaseItem> { item }, Actions.Save);
        }

        /// <summary>
        /// Регистрирует действие, произведенное с переданными объектами
        /// </summary>
        /// <param name="items">Объекты</param>
        /// <param name="action">Произведенное действие</param>
        private static void RegisterChanges(IList items, Actions action)
        {
            RaiseChanged(items, action);
        }

        private static void RaiseChanged(IList items, Actions action)
        {
            // Empty or null lists raise nothing.
            if (items != null && items.Count > 0)
            {
                // Handlers for all types run before typed ones.
                foreach (ChangedEventHandler handler in _untypedHandlers)
                {
                    handler(items, action);
                }

                List<ChangedEventHandler> handlers;
                // Typed handlers are chosen by the first item's exact runtime type, so handlers
                // registered for a base type are not called, and lists are assumed to hold one
                // type.
                if (_typedHandlers.TryGetValue(items[0].GetType(), out handlers))
                {
                    foreach (ChangedEventHandler handler in handlers)
                    {
                        handler(items, action);
                    }
                }
            }
        }

        #region Fields

        /// <summary>
        /// The handler tables have no lock, so registration should not overlap with raising events
        /// on other threads.
        /// </summary>
        private static Dictionary<Type, List<ChangedEventHandler>> _typedHandlers = new Dictionary<Type, List<ChangedEventHandler>>();

        private static List<ChangedEventHandler> _untypedHandlers = new List<ChangedEventHandler>();

        #endregion

        #endregion
    }
}
