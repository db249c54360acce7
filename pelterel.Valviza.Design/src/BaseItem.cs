using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Xml;

namespace pelterel.Valviza.Design
{
    /// <summary>
    /// Базовый элемент
    /// </summary>
    public abstract class BaseItem : IXmlItem, INotifyPropertyChanged
    {
        private ItemInfo _info;
        /// <summary>
        /// Per-type metadata, looked up lazily on first use. It decides which names count as
        /// changes and which XML names are ignored as obsolete.
        /// </summary>
        internal ItemInfo Info { get { if (this._info == null) this._info = ItemInfo.GetInfo(this.GetType()); return this._info; } }
        private bool _hasChanges = false;

        #region Properties
        /// <summary>
        /// Контейнер
        /// </summary>
        [Browsable(false)]
        public object Owner { get; set; }
        #endregion

        private string _name = string.Empty;
        /// <summary>
        /// Raw attribute strings. Typed getters parse these on every read, and typed setters format
        /// into them, so the stored text is what is written to XML.
        /// </summary>
        private Dictionary<string, string> _values = new Dictionary<string, string>();

        private Dictionary<string, IXmlItem> _items = new Dictionary<string, IXmlItem>();


        /// <summary>
        /// Конструктор
        /// </summary>
        public BaseItem() { }


        /// <summary>
        /// Выполняется после загрузки данных из XML-файла
        /// </summary>
        protected virtual void OnAfterLoad() { }

        /// <summary>
        /// Выполняется перед сохранением данных в XML-файле
        /// </summary>
        protected virtual void OnBeforeSave() { }

        /// <summary>
        /// Выполняется после сохранения данных в XML-файле
        /// </summary>
        protected virtual void OnAfterSave() { }


        #region Property MessagePropertyChanged

        private PropertyChangedEventHandler _propertyChanged = null;

        /// <summary>
        /// Вызывает событие, извещающее об изменении свойств
        /// </summary>
        private void RaisePropertyChanged(object sender, string property)
        {
            if (_propertyChanged != null)
                _propertyChanged(sender, new PropertyChangedEventArgs(property));
        }
        #endregion


        #region Values
        /// <summary>
        /// Возвращает строковое значение атрибута. Если значение из XML-файла не было прочитано, то возвращается значение по умолчанию.
        /// </summary>
        /// <param name="name">Наименование атрибута</param>
        /// <param name="defvalue">Значение по умолчанию</param>
        /// <returns>Значение</returns>
        private string GetValue(string name, string defvalue = null)
        {
            string result;
            if (_values.ContainsKey(name))
                result = _values[name];
            else
                result = defvalue;
            return result;
        }

        /// <summary>
        /// Устанавливает строковое значение атрибута. Если значение атрибута из XML-файла не было прочитано, то добавить новый атрибут
        /// </summary>
        /// <param name="name">Наименование атрибута</param>
        /// <param name="value">Значение</param>
        private void SetValue(string name, string value)
        {
            if (_values.ContainsKey(name))
            {
                // Setting the same text again, such as "5" over "5", changes nothing and raises no
                // event.
                if (Info.IsAffectChangesField(name) && (value == null && _values[name] != null || (value != null && !value.Equals(_values[name]))))
                {
                    _values[name] = value;
                    _hasChanges = true;
                    RaisePropertyChanged(this, name);
                }
                else
                    _values[name] = value;
            }
            else
            {
                // A first write to a tracked field always counts as a change, even when the value
                // is null or equals a default.
                if (Info.IsAffectChangesField(name))
                {
                    _hasChanges = true;
                    _values[name] = value;
                    RaisePropertyChanged(this, name);
                }
                else
                    _values.Add(name, value);
            }
        }

        /// <summary>
        /// Устанавливает строковое значение атрибута. Если значение атрибута из XML-файла не было прочитано, то добавить новый атрибут
        /// </summary>
        /// <param name="name">Наименование атрибута</param>
        /// <param name="value">Значение</param>
        private void PutValue(string name, string value)
        {
            if (_values.ContainsKey(name))
                _values[name] = value;
            else
                _values.Add(name, value);
        }
        #endregion


