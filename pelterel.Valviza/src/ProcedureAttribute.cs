/*
 * Names a procedure on a class, possibly several times, with its database object and provider
 * type. Name and DbObject are trimmed, and null becomes empty. The parameter list starts empty and
 * can be reached only from inside the assembly.
 */
using System;

namespace pelterel.Valviza
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class ProcedureAttribute 
        : Attribute
    {
        public ProcedureAttribute() {
        }


        public string Name {
            get { return _name; }
            set { _name = (value ?? string.Empty).Trim(); }
        }

        public string DbObject {
            get { return _dbObject; }
            set { _dbObject = (value ?? string.Empty).Trim(); }
        }

        public System.Type Provider {
            get; set;
        }

        internal System.Collections.Generic.List<ProcedureParameterAttribute> Parameters {
            get { return _parameters; }
        }

        
        string _name = string.Empty;
        string _dbObject = string.Empty;
        System.Collections.Generic.List<ProcedureParameterAttribute> _parameters = new System.Collections.Generic.List<ProcedureParameterAttribute>();
    }
}
