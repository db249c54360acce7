using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;

namespace pelterel.Valviza
{
    /// <summary>
    /// Представляет коллекцию объектов бизнес уровня определенного типа
    /// </summary>
    [DebuggerDisplay("Count={Count}, Deleted={DeletedCount}, Item={ItemType}")]
    public class SList<TItem> : IInternalSList, ILinkable, ICloneable, INotifyPropertyChanged, IList where TItem : BaseItem, IBaseItem, new()
    {
        /// <summary>
        /// Возвращает тип элементов коллекции
        /// </summary>
        public Type ItemType { get { return typeof(TItem); } }

        /// <summary>
        /// Возвращает количество элементов, содержащихся в коллекции
        /// </summary>
        public int Count { get { return _list.Count; } }

        /// <summary>
        /// Возвращает количество удаленных объектов
        /// </summary>
        private int DeletedCount { get { return _deleted.Count; } }

        /// <summary>
        /// Вычисляет или устанавливает элемент с указанным индексом
        /// </summary>
        /// <param name="index">Индекс элемента</param>
        /// <returns>Элемент</returns>
        public TItem this[int index]
        {
            get { return _list[index]; }
            set
            {
                CoreException.CheckEmpty("value", value);
                // The same object may not be in the list twice or in both lists; reassigning it to
                // its own index is allowed.
                if (_deleted.Contains(value) || (_list.Contains(value) && _list.IndexOf(value) != index))
                {
                    throw new CoreException("Объект уже содержится в подколлекции");
                }
                // The replaced item's handlers are dropped so its later changes no longer reach
                // this collection.
                RemoveItemEventHandlers(_list[index]);

                // The new item takes the owner's key values so it links to the same parent.
                foreach (LinkKeyAttribute key in _link.Keys)
                {
                    key.ForeignInfo.SetValue(value, key.PrimaryInfo.GetValue(_owner));
                }

                // An item marked deleted but not yet saved goes to the deleted list, and the slot
                // at index is removed instead of being replaced.
                if (value.IsDeleted)
                {
                    if (value.State == ItemStates.Actual) { throw new CoreException("Нельзя поместить в коллекцию уже удаленный объект данных"); }
                    _list.Remove(_list[index]);
                    _deleted.Add(value);
                }
                else
                {
                    _list[index] = value;
                }

                ReAddItemEventHandlers(value);

                RaisePropertyChanged(string.Empty);
            }
        }

        /// <summary>
        /// Создает экземпляр класса SList
        /// </summary>
        /// <param name="list">Список объектов, которые необходимо сразу включить в подколлекцию</param>
        internal SList(IList list)
            : this()
        {
            // Items are taken in as they are; link keys are not copied because no owner or link is
            // set yet.
            foreach (TItem item in list)
            {
                if (item.IsDeleted)
                {
                    if (item.State == ItemStates.Actual) { throw new CoreException("Нельзя поместить в коллекцию уже удаленный объект данных"); }
                    _deleted.Add(item);
                }
                else
                {
                    _list.Add(item);
                }
                ReAddItemEventHandlers(item);
            }
        }

        /// <summary>
        /// Создает экземпляр класса SList
        /// </summary>
        private SList()
        {
            _list = new List<TItem>();
            _deleted = new List<TItem>();
        }

        /// <summary>
        /// Used by cloning; capacities are preset to the sizes being copied.
        /// </summary>
        private SList(BaseItem owner, LinkAttribute link, int listcount, int deletedcount)
        {
            _owner = owner;
            _link = link;
            _list = new List<TItem>(listcount);
            _deleted = new List<TItem>(deletedcount);
        }