        #region Типизированные операторы для значений
        /// <summary>
        /// Возвращает строковое значение. В случае ошибок возвращается пустая строка
        /// </summary>
        /// <param name="name">Идентификатор параметра</param>
        protected string GetString(string name)
        {
            return GetValue(name);
        }

        /// <summary>
        /// Воозвращает строковое значение. В случае ошибок или при его равенстве нулю возвращается пустая строка
        /// </summary>
        /// <param name="name">Идентификатор параметра</param>
        protected string GetStringNotNull(string name)
        {
            // A missing or null value becomes an empty string. Surrounding whitespace is always
            // removed.
            return (GetValue(name) ?? string.Empty).Trim();
        }

        /// <summary>
        /// Устанавливает значение параметра
        /// </summary>
        /// <param name="name">Идентификатор параметра</param>
        /// <param name="value">Значение</param>
        protected void SetString(string name, string value)
        {
            SetValue(name, value);
        }

        /// <summary>
        /// Устанавливает значение параметра
        /// </summary>
        /// <param name="name">Идентификатор параметра</param>
        /// <param name="value">Значение</param>
        protected void SetStringNotNull(string name, string value)
        {
            SetValue(name, (value ?? string.Empty).Trim());
        }

        /// <summary>
        /// Возвращает описание ГУИД-объекта
        /// </summary>
        /// <param name="name">Идентификатор свойства</param>
        protected Guid GetGuid(string name)
        {
            // Unlike the other getters, this one throws. A missing value gives null to the Guid
            // constructor, and text not in a Guid format is rejected.
            return new Guid(GetValue(name));
        }

        /// <summary>
        /// Устанавливает значение параметра
        /// </summary>
        /// <param name="name">Идентификатор параметра</param>
        /// <param name="value">Параметр</param>
        protected void SetGuid(string name, Guid value)
        {
            // Stored in the default "D" format, for example 00000000-0000-0000-0000-000000000000
            // with hyphens.
            SetValue(name, value.ToString());
        }

        /// <summary>
        /// Возвращает описание ГУИД-объекта, поставить null, если значение не указано
        /// </summary>        
        /// <param name="name">Идентификатор атрибута</param>
        protected Guid? GetGuidNullable(string name)
        {
            Guid? result;

            var val = GetValue(name);
            // An empty attribute means no value. Non-empty text that is not a Guid still throws.
            if (val == null || val == string.Empty)
                result = null;
            else
                result = new Guid(val);
            return result;
        }

        /// <summary>
        /// Устанавливает значение параметра
        /// если в качестве значения получен null то записываем null
        /// </summary>
        /// <param name="name">Идентификатор параметра</param>
        /// <param name="value">Параметр</param>
        protected void SetGuidNullable(string name, Guid? value)
        {
            SetValue(name, value == null ? null : value.Value.ToString());
        }

        /// <summary>
        /// Возвращает описание даты и времени. В случае ошибок возвращается DateTime.MinValue
        /// </summary>
        /// <param name="name">Идентификатор атрибута</param>
        /// <returns></returns>
        protected DateTime GetDateTime(string name)
        {
            DateTime result;
            // Parse failure or a missing value is ignored and yields DateTime.MinValue. The text is
            // the invariant round-trip form, so milliseconds and the kind survive and a file reads
            // back the same under any culture.
            DateTime.TryParse(GetValue(name), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out result);
            return result;
        }

