/*
 * Captures the key values of a link from one data item, reading either its primary-side or its
 * foreign-side fields, as an ordered list of field and value pairs. Two captures are equal when
 * they hold the same number of values and the values match position by position, which lets two
 * items be matched by their link keys. Copy and Restore take a snapshot of the values and put it
 * back so they can be rolled back.
 */
using System.Collections.Generic;

namespace pelterel.Valviza
{
    internal class LinkKeyValue
    {
        /// <summary>
        /// Pairs the field a value came from with the value read from it; only the value takes part
        /// in equality.
        /// </summary>
        struct Value
        {
            public Value(FieldAttribute key, object value) {
                _key = key;
                _lastValue = value;
            }

            public FieldAttribute Key {
                get { return _key; }
            }
            private FieldAttribute _key;


            public object LastValue {
                get { return _lastValue; }
                set { _lastValue = value; }
            }
            private object _lastValue;


            public Value Copy() {
                Value result = new Value(_key, _lastValue);
                return result;
            }
            
            public void Restore(Value copy) {
                _key = copy._key;
                _lastValue = copy._lastValue;
            }
        }


        List<Value> _values;

        
        public bool IsNull {
            get {
                // Starts true, so a capture with no keys also counts as null; a single non-null
                // value makes it false.
                bool result = true;
                foreach(Value rec in _values) {
                    if (rec.LastValue != null) {
                        result = false;
                        break;
                    }
                }

                return result;
            }
        }


        private LinkKeyValue(int length) {
            _values = new List<Value>(length);
        }


        public override int GetHashCode() {
            return base.GetHashCode();
        }

        public override bool Equals(object obj) {
            bool result = false;
            if (obj != null && obj is LinkKeyValue) {
                LinkKeyValue another = (LinkKeyValue)obj;
                // A null list on the other side counts as zero values, so it matches only a
                // capture that also holds none.
                if (((another._values == null) ? 0 : another._values.Count) == _values.Count) {
                    result = true;
                    for (int i = 0; i < _values.Count; ++i) {
                        // Two nulls match. When the other value is set, its Equals decides against
                        // this value.
                        if (   another._values[i].LastValue == null && _values[i].LastValue != null
                            || another._values[i].LastValue != null && !another._values[i].LastValue.Equals(_values[i].LastValue) ) 
                        {
                            result = false;
                            break;
                        }
                    }
                }
            }

            return result;
        }


        public static LinkKeyValue NewForPrimary(BaseItem item, LinkAttribute link){
            LinkKeyValue result;
            if (item == null){
                result = null;
            }
            else {
                // Adds one value per key, in the order of link.Keys. A null item yields null
                // rather than an empty capture.
                result = new LinkKeyValue(link.Keys.Count);
                foreach (LinkKeyAttribute key in link.Keys){
                    result._values.Add( new Value( key.PrimaryInfo, key.PrimaryInfo.GetValue(item) ) );
                }
            }

            return result;
        }

        public static LinkKeyValue NewForForeign(BaseItem item, LinkAttribute link){
            LinkKeyValue result;
            if (item == null){
                result = null;
            }
            else {
                result = new LinkKeyValue(link.Keys.Count);
                foreach (LinkKeyAttribute key in link.Keys){
                    // Same as NewForPrimary, except that each key's foreign-side field is read.
                    result._values.Add( new Value( key.ForeignInfo, key.ForeignInfo.GetValue(item) ) );
                }
            }

            return result;
        }

        public LinkKeyValue Copy() {
            LinkKeyValue result = new LinkKeyValue(_values.Count);
            foreach(Value rec in _values) {
                result._values.Add(rec.Copy());
            }
            return result;
        }

        public void Restore(LinkKeyValue copy) {
            // Builds a fresh list of copied entries instead of taking the snapshot's list, so
            // later changes to this object leave the snapshot intact and it can be restored again.
            _values = new List<Value>(copy._values.Count);
            foreach(Value rec in copy._values) {
                _values.Add(rec.Copy());
            }
        }
    }
}
