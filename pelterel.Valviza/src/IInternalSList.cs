/*
 * Internal IList that also links, clones and notifies of changes, while tracking its owning item,
 * link attribute and deleted items.
 */
using System;
using System.Collections;
using System.ComponentModel;

namespace pelterel.Valviza {

    internal interface IInternalSList : ILinkable, ICloneable, INotifyPropertyChanged, IList {
        void ClearDeleted();
        void Add(BaseItem item);
        BaseItem Owner { get; set; }
        LinkAttribute Link { get; set; }
        IList Deleted { get; }
    }
}