        /// <summary>
        /// Устанавливает значение параметра
        /// </summary>
        /// <param name="name">Идентификатор параметра</param>
        /// <param name="value">Параметр</param>
        protected void SetDateTime(string name, DateTime value)
        {
            SetValue(name, value.ToString("o", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Возвращает описание даты и времени
        /// </summary>
        /// <param name="name">Идентификатор атрибута</param>
        /// <returns>null в случае, если записано "пусто"</returns>
        protected DateTime? GetDateTimeNullable(string name)
        {
            DateTime? result;

            var val = GetValue(name);
            if (val == null || val == string.Empty)
                result = null;
            else
            {
                DateTime dt;
                // Unparsable non-empty text yields DateTime.MinValue rather than null.
                DateTime.TryParse(val, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out dt);
                result = dt;
            }

            return result;
        }

        /// <summary>
        /// Устанавливает значение параметра
        /// если в качестве значения получен null то записываем null
        /// </summary>
        /// <param name="name">Идентификатор параметра</param>
        /// <param name="value">Параметр</param>
        protected void SetDateTimeNullable(string name, DateTime? value)
        {
            SetValue(name, value == null ? null : value.Value.ToString("o", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Возвращает описание дробного числа. Если значение из XML-файла не было прочитано, или не является числом то возвращается 0.
        /// </summary>
        /// <param name="name">Идентификатор параметра</param>
        protected decimal GetDecimal(string name)
        {
            // Missing or unparsable text yields 0. The text is written with the invariant "."
            // separator; text an older file wrote in the current culture is read in that culture.
            decimal result;
            if (!decimal.TryParse(GetValue(name), NumberStyles.Float, CultureInfo.InvariantCulture, out result))
                decimal.TryParse(GetValue(name), out result);
            return result;
        }

        /// <summary>
        /// Возвращает описание дробного числа. Если значение из XML-файла не было прочитано, то возвращается значение по умолчанию.
        /// </summary>
        /// <param name="name">Идентификатор параметра</param>
        /// <param name="defvalue">Значение по умолчанию</param>
        protected decimal GetDecimal(string name, decimal defvalue)
        {
            decimal result;
            // The default applies only when the key is absent. A stored value that does not parse
            // still yields 0, not defvalue.
            if (!decimal.TryParse(GetValue(name, defvalue.ToString(CultureInfo.InvariantCulture)), NumberStyles.Float, CultureInfo.InvariantCulture, out result))
                decimal.TryParse(GetValue(name), out result);
            return result;
        }

        /// <summary>
        /// Устанавливает значение параметра
        /// </summary>
        /// <param name="name">Идентификатор параметра</param>
        /// <param name="value">Параметр</param>
        protected void SetDecimal(string name, decimal value)
        {
            SetValue(name, value.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Возвращает описание целого числа. Если значение из XML-файла не было прочитано, или не является числом то возвращается 0.
        /// </summary>
        /// <param name="name">Идентификатор параметра</param>
        protected long GetLong(string name)
        {
            long result;
            long.TryParse(GetValue(name), out result);
            return result;
        }

        /// <summary>
        /// Устанавливает значение параметра
        /// </summary>
        /// <param name="name">Идентификатор параметра</param>
        /// <param name="value">Значение</param>
        protected void SetLong(string name, long value)
        {
            SetValue(name, value.ToString());
        }

        /// <summary>
        /// Возвращает описание целого числа. Если значение из XML-файла не было прочитано, или не является числом то возвращается 0.
        /// </summary>
        /// <param name="name">Идентификатор параметра</param>
        protected byte GetByte(string name)
        {
            // Values outside 0..255, such as "300", fail to parse and yield 0.
            byte result;
            byte.TryParse(GetValue(name), out result);
            return result;
        }

        /// <summary>
        /// Устанавливает значение параметра
        /// </summary>
        /// <param name="name">Идентификатор параметра</param>
        /// <param name="value">Значение</param>
        protected void SetByte(string name, byte value)
        {
            SetValue(name, value.ToString());
        }

        /// <summary>
        /// Возвращает состояние 
        /// </summary>
        /// <param name="name">Идентификатор параметра</param>
        /// <param name="defvalue">Значение по умолчанию</param>
        protected bool GetBool(string name, bool defvalue)
        {
            bool result;
            // bool.Parse accepts "True"/"False" in any case. A stored value that does not parse
            // yields false, even when defvalue is true.
            bool.TryParse(GetValue(name, defvalue.ToString()), out result);
            return result;
        }

        /// <summary>
        /// Устанавливает значение параметра
        /// </summary>
        /// <param name="name">Идентификатор параметра</param>
        /// <param name="value">Значение</param>
        protected void SetBool(string name, bool value)
        {
            SetValue(name, value.ToString());
        }

        /// <summary>
        /// Возвращает описание логического флага
        /// </summary>
        /// <param name="name">Идентификатор параметра</param>
        /// <param name="defvalue">Значение по умолчанию</param>
        protected bool? GetBoolNullable(string name, bool? defvalue = null)
        {
            bool? result;
            // An empty stored string gives null. Unparsable non-empty text gives false, not null.
            var val = GetValue(name, defvalue == null ? null : defvalue.Value.ToString());
            if (val == null || val == string.Empty)
                result = null;
            else
            {
                bool bres;
                bool.TryParse(val, out bres);
                result = bres;
            }
            return result;
        }

        /// <summary>
        /// Устанавливает значение параметра
        /// если в качестве значения получен null то записываем null
        /// </summary>
        /// <param name="name">Идентификатор параметра</param>
        /// <param name="value">Параметр</param>
        protected void SetBoolNullable(string name, bool? value)
        {
            SetValue(name, value == null ? null : value.Value.ToString());
        }

        /// <summary>
        /// Возвращает описание целого числа. Если значение из XML-файла не было прочитано, или не является числом то возвращается 0.
        /// </summary>
        /// <param name="name">Идентификатор параметра</param>
        protected int GetInt(string name)
        {
            int result;
            int.TryParse(GetValue(name), out result);
            return result;
        }

        /// <summary>
        /// Устанавливает значение параметра
        /// </summary>
        /// <param name="name">Идентификатор параметра</param>
        /// <param name="value">Значение</param>
        protected void SetInt(string name, int value)
        {
            SetValue(name, value.ToString());
        }

        /// <summary>
        /// Возвращает описание дробного числа. Если значение из XML-файла не было прочитано, или не является числом то возвращается 0.
        /// </summary>
        /// <param name="name">Идентификатор параметра</param>
        protected double GetDouble(string name)
        {
            double result;
            if (!double.TryParse(GetValue(name), NumberStyles.Float, CultureInfo.InvariantCulture, out result))
                double.TryParse(GetValue(name), out result);
            return result;
        }

        /// <summary>
        /// Устанавливает значение параметра
        /// </summary>
        /// <param name="name">Идентификатор параметра</param>
        /// <param name="value">Значение</param>
        protected void SetDouble(string name, double value)
        {
            SetValue(name, value.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Возвращает описание изображения. Если значение не указано, возвращается null
        /// </summary>
        /// <param name="name">Идентификатор параметра</param>
        protected Image GetImage(string name)
        {
            Image result;
            var str = GetValue(name);
            // Empty or missing text gives null. Text that is not valid Base64 throws a
            // FormatException.
            if (!string.IsNullOrEmpty(str))
                result = XByte.ToImage(Convert.FromBase64String(str));
            else result = null;
            return result;
        }

        /// <summary>
        /// Устанавливает значение параметра
        /// </summary>
        /// <param name="name">Идентификатор параметра</param>
        /// <param name="value">Значение</param>
        protected void SetImage(string name, Image value)
        {
            SetValue(name, Convert.ToBase64String(XImage.ToBinary(value)));
        }
        

        /// <summary>
        /// Возвращает описание энумератора. Если значение не указано, возвращается default(TEnum)
        /// </summary>
        /// <typeparam name="TEnum">Тип энумератора</typeparam>
        /// <param name="name">Идентификатор параметра</param>
        protected TEnum GetEnum<TEnum>(string name)
        {
            TEnum result;
            result = default(TEnum);

            // Surrounding whitespace is trimmed, and empty text gives default(TEnum), usually the
            // member with value 0. Enum.Parse is case-sensitive here and throws on unknown names.
            // It also accepts numeric text, such as "2", and comma-separated flag names.
            var val = (GetValue(name) ?? string.Empty).Trim();
            if (val != string.Empty)
                result = (TEnum)Enum.Parse(typeof(TEnum), val);

            return result;
        }

        /// <summary>
        /// Устанавливает значение параметра
        /// </summary>
        /// <typeparam name="TEnum">Тип энумератора</typeparam>
        /// <param name="name">Идентификатор параметра</param>
        /// <param name="value">Значение</param>
        protected void SetEnum<TEnum>(string name, TEnum value)
        {
            // Written as the member name, or as a number when the value has no name. For flags it
            // is a comma list that GetEnum can read back.
            SetValue(name, value.ToString());
        }
        #endregion
        #region Items
        /// <summary>
        /// Возвращает вложенный элемент. Если элемент не задан, возвращается значение по умолчанию
        /// </summary>
        /// <typeparam name="TItem">Тип элемента</typeparam>
        /// <param name="name">Идентификатор параметра</param>
        protected TItem GetItem<TItem>(string name)
            where TItem : IXmlItem, new()
        {
            TItem result;
            if (_items.ContainsKey(name))
                 result = (TItem)_items[name];
            else result = default(TItem);

            // Nested lists are created on demand and registered through SetItem, so callers never
            // get null for a list. That is why every IBaseList needs a parameterless constructor.
            if (result == null && typeof(TItem).GetInterface("IBaseList") != null)
            {
                result = new TItem(); // это условие для IBaseList-ов в коллекциях они не заинициализированы.
                SetItem(name, result); // каждая IBaseList должна иметь пустой конструктор
            }

            return result;
        }

         /// <summary>
        /// Устанавливает значение параметра
        /// </summary>
        /// <param name="name">Идентификатор параметра</param>
        /// <param name="value">Значение</param>
        protected void SetItem(string name, IXmlItem value)
        {
            if (this._items.ContainsKey(name))
            {
                if (_items[name] != null)
                {
                    // A model is the root and relays its own handler. Any other item relays its
                    // owner's handler, so events travel up to the model.
                    if (this is BaseModel) _items[name].PropertyChangedHandler -= this._propertyChanged;
                    else if (Owner != null) _items[name].PropertyChangedHandler -= ((IXmlItem)Owner).PropertyChangedHandler;
                    _items[name].PropertyChangedHandler -= item_PropertyChanged;
                    _items[name].SetOwner(this);
                }

                // Equality is the nested item's Equals, reference equality unless overridden.
                // Assigning the same instance again is not a change.
                if (Info.IsAffectChangesField(name) && (value == null && _items[name] != null || (value != null && !value.Equals(_items[name]))))
                {
                    _hasChanges = true;
                    RaisePropertyChanged(this, name);
                }
                
                _items[name] = value;
            }
            else
            {
                // A first assignment counts as a change only for a tracked, non-empty list. A new
                // empty list created by GetItem leaves the item unchanged.
                if (Info.IsAffectChangesField(name) && value is IBaseList && ((IBaseList)value).Count > 0)
                {
                    _hasChanges = true;
                    RaisePropertyChanged(this, name);
                }

                _items.Add(name, value);
            }

            if (value != null)
            {
                // The nested item takes the key as its name. The key is written as x:Name and used
                // to match the item back on the next load.
                value.Name = name;

                // Removing before adding keeps the handler attached only once when the same item
                // is assigned again.
                if (this is BaseModel) { value.PropertyChangedHandler -= this._propertyChanged; value.PropertyChangedHandler += this._propertyChanged; }
                else if (Owner != null) { value.PropertyChangedHandler -= ((IXmlItem)Owner).PropertyChangedHandler; value.PropertyChangedHandler += ((IXmlItem)Owner).PropertyChangedHandler; }
                value.SetOwner(this);
            }
        }
        #endregion


        #region События

        void item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            RaisePropertyChanged(sender, e.PropertyName);
        }


        #region Implementation for IXmlItem
        /// <summary>
        /// True when this item or any nested item has changes, checked recursively. Setting it
        /// affects only this item's own flag.
        /// </summary>
        bool IXmlItem.HasChanges
        {
            get
            {
                bool result = this._hasChanges;
                if (!result)
                    foreach (IXmlItem item in this._items.Values)
                    {
                        if (item != null && item.HasChanges)
                        {
                            result = true;
                            break;
                        }
                    }

                return result;
            }

            set { this._hasChanges = value; }
        }

        string IXmlItem.Name
        {
            get { return this._name; }
            set { this._name = value; }
        }

        PropertyChangedEventHandler IXmlItem.PropertyChangedHandler
        {
            get { return this._propertyChanged; }
            set { this._propertyChanged = value; }
        }

        /// <summary>
        /// Loads attributes and nested elements. A malformed attribute or child is skipped
        /// silently, so a partly broken file still loads.
        /// </summary>
        void IXmlItem.ReadXml(BaseModel model, XmlNode node)
        {
            foreach (XmlAttribute att in node.Attributes)
            {
                try
                {
                    // Matches the name attribute regardless of case. Obsolete attribute names are
                    // dropped, so they are not written back on save.
                    if (string.Compare(att.Name, "x:name", true) == 0) this._name = att.Value;
                    else if (!Info.IsObsoleteField(att.Name)) this.PutValue(att.Name, att.Value);
                }
                catch { }
            }

            IXmlItem item;
            foreach (XmlNode xn in node.ChildNodes)
            {
                try
                {
                    // Elements the model cannot map to a type give null and are skipped.
                    item = model.CreateInstance(xn.Name);
                    if (item != null)
                    {
                        item.ReadXml(model, xn);
                        // The child is read first, because its x:Name decides both whether it is
                        // obsolete and the key it is stored under.
                        if (!Info.IsObsoleteField(item.Name))
                        {
                            item.SetOwner(this);
                            item.PropertyChangedHandler += item_PropertyChanged;
                            this.SetItem(item.Name, item);
                        }
                        
                    }
                }
                catch { }
            }

            // Reset after the children are attached, since SetItem may have set the flag while
            // they were added. Load hooks run on clean state.
            this._hasChanges = false;
            OnAfterLoad();
        }

        /// <summary>
        /// Writes one element named after the runtime type, with attributes from the stored strings
        /// followed by nested items. Afterwards this item's own flag is reset.
        /// </summary>
        void IXmlItem.WriteXml(XmlWriter output)
        {
            OnBeforeSave();

            output.WriteStartElement(this.GetType().Name);

            // A model always writes its name, even when empty. Other items write it only when it
            // is not blank.
            if ((this._name ?? "").Trim() != string.Empty || this is BaseModel)
                output.WriteAttributeString("x", "Name", "pelterel.XIDB", ((IXmlItem)this).Name);

            foreach (var val in this._values)
            {
                
                // Values are written exactly as stored. Whitespace at either end is not allowed in
                // parameters.
                output.WriteAttributeString(val.Key, val.Value); //наличие пробелов в начале и конце параметров недопустимо
            }

            foreach (var item in this._items.Values)
                if (item != null)
                {
                    item.WriteXml(output);
                }

            output.WriteEndElement();

            // Only this item's flag is reset here. Each nested item resets its own flag in its own
            // WriteXml.
            this._hasChanges = false;
            OnAfterSave();
        }

        void IXmlItem.SetOwner(object owner)
        {
            this.Owner = owner;
        }
        #endregion

        event PropertyChangedEventHandler INotifyPropertyChanged.PropertyChanged
        {
            add { this._propertyChanged += value; }
            remove { this._propertyChanged -= value; }
        }
        #endregion
    }
}
