/*
 * Serves one entity type for a model: it creates items that point back to this source, selects
 * lists and single items through the model's provider, and links related items in memory. Every
 * Select overload ends in the four-argument Select, which raises the model's load started and
 * finished events around the provider call. The provider calls back through the internal interface
 * to create items and read rows from a DbDataReader into them, and to join linked lists. Item
 * metadata such as key and link fields comes from ItemInfo for TItem, read once at construction.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;

namespace pelterel.Valviza
{
    public class ItemSource<TItem> : IInternalItemSource, IItemSource where TItem : BaseItem, new()
    {
        private BaseModel _model;
        private ItemInfo _itemInfo;
        private Type _type;

        private BaseProvider Provider { get { return _model.Provider; } }

        public ItemSource(BaseModel model)
        {
            CoreException.CheckEmpty("model", model);

            _model = model;
            _type = typeof(TItem);
            // Field, key and link metadata for TItem, used by New, JoinList and the internal Info
            // property.
            _itemInfo = ItemInfo.GetInfo(_type);
        }

        /// <summary>
        /// Only keys listed in KeyAutoFields get a new Guid; other keys stay at their defaults
        /// until set by the caller.
        /// </summary>
        public TItem New()
        {
            TItem item = Create();
            // Устанавливаю начальные guid ключи для новой записи
            foreach (FieldAttribute keyInfo in _itemInfo.KeyAutoFields)
            {
                keyInfo.SetValue(item, Guid.NewGuid());
            }
            return item;
        }

        private TItem Create()
        {
            TItem item = new TItem();
            ((IInternalBaseItem)item).Owner = this;
            return item;
        }

        /// <summary>
        /// The short overloads fill in an empty source, null values and a null condition, and pass
        /// false for withManualFields.
        /// </summary>
        public List<TItem> Select()
        {
            return Select(string.Empty, null, null);
        }

        public List<TItem> Select(string source)
        {
            return Select(source, null, null);
        }

        public List<TItem> Select(string source, List<NValue> values)
        {
            return Select(source, values, null);
        }

        public List<TItem> Select(List<NValue> values)
        {
            return Select(string.Empty, values, null);
        }

        public List<TItem> Select(Condition condition)
        {
            return Select(string.Empty, null, condition);
        }

        public List<TItem> Select(string source, Condition condition)
        {
            return Select(source, null, condition);
        }

        public List<TItem> Select(List<NValue> values, Condition condition)
        {
            return Select(string.Empty, values, condition);
        }

        public List<TItem> Select(uint top, string where, string order, List<NValue> parameters)
        {
            // Builds a Condition from top, where, order and parameters, with an empty source and
            // no values.
            return Select(string.Empty, null, new Condition(top, where, order, parameters));
        }

        public List<TItem> Select(string source, List<NValue> values, Condition condition)
        {
            return Select(source, values, condition, false);
        }

        public List<TItem> Select(string source, List<NValue> values, Condition condition, bool withManualFields)
        {
            try
            {
                // The finished event is raised in the finally block, so each started event gets a
                // matching finished event even when the provider throws.
                _model.RaiseLoadStarted(typeof(TItem));

                // Each select gets its own session, built from source and values; ReadList stamps
                // it on every item it reads.
                SelectSessions session = SelectSessions.CreateSession(source, values);

                List<TItem> list = _model.Provider.LoadList<TItem>(this, source, values, condition, withManualFields, session);

                return list;
            }
            finally
            {
                _model.RaiseLoadFinished(typeof(TItem));
            }
        }

        public TItem SelectOne()
        {
            return SelectOne(string.Empty, null, null);
        }

        public TItem SelectOne(string source)
        {
            return SelectOne(source, null, null);
        }

        public TItem SelectOne(string source, List<NValue> values)
        {
            return SelectOne(source, values, null);
        }

        public TItem SelectOne(List<NValue> values)
        {
            return SelectOne(string.Empty, values, null);
        }

        public TItem SelectOne(Condition condition)
        {
            return SelectOne(string.Empty, null, condition);
        }

        public TItem SelectOne(string source, Condition condition)
        {
            return SelectOne(source, null, condition);
        }

        public TItem SelectOne(List<NValue> values, Condition condition)
        {
            return SelectOne(string.Empty, values, condition);
        }

        public TItem SelectOne(string source, List<NValue> values, Condition condition)
        {
            return SelectOne(source, values, condition, false);
        }

        /// <summary>
        /// Loads the full result and keeps the first item. No row limit is added here, so only the
        /// condition limits how much is read. Returns null when nothing matches.
        /// </summary>
        public TItem SelectOne(string source, List<NValue> values, Condition condition, bool withManualFields)
        {
            TItem item;
            List<TItem> list = Select(source, values, condition, withManualFields);
            if (list.Count > 0)
            {
                item = list[0];
            }
            else
            {
                item = null;
            }
            return item;
        }

        /// <summary>
        /// The link name is trimmed and matched without regard to case. An unknown name throws
        /// CoreException. The public path always suspends link key updates while the value is set.
        /// </summary>
        public void JoinList(IList primary, IList foreign, string field)
        {
            CoreException.CheckEmpty("field", field);

            field = field.Trim();

            LinkAttribute link = _itemInfo.LinkFields.Find(delegate (LinkAttribute it) { return string.Compare(it.Name, field, true) == 0; });
            if (link == null)
            {
                throw new CoreException(XString.Values("В сущности данных '{0}' не найдено ссылочное поле '{1}'.", _type.FullName, field));
            }

            JoinList(primary, foreign, link, true);
        }

        /// <summary>
        /// For each primary item, scans the foreign list for items whose link key values all match.
        /// A null primary key value never matches, even a null foreign value. Links other than r12M
        /// stop at the first match and receive that item or null; r12M links collect every match
        /// into a list. Example: a primary key of 5 and foreign keys 5, 7, 5 give two items for
        /// r12M and the first 5 item otherwise. The cost grows with primary count times foreign
        /// count times key count.
        /// </summary>
        private void JoinList(IList primary, IList foreign, LinkAttribute link, bool suspendKeysUpdate)
        {
            if (primary.Count > 0)
            {
                foreach (BaseItem item in primary)
                {
                    List<BaseItem> list = new List<BaseItem>();
                    foreach (BaseItem foreignItem in foreign)
                    {
                        bool isEqual = true;
                        foreach (LinkKeyAttribute keyInfo in link.Keys)
                        {
                            object primaryValue = keyInfo.PrimaryInfo.GetValue(item);
                            object foreignValue = keyInfo.ForeignInfo.GetValue(foreignItem);
                            if (primaryValue == null || !primaryValue.Equals(foreignValue))
                            {
                                isEqual = false;
                                break;
                            }
                        }
                        if (isEqual)
                        {
                            list.Add(foreignItem);
                            if (link.Type != LinkTypes.r12M)
                            {
                                break;
                            }
                        }
                    }
                    // Suspending around SetValue wraps the assignment of the link value in the
                    // item's suspend and resume calls.
                    if (suspendKeysUpdate)
                    {
                        item.SuspendLinkKeysUpdate();
                    }
                    //Заполняем свойство записи
                    if (link.Type != LinkTypes.r12M)
                    {
                        if (list.Count > 0)
                        {
                            link.SetValue(item, list[0]);
                        }
                        else
                        {
                            link.SetValue(item, null);
                        }
                    }
                    else
                    {
                        link.SetValue(item, ConvertToItemList(item, link, list));
                    }
                    if (suspendKeysUpdate)
                    {
                        item.ResumeLinkKeysUpdate();
                    }
                }
            }
        }

        /// <summary>
        /// Builds SList&lt;T&gt; by reflection, with T taken from the runtime type of the first
        /// item. An empty or null list yields null, not an empty list.
        /// </summary>
        private IInternalSList ConvertToItemList(BaseItem owner, LinkAttribute link, List<BaseItem> list)
        {
            IInternalSList res;
            if (list != null && list.Count > 0)
            {
                string listTypeName = "pelterel.Valviza.SList`1";
                // Type.GetType with a name that has no assembly searches only the calling assembly
                // and the core library, so SList must be defined in this assembly.
                Type listType = Type.GetType(listTypeName);
                Type itemListType = listType.MakeGenericType(new Type[] { list[0].GetType() });
                // Passing true to Activator.CreateInstance allows a non-public parameterless
                // constructor.
                res = (IInternalSList)Activator.CreateInstance(itemListType, true);
                res.Owner = owner;
                res.Link = link;

                foreach (BaseItem item in list)
                {
                    res.Add(item);
                }
            }
            else
            {
                res = null;
            }
            return res;
        }

        private void ReadList(IList list, DbDataReader reader, ItemInfo info, IInternalItemSource source, SelectSessions session)
        {
            object[] manualFields;
            // The record map and the manual field values depend only on the reader's columns, so
            // they are built once per result set, not once per row.
            byte[] recordMap = info.GetRecordMap(reader, out manualFields);
            // A single buffer is reused for every row: reader columns fill the first FieldCount
            // slots on each Read, and the manual field values are copied once into the tail slots.
            object[] itemValues = new object[reader.FieldCount + manualFields.Length];
            manualFields.CopyTo(itemValues, reader.FieldCount);
            while (reader.Read())
            {
                reader.GetValues(itemValues);
                BaseItem item = source.Create();
                ((IInternalBaseItem)item).ReadItem(recordMap, itemValues);
                item.SelectSession = session;
                list.Add(item);
            }
        }

        /// <summary>
        /// Moves to the next result set of a multi-result reader. The bool from NextResult is not
        /// checked; HasRows decides whether anything is read.
        /// </summary>
        private void ReadNextList(IList list, DbDataReader reader, ItemInfo info, IInternalItemSource source, SelectSessions session)
        {
            reader.NextResult();
            if (reader.HasRows)
            {
                ReadList(list, reader, info, source, session);
            }
        }

        public ItemPageReader<TItem> OpenPageReader(int length, string source, List<NValue> values, Condition condition)
        {
            return OpenPageReader(length, source, values, condition, false);
        }

        public ItemPageReader<TItem> OpenPageReader(int length, string source, List<NValue> values, Condition condition, bool withManualFields)
        {
            // The provider builds the reader, and it is opened with the page length before being
            // returned.
            ItemPageReader<TItem> reader = _model.Provider.NewPageReader<TItem>(this, length, source, values, condition, withManualFields);
            reader.Open(length);
            return reader;
        }

        public TItem SelectByKey(List<NValue> keys)
        {
            TItem result = SelectByKey(string.Empty, null, keys, false);
            return result;
        }
        public TItem SelectByKey(List<NValue> keys, bool withManualFields)
        {
            TItem result = SelectByKey(string.Empty, null, keys, withManualFields);
            return result;
        }
        public TItem SelectByKey(string source, List<NValue> keys, bool withManualFields)
        {
            TItem result = SelectByKey(source, null, keys, withManualFields);
            return result;
        }
        public TItem SelectByKey(string source, List<NValue> keys)
        {
            TItem result = SelectByKey(source, null, keys, false);
            return result;
        }

        /// <summary>
        /// Key values are turned into generated parameters named with "#" and a new Guid, so they
        /// cannot clash with names in parameters. Example: keys Id=5 and Code="x" give "Id =
        /// #&lt;guid1&gt; and Code = #&lt;guid2&gt;". A null or empty keys list throws
        /// CoreException.
        /// </summary>
        public TItem SelectByKey(string source, List<NValue> parameters, List<NValue> keys, bool withManualFields)
        {
            TItem result = default(TItem);
            if (keys == null || keys.Count == 0)
            {
                throw new CoreException("Необходимо передать ключ для загрузки сущности");
            }
            NValue[] keyValues = new NValue[keys.Count];
            string keyCondition = string.Empty;
            string delimiter = "";
            foreach (NValue item in keys)
            {
                keyValues[keys.IndexOf(item)] = new NValue("#" + Guid.NewGuid().ToString(), item.Value, item.Type, item.Size);
                keyCondition += XString.Values("{0}{1} = {2}", delimiter, item.Name, keyValues[keys.IndexOf(item)].Name);
                delimiter = " and ";
            }
            result = SelectOne(source, parameters, new Condition(keyCondition, keyValues), withManualFields);
            return result;
        }

        #region IItemSource Members

        IList IItemSource.Select(string source, List<NValue> values, Condition condition, bool withManualFields)
        {
            IList res = Select(source, values, condition, withManualFields);
            return res;
        }

        BaseItem IItemSource.SelectOne(string source, List<NValue> values, Condition condition, bool withManualFields)
        {
            BaseItem res = SelectOne(source, values, condition, withManualFields);
            return res;
        }

        BaseItem IItemSource.New()
        {
            return New();
        }

        #endregion

        #region IInternalItemSource Members

        BaseModel IInternalItemSource.Model { get { return _model; } }
        ItemInfo IInternalItemSource.Info { get { return _itemInfo; } }
        Type IInternalItemSource.Type { get { return _type; } }
        BaseProvider IInternalItemSource.Provider { get { return Provider; } }

        /// <summary>
        /// Always selects without manual fields, because it goes through the three-argument Select.
        /// </summary>
        IInternalSList IInternalItemSource.SSelect(string source, List<NValue> values, Condition condition)
        {
            IInternalSList res = new SList<TItem>(Select(source, values, condition));
            return res;
        }

        void IInternalItemSource.ReadList(IList list, DbDataReader reader, ItemInfo info, IInternalItemSource source, SelectSessions session)
        {
            ReadList(list, reader, info, source, session);
        }

        void IInternalItemSource.ReadNextList(IList list, DbDataReader reader, ItemInfo info, IInternalItemSource source, SelectSessions session)
        {
            ReadNextList(list, reader, info, source, session);
        }

        void IInternalItemSource.JoinList(IList primary, IList foreign, LinkAttribute link, bool suspendKeysUpdate)
        {
            JoinList(primary, foreign, link, suspendKeysUpdate);
        }

        BaseItem IInternalItemSource.Create()
        {
            BaseItem item = Create();
            return item;
        }

        #endregion
    }
}
