/*
 * Internal side of an item source. It exposes the source's model, provider, item info and item
 * type. It also declares steps for selecting into an internal list, reading and joining lists from
 * a DbDataReader, and creating items, alongside the public Select, SelectOne and New.
 */
using System;
using System.Data.Common;
using System.Collections;
using System.Collections.Generic;

namespace pelterel.Valviza {
    internal interface IInternalItemSource : IItemSource {

        /// <summary>
        /// Модель источника
        /// </summary>
        BaseModel Model { get; }

        /// <summary>
        /// Провайдер источника
        /// </summary>
        BaseProvider Provider { get; }

        /// <summary>
        /// общая информация источника
        /// </summary>
        ItemInfo Info { get; }

        /// <summary>
        /// Тип стандартизованного объекта
        /// </summary>
        Type Type { get; }

        /// <summary>
        /// Unlike Select, returns the internal list type and takes no withManualFields flag.
        /// </summary>
        IInternalSList SSelect(string source, List<NValue> values, Condition condition);

        void ReadList(IList list, DbDataReader reader, ItemInfo info, IInternalItemSource source, SelectSessions session);

        void ReadNextList(IList list, DbDataReader reader, ItemInfo info, IInternalItemSource source, SelectSessions session);

        void JoinList(IList primary, IList foreign, LinkAttribute link, bool suspendKeysUpdate);

        BaseItem Create();
    }
}
