/*
 * Keeps an in-memory store of items for one model, split by entity type, with each type held in a
 * Hashtable keyed by the item's hash key. Items get in through Register, or through Load, which
 * selects from the model's data source and also marks the type as loaded. Get returns a filtered
 * copy. In Auto mode one change handler is registered with Sync at construction, and unknown types
 * are added when changes arrive; in Manual mode a handler is registered per type on its first
 * Register. All access to the two collections goes through one lock object, so notifications and
 * callers are serialized.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace pelterel.Valviza
{
    /// <summary>
    /// Представляет кэш коллекций строк различных типов
    /// </summary>
    public sealed class Cache
    {
        private BaseModel _model;        
        private CacheRegisterModes _mode;

        /// <summary>
        /// Guards both collections below; every method that reads or changes them takes this lock.
        /// </summary>
        private object _lockObject = new object();
        /// <summary>
        /// Keyed by the exact Type used at registration, so a lookup with a base type or interface
        /// finds nothing.
        /// </summary>
        private Dictionary<Type, Hashtable> _hashedLists = new Dictionary<Type, Hashtable>();
        /// <summary>
        /// Types filled through Load; Register alone never adds here, which is how CheckLoaded
        /// tells a loaded type from a merely registered one.
        /// </summary>
        private List<Type> _loadedLists = new List<Type>();

        internal Cache(BaseModel model, CacheRegisterModes mode)
        {
            CoreException.CheckEmpty("model", model);
            _model = model;
            _mode = mode;

            // Auto mode subscribes once for all types; Manual mode subscribes per type inside
            // Register instead.
            if (_mode == CacheRegisterModes.Auto)
            {
                Sync.RegisterHandler(new Sync.ChangedEventHandler(OnModelChanged));
            }
        }

        /// <summary>
        /// Merges changed items into an existing hash: each key is removed first and re-added only
        /// if the item is not deleted, so an update replaces the old entry and a deletion drops it.
        /// Example: key K is present and a K item arrives with IsDeleted true, so K is removed and
        /// not re-added. A null list changes nothing.
        /// </summary>
        private void SyncHashList(Hashtable hash, IList list)
        {
            if (list != null)
            {
                foreach (BaseItem item in list)
                {
                    string key = item.GetHashKey();
                    if (hash.ContainsKey(key))
                    {
                        hash.Remove(key);
                    }
                    if (!item.IsDeleted)
                    {
                        hash.Add(key, item);
                    }
                }
            }
        }

        /// <summary>
        /// Drops the stored items and the loaded mark for one type but keeps its Sync handler,
        /// unlike Unregister.
        /// </summary>
        public void Clear<TItem>() where TItem : BaseItem
        {
            Type type;
            lock (_lockObject)
            {
                //Удаляем данные по типу
                type = typeof(TItem);
                if (_hashedLists.ContainsKey(type))
                {
                    _hashedLists.Remove(type);
                }
                if (_loadedLists.Contains(type))
                {
                    _loadedLists.Remove(type);
                }
            }
        }

        public void Clear()
        {
            lock (_lockObject)
            {
                _hashedLists.Clear();
                _loadedLists.Clear();
            }
        }

        /// <summary>
        /// Clear and Load run under one held lock. The Monitor lock is reentrant, so the nested
        /// locks inside them do not block, and no other caller sees the type in its emptied state
        /// between the two steps.
        /// </summary>
        public void Reload<TItem>(string source, List<NValue> values, Condition condition, bool withManualFields) where TItem : BaseItem
        {
            lock (_lockObject)
            {
                Clear<TItem>();
                Load<TItem>(source, values, condition, withManualFields);
            }
        }

        public void Load<TItem>(string source, List<NValue> values, Condition condition, bool withManualFields) where TItem : BaseItem
        {
            // The select runs outside the lock. If the source returns something other than a
            // List<TItem>, the as-cast gives null, and Register then creates an empty entry or
            // leaves an existing one unchanged.
            List<TItem> list = _model.GetDSource(typeof(TItem)).Select(source, values, condition, withManualFields) as List<TItem>;
            lock (_lockObject)
            {
                Register<TItem>(list);
                // Marks the type loaded only once, however many times Load runs.
                if (!_loadedLists.Contains(typeof(TItem)))
                    _loadedLists.Add(typeof(TItem));
            }
        }

        public void Register<TItem>() where TItem : BaseItem
        {
            // Registers the type with an empty hash, which change notifications or later Register
            // calls can fill.
            Register<TItem>(null);
        }

        public void Register<TItem>(List<TItem> list) where TItem : BaseItem
        {
            Type type = typeof(TItem);
            Hashtable hash;
            lock (_lockObject)
            {
                //Если коллекция уже зарегистрированна - обновляем ее
                if (_hashedLists.TryGetValue(type, out hash))
                {
                    // An already registered type is merged, with deleted items removed, rather
                    // than rebuilt.
                    SyncHashList(hash, list);
                }
                else
                {
                    //Создаем хэш из полученной коллекции
                    hash = new Hashtable();
                    if (list != null)
                    {
                        foreach (TItem item in list)
                        {
                            // Hashtable.Add throws ArgumentException if two items in the list
                            // share a hash key. Deleted items are not filtered here; Get skips
                            // them when reading.
                            hash.Add(item.GetHashKey(), item);
                        }
                    }
                    _hashedLists.Add(type, hash);
                    // In Manual mode the Sync handler is registered only on this first
                    // registration of the type, not on later merges.
                    if (_mode == CacheRegisterModes.Manual)
                    {                        
                        Sync.RegisterHandler(type, new Sync.ChangedEventHandler(OnModelChanged));
                    }
                }
            }
        }

        public void Unregister<TItem>() where TItem : BaseItem
        {
            Type type = typeof(TItem);
            lock (_lockObject)
            {
                //Удаляем данные по типу
                if (_hashedLists.ContainsKey(type))
                {
                    _hashedLists.Remove(type);
                }
                if (_loadedLists.Contains(type))
                {
                    _loadedLists.Remove(type);
                }
                // Also detaches the per-type handler registered by Register in Manual mode.
                Sync.UnregisterHandler(type, new Sync.ChangedEventHandler(OnModelChanged));
            }
        }

        /// <summary>
        /// Returns null when the type was never registered, and an empty list when it is registered
        /// but holds no live items, so callers can tell the two apart. The list is a new copy, but
        /// the items are the stored instances, and their order follows the Hashtable, which is
        /// unspecified.
        /// </summary>
        public List<TItem> Get<TItem>() where TItem : IBaseItem
        {
            List<TItem> res;
            Hashtable hash;
            lock (_lockObject)
            {
                //Если коллекция зарегистрирована - возвращаем ее
                if (_hashedLists.TryGetValue(typeof(TItem), out hash))
                {
                    res = new List<TItem>(hash.Count);
                    foreach (TItem item in hash.Values)
                    {
                        // Both deletion markers are checked, so an item merely marked Deleted by
                        // state is hidden even though it is still stored.
                        if (!item.IsDeleted && item.State != ItemStates.Deleted)
                        {
                            res.Add(item);
                        }
                    }
                }
                else
                {
                    res = null;
                }
            }
            return res;
        }

        /// <summary>
        /// True only after Load or Reload for this type; Register by itself leaves it false.
        /// </summary>
        public bool CheckLoaded<TItem>() where TItem : BaseItem
        {
            bool res;
            lock (_lockObject)
            {
                res = _loadedLists.Contains(typeof(TItem));
            }
            return res;
        }

        [Obsolete("Метод будет отключен в следующей версии")]
        public bool Contains<TItem>() where TItem : BaseItem
        {
            bool res = CheckLoaded<TItem>();
            return res;
        }

        /// <summary>
        /// Sync callback. Items are first grouped by their runtime type outside the lock, then each
        /// group is merged under the lock. Example: A1, B1 and A2 from this model become {A: [A1,
        /// A2], B: [B1]}. A subclass item is filed under its own type, not its base.
        /// </summary>
        private void OnModelChanged(IList items, Sync.Actions action)
        {
            if (items != null)
            {
                Dictionary<Type, IList> typeList = new Dictionary<Type, IList>();
                foreach (IInternalBaseItem item in items)
                {
                    //Отсекаются записи из других моделей
                    if ((object)item.Owner.Model == (object)_model)
                    {
                        Type type = item.GetType();
                        IList list;
                        if (!typeList.TryGetValue(type, out list))
                        {
                            typeList.Add(type, list = new List<BaseItem>());
                        }
                        list.Add(item);
                    }
                }
                if (typeList.Count > 0)
                {
                    //Проходим по списку
                    Hashtable hash;
                    lock (_lockObject)
                    {
                        foreach (KeyValuePair<Type, IList> item in typeList)
                        {
                            if (_hashedLists.TryGetValue(item.Key, out hash))
                            {
                                SyncHashList(hash, item.Value);
                            }
                            else if (_mode == CacheRegisterModes.Auto)
                            {
                                //Если не нашли коллекции в списке, но в режиме - регистрируем ее
                                hash = new Hashtable();
                                _hashedLists.Add(item.Key, hash);
                                SyncHashList(hash, item.Value);
                            }
                        }
                    }
                }
            }
        }
    }
}
