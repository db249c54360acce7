using System;
using System.ComponentModel;
using System.Collections.Generic;

namespace pelterel.Valviza {
    internal interface IInternalBaseItem : ILinkable, ICloneable, INotifyPropertyChanged, IBaseItem {

        /// <summary>
        /// Ссылка на место загрузки объекта
        /// </summary>
        IInternalItemSource Owner { get; set; }

        /// <summary>
        /// Индекс ссылок с этого объекта
        /// </summary>
        Dictionary<string, LinkItem> Links { get; }

        /// <summary>
        /// Fills the item's fields from one record; the map relates record columns to fields.
        /// </summary>
        void ReadItem(byte[] map, object[] record);

        /// <summary>
        /// Change tracking is paused while loading, so loaded values do not mark the item modified.
        /// </summary>
        void SuspendChangeControl();

        void ResumeChangeControl();
    }
}
