/*
 * Attached to a property, possibly several times, to name a parameter of a linked source and give
 * its value; IsModelParameter tells how Value is to be read. Name and Value are trimmed, and null
 * becomes empty. ValueFieldInfo can only be set from inside the assembly.
 */
using System;

namespace pelterel.Valviza
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public sealed class LinkParameterAttribute
        : Attribute
    {
        string _name = string.Empty;
        string _value = string.Empty;
        bool _isModelParameter = false;

        public LinkParameterAttribute() {
        }

        public string Name {
            get { return _name; }
            set { _name = (value ?? string.Empty).Trim(); }
        }

        public string Value {
            get { return _value; }
            set { _value = (value ?? string.Empty).Trim(); }
        }

        internal FieldAttribute ValueFieldInfo {
            get;
            set;
        }

        public bool IsModelParameter {
            get { return _isModelParameter; }
            set { _isModelParameter = value; }
        }

        public Type Provider {
            get;
            set;
        }

    }
}
