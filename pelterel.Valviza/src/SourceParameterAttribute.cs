/*
 * Declares on a class, possibly several times, one parameter of a data source: the source it
 * belongs to, its name, database type, size, order and provider type. Source and Name are trimmed,
 * and null becomes empty; an empty Source is shown as a fixed default label. Size starts at -1,
 * the same default NValue uses.
 */
using System;
using System.Data;

namespace pelterel.Valviza
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple=true)]
    public sealed class SourceParameterAttribute
        : Attribute
    {
        string _source = string.Empty;
        string _name = string.Empty;
        int _size = -1;


        public SourceParameterAttribute() {
        }

        public string Source {
            get { return _source; }
            set { _source = (value ?? string.Empty).Trim(); }
        }

        internal string DisplaySourceName {
            get { return (_source == string.Empty) ? "по умолчанию" : _source; }
        }

        public string Name {
            get { return _name; }
            set { _name = (value ?? string.Empty).Trim(); }
        }

        public DbType Type {
            get;
            set;
        }

        public int Size {
            get { return _size; }
            set { _size = value; }
        }

        public int Order {
            get;
            set;
        }

        public System.Type Provider {
            get;
            set;
        }
    }
}