        /// <summary>
        /// Вызывает событие PropertyChanged
        /// </summary>
        /// <param name="name">Имя свойства</param>
        private void RaisePropertyChanged(string name)
        {
            if (_propertyChanged != null)
            {
                _propertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        private void ReAddItemEventHandlers(TItem item)
        {
            // Detaching first keeps an item from being subscribed twice, which would double every
            // notification.
            item.StateChanged -= item_StateChanged;
            item.PropertyChanged -= item_PropertyChanged;
            item.StateChanged += item_StateChanged;
            item.PropertyChanged += item_PropertyChanged;
        }

        private void AddItemEventHandlers(TItem item)
        {
            item.StateChanged += item_StateChanged;
            item.PropertyChanged += item_PropertyChanged;
        }

        private void RemoveItemEventHandlers(TItem item)
        {
            item.StateChanged -= item_StateChanged;
            item.PropertyChanged -= item_PropertyChanged;
        }

        ///<summary>
        ///Определяет, равен ли заданный объект экземпляру коллекции SList
        ///</summary>
        ///
        ///<returns>
        ///Значение true, если параметр объекта является экземпляром <see cref="SList{TItem}"/> с теми же значениями для всех свойств, как и у текущего объекта списка; в противном случае — значение false.
        ///</returns>
        ///
        ///<param name="list">Объект, сравниваемый с текущим объектом списка. </param>
        public override bool Equals(object list)
        {
            // Reference equality is tried first; otherwise collections are equal when they have
            // the same link, an equal owner and the same members in both lists, in any order.
            bool equals = base.Equals(list);

            if (!equals && list is SList<TItem>)
            {
                SList<TItem> other = (SList<TItem>)list;
                if (_deleted.Count == other._deleted.Count && this._list.Count == other._list.Count)
                {
                    if ((this._link == null && other._link == null) || (this._link != null && _link.Equals(other._link)))
                    {
                        if ((this._owner == null && other._owner == null) || (this._owner != null && _owner.SimpleEquals(other._owner)))
                        {
                            equals = true;
                            // This loop runs over the other collection's Count, which is the size
                            // of its active list.
                            for (int i = 0; i < other.Count; i++)
                            {
                                if (!this._list.Contains(other._list[i]))
                                {
                                    equals = false;
                                    break;
                                }
                            }
                            if (equals)
                            {
                                for (int i = 0; i < _deleted.Count; i++)
                                {
                                    if (!this._deleted.Contains(other._deleted[i]))
                                    {
                                        equals = false;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return equals;
        }

        ///<summary>
        ///Служит хэш-функцией для определенного типа. Хэш-функции пригодны для использования в алгоритмах хэширования и структурах данных, например в хэш-таблицах. 
        ///</summary>
        ///
        ///<returns>
        ///Хэш-код для текущего объекта Object.
        ///</returns>
        ///<filterpriority>2</filterpriority>
        public override int GetHashCode()
        {
            // Hashing stays by reference although Equals compares contents, so equal collections
            // may hash differently.
            return base.GetHashCode();
        }

        /// <summary>
        /// Создает новый объект, инициализирует его связанными полями и помещает в коллекцию
        /// </summary>
        /// <returns>Объект данных</returns>
        public TItem Add()
        {
            // Needs both owner and link set; the new item comes from the model's source for the
            // link's foreign type.
            TItem item = (TItem)((IInternalBaseItem)_owner).Owner.Model.GetDSource(_link.Foreign).New();
            Add(item);
            RaisePropertyChanged(string.Empty);
            return item;
        }

        /// <summary>
        /// Добавляет переданный объект в коллекцию
        /// </summary>
        /// <param name="item">Объект данных</param>
        public void Add(TItem item)
        {
            CoreException.CheckEmpty("item", item);

            // While the owner suspends link key updates, the item's keys are left untouched.
            if (!_owner.SuspendedLinkKeysUpdate)
            {
                foreach (LinkKeyAttribute key in _link.Keys)
                {
                    key.ForeignInfo.SetValue(item, key.PrimaryInfo.GetValue(_owner));
                }
            }

            if (item.IsDeleted)
            {
                // An item that is deleted and already in the database state Actual is refused;
                // only deleted but unsaved items are kept in the deleted list.
                if (item.State == ItemStates.Actual) { throw new CoreException("Нельзя поместить в коллекцию уже удаленный объект данных"); }
                _deleted.Add(item);
            }
            else
            {
                _list.Add(item);
            }
            ReAddItemEventHandlers(item);

            RaisePropertyChanged(string.Empty);
        }

        private void AddRange(IList items)
        {
            CoreException.CheckEmpty("items", items);

            foreach (TItem item in items)
            {
                if (item == null) { throw new CoreException("Коллекция содержит пустые объекты"); }

                foreach (LinkKeyAttribute key in _link.Keys)
                {
                    key.ForeignInfo.SetValue(item, key.PrimaryInfo.GetValue(_owner));
                }

                if (item.IsDeleted)
                {
                    if (item.State == ItemStates.Actual) { throw new CoreException("Нельзя поместить в коллекцию уже удаленный объект данных"); }
                    _deleted.Add(item);
                }
                else
                {
                    _list.Add(item);
                }
                ReAddItemEventHandlers(item);
            }

            RaisePropertyChanged(string.Empty);
        }

        /// <summary>
        /// Добавляет переданные объекты в коллекцию
        /// </summary>
        /// <param name="items">Список объектов</param>
        public void AddRange(List<TItem> items)
        {
            AddRange((IList)items);
        }

        /// <summary>
        /// Добавляет переданные объекты в коллекцию
        /// </summary>
        /// <param name="items">Список объектов</param>
        public void AddRange(SList<TItem> items)
        {
            AddRange((IList)items);
        }

        /// <summary>
        /// Помечает объект на удаление для последующего сохранения в базу данных
        /// </summary>
        /// <param name="item">Объект данных</param>
        public void Remove(TItem item)
        {
            CoreException.CheckEmpty("item", item);

            // Only active items can be removed; removing an item twice throws.
            if (!_list.Contains(item)) { throw new CoreException("Объект не содержится в подколлекции"); }
            _list.Remove(item);
            _deleted.Add(item);

            // Handlers are detached while the state changes so item_StateChanged does not move the
            // item a second time, and they are reattached even if ChangeState throws.
            try
            {
                RemoveItemEventHandlers(item);
                item.ChangeState(ItemStates.Deleted);
            }
            finally
            {
                AddItemEventHandlers(item);
            }

            RaisePropertyChanged(string.Empty);
        }

        /// <summary>
        /// Помечает объекты коллекции на удаление для последующего сохранения в базу данных
        /// </summary>
        private void PrepareDelete()
        {
            // Remove shrinks the list each pass, so the first element is taken until none remain.
            while (_list.Count > 0)
            {
                Remove(_list[0]);
            }
        }

        /// <summary>
        /// Преобразует коллекцию объектов в список
        /// </summary>
        /// <returns>Список объектов</returns>
        public List<TItem> ToList()
        {
            List<TItem> list = new List<TItem>(_list);
            return list;
        }

        private void item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            RaisePropertyChanged(e != null ? e.PropertyName : string.Empty);
        }

        private void item_StateChanged(BaseItem sender)
        {
            TItem item = (TItem)sender;
            // An item that is deleted and saved leaves both lists and stops being tracked.
            if (item.IsDeleted)
            {
                if (_deleted.Contains(item))
                {
                    _deleted.Remove(item);
                    RemoveItemEventHandlers(item);
                }
                else if (_list.Contains(item))
                {
                    _list.Remove(item);
                    RemoveItemEventHandlers(item);
                }
            }
            else if (item.State == ItemStates.Deleted)
            {
                if (_list.Contains(item))
                {
                    _list.Remove(item);
                    _deleted.Add(item);
                }
            }
            else
            {
                // An item whose deletion was undone returns to the end of the active list.
                if (_deleted.Contains(item))
                {
                    _deleted.Remove(item);
                    _list.Add(item);
                }
            }

            RaisePropertyChanged(string.Empty);
        }

        /// <summary>
        /// Извлекает все элементы, удовлетворяющие условиям, определенным заданным предикатом
        /// </summary>
        /// <param name="match">Предикат, определяющий, какие элементы возвращать</param>
        /// <returns>Список объектов, удовлетворяющих заданным условиям</returns>
        public List<TItem> FindAll(Predicate<TItem> match)
        {
            List<TItem> list = _list.FindAll(match);
            return list;
        }

        /// <summary>
        /// Извлекает первый элемент, удовлетворяющий условиям, определенным заданным предикатом
        /// </summary>
        /// <param name="match">Предикат, определяющий, какой элемент возвращать</param>
        /// <returns>Найденный элемент</returns>
        public TItem FindFirst(Predicate<TItem> match)
        {
            TItem item = null;
            // Builds the full list of matches only to take the first one; returns null when there
            // are none.
            List<TItem> list = _list.FindAll(match);
            if (list.Count > 0) { item = list[0]; }
            return item;
        }

        /// <summary>
        /// Извлекает последний элемент, удовлетворяющий условиям, определенным заданным предикатом
        /// </summary>
        /// <param name="match">Предикат, определяющий, какой элемент возвращать</param>
        /// <returns>Найденный элемент</returns>
        public TItem FindLast(Predicate<TItem> match)
        {
            TItem item = _list.FindLast(match);
            return item;
        }

        /// <summary>
        /// Определяет, содержит ли коллекция объекты, удовлетворяющие условиям, заданным предикатом
        /// </summary>
        /// <param name="match">Условие, которому должны удовлетворять выбираемые объекты коллекции</param>
        /// <returns>Признак, указывающий на то, содержит ли коллекция объекты, удовлетворяющие условиям, заданным предикатом</returns>
        public bool Exists(Predicate<TItem> match)
        {
            bool exists = _list.Exists(match);
            return exists;
        }

        /// <summary>
        /// Возвращает перечислитель (enumerator), который осуществляет перебор в коллекции.
        /// </summary>
        /// <returns>Энумератор (Enumerator), который осуществляет перебор в коллекции.</returns>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return _list.GetEnumerator();
        }

        #region IInternalSList Members

        /// <summary>
        /// Called after deleted items are saved, so this collection stops listening to them.
        /// </summary>
        void IInternalSList.ClearDeleted()
        {
            foreach (TItem item in _deleted)
            {
                RemoveItemEventHandlers(item);
            }
            _deleted.Clear();
        }

        void IInternalSList.Add(BaseItem item)
        {
            Add((TItem)item);
        }

        LinkAttribute IInternalSList.Link { get { return _link; } set { _link = value; } }

        BaseItem IInternalSList.Owner { get { return _owner; } set { _owner = value; } }

        IList IInternalSList.Deleted { get { return _deleted; } }

        #endregion

        #region ILinkable Members

        Type ILinkable.ItemType
        {
            get { return ItemType; }
        }

        bool ILinkable.HasChanges
        {
            get
            {
                bool changes = ((ILinkable)this).CheckChanges(null);
                return changes;
            }
        }

        bool ILinkable.CheckChanges(List<BaseItem> items)
        {
            // Any pending deletion counts as a change; otherwise active items are checked, sharing
            // one list across them.
            bool changed = _deleted.Count > 0;
            if (!changed)
            {
                if (items == null) { items = new List<BaseItem>(); }
                foreach (TItem subitem in _list)
                {
                    changed = subitem.CheckChanges(items);
                    if (changed) { break; }
                }
            }

            return changed;
        }

        void ILinkable.PrepareDelete()
        {
            PrepareDelete();
        }

        void ILinkable.SetNullKeys(List<LinkKeyAttribute> keys)
        {
            foreach (TItem item in this)
            {
                foreach (LinkKeyAttribute key in keys)
                {
                    key.ForeignInfo.SetValue(item, null);
                }
            }
        }

        void ILinkable.SetDefaultKeys(List<LinkKeyAttribute> keys)
        {
            foreach (TItem item in this)
            {
                foreach (LinkKeyAttribute key in keys)
                {
                    key.ForeignInfo.SetDefaultValue(item);
                }
            }
        }

        event PropertyChangedEventHandler INotifyPropertyChanged.PropertyChanged
        {
            add { _propertyChanged += value; }
            remove { _propertyChanged -= value; }
        }

        void ILinkable.SetEditingType(EditingTypes type)
        {
            foreach (TItem item in this)
            {
                item.EditingType = type;
                if (type == EditingTypes.None) { item.EditedProperties = null; }
            }
        }
        #endregion

        #region ICloneable Members

        /// <summary>
        /// Создает копию данного объекта
        /// </summary>
        /// <returns>Копия объекта</returns>
        object ICloneable.Clone()
        {
            // The clone shares owner and link and holds cloned items, each with the handlers the
            // list gives every item it holds.
            SList<TItem> list = new SList<TItem>(_owner, _link, _list.Count, _deleted.Count);

            foreach (TItem item in _list)
            {
                TItem clone = (TItem)((ICloneable)item).Clone();
                list._list.Add(clone);
                list.ReAddItemEventHandlers(clone);
            }

            foreach (TItem item in _deleted)
            {
                TItem clone = (TItem)((ICloneable)item).Clone();
                list._deleted.Add(clone);
                list.ReAddItemEventHandlers(clone);
            }

            return list;
        }

        #endregion

        #region

        private List<TItem> _list;

        private List<TItem> _deleted;

        private LinkAttribute _link;

        private BaseItem _owner;

        private PropertyChangedEventHandler _propertyChanged;

        #endregion

        #region IList Members

        object IList.this[int index]
        {
            get
            {
                return this[index];
            }
            set
            {
                this[index] = (TItem)value;
            }
        }

        bool IList.IsFixedSize
        {
            get { return false; }
        }

        bool IList.IsReadOnly
        {
            get { return false; }
        }

        int IList.Add(object value)
        {
            Add((TItem)value);
            // The index comes from the active list, so an added deleted item returns -1.
            int index = _list.IndexOf((TItem)value);
            return index;
        }

        /// <summary>
        /// Удаляет все элементы из коллекции. Сохраняет исходную коллекцию в коллекции SList.Deleted
        /// </summary>
        public void Clear()
        {
            // Clear marks every item deleted rather than dropping it, so the deletions are saved
            // later.
            PrepareDelete();
            RaisePropertyChanged(string.Empty);
        }

        ///<summary>Определяет, находится ли элемент в коллекции.</summary>
        ///
        ///<returns>true, если столько <see cref="T:BaseItem"/> присутствует в коллекции; в противном случае — значение false.</returns>
        ///
        ///<param name="value">Объект, найденный в коллекции. Для ссылочных типов значение не может быть равно null.</param>
        public bool Contains(object value)
        {
            // The cast throws for values that are not TItem; only active items are searched.
            return _list.Contains((TItem)value);
        }

        ///<summary>Определяет индекс объекта  <see cref="T:BaseItem"/> в коллекции, если он существует.</summary>
        ///
        ///<returns>Индекс <paramref name="value"/>, если он существует в коллекции; в противном случае — значение -1.</returns>
        ///
        ///<param name="value">Объект, определенный в этой коллекции.</param>
        int IList.IndexOf(object value)
        {
            int index = _list.IndexOf((TItem)value);
            return index;
        }

        void IList.Insert(int index, object value)
        {
            throw new NotSupportedException();
        }

        void IList.Remove(object value)
        {
            Remove((TItem)value);
        }

        void IList.RemoveAt(int index)
        {
            throw new NotSupportedException();
        }

        bool ICollection.IsSynchronized
        {
            get { return ((ICollection)_list).IsSynchronized; }
        }

        /// <summary>
        /// Возвращает объект, который может быть использован для синхронизации доступа к коллекции SList.
        /// </summary>
        /// <returns>Ссылка на интерфейс <see cref="T:System.Object"/>, используемый для синхронизации доступа к коллекции.</returns>
        object ICollection.SyncRoot
        {
            get { return ((ICollection)_list).SyncRoot; }
        }

        void ICollection.CopyTo(Array array, int index)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
