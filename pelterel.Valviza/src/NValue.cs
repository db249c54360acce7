/*
 * Describes one named, typed query parameter: its name, value, database type and size, plus a
 * binary type and an optional flag. The name is trimmed, the type defaults to AnsiString and the
 * size defaults to -1. Only code in the assembly can change the value. Clone and CloneList let
 * callers copy parameters so that shared lists are not changed in place.
 */
using System.Data;

namespace pelterel.Valviza
{
    public sealed class NValue
        : System.ICloneable
    {
        public NValue(string name, object value, DbType type, int size) {
            _name = (name ?? string.Empty).Trim();
            _value = value;
            _type = type;
            _size = size;
        }

        public NValue(string name, object value, DbType type)
            : this(name, value, type, -1) {
        }

        public NValue(string name, object value)
            : this(name, value, DbType.AnsiString, -1) {
        }

        public NValue(string name)
            : this(name, null, DbType.AnsiString, -1) {
        }

        public string Name {
            get { return _name; }
        }
        
        public object Value { 
            get{ return _value; } 
            internal set { _value = value; } 
        }
        
        public DbType Type {
            get{ return _type; } 
        }
        
        public int Size {
            get { return _size; }
        }


        public BinaryTypes BinaryType {
            get;
            set;
        }

        /// <summary>
        /// Only NewOptional and Clone set this flag.
        /// </summary>
        public bool IsOptional {
            get;
            private set;
        }


        private string _name = string.Empty;
        private object _value;
        private DbType _type;
        private int _size = -1;


        /// <summary>
        /// A null list stays null, so callers can tell an absent list from an empty one; otherwise
        /// each entry is cloned.
        /// </summary>
        internal static System.Collections.Generic.List<NValue> CloneList(System.Collections.Generic.List<NValue> list) {
            System.Collections.Generic.List<NValue> result;

            if (list == null) {
                result = null;
            }
            else {
                result = new System.Collections.Generic.List<NValue>(list.Count);
                foreach (NValue rec in list) {
                    result.Add((NValue)rec.Clone());
                }
            }

            return result;
        }

        public static NValue NewOptional(string name) {
            NValue result = new NValue(name, null);
            result.IsOptional = true;

            return result;
        }

        /// <summary>
        /// Copies every setting, but the value object itself is passed on as is, so a mutable value
        /// ends up shared by both parameters.
        /// </summary>
        public object Clone() {
            NValue result = new NValue(_name, _value, _type, _size) { BinaryType = this.BinaryType, IsOptional = this.IsOptional };
            return result;
        }

    }

}
