/*
 * Describes a query filter made of a row limit, a where text, an order text and named parameters.
 * Where and order are trimmed, and null becomes empty. Every constructor clones each NValue it
 * receives, so later changes to the caller's list or values do not reach the condition. A null or
 * empty parameter set leaves Parameters null.
 */
using System;
using System.Collections.Generic;

namespace pelterel.Valviza
{
    public class Condition
        : ICloneable
    {
        public Condition(uint top, string where, string order, List<NValue> parameters) {
            _top = top;
            _where = (where ?? string.Empty).Trim();
            Order = order;
            _parameters = NValue.CloneList(parameters);
        }

        public Condition(uint top, string where, string order, params NValue[] parameters)
            : this(top, where, order, (List<NValue>)null) {
            // A call with no parameters passes an empty array, which leaves Parameters null, the
            // same as the list constructor does for null.
            if (parameters != null && parameters.Length > 0) {
                _parameters = new List<NValue>();
                foreach (NValue param in parameters) {
                    _parameters.Add((NValue)param.Clone());
                }
            }
        }

        public Condition(uint top)
            : this(top, string.Empty, string.Empty, (List<NValue>)null) {
        }

        public Condition(string where, params NValue[] parameters)
            : this(0, where, string.Empty, parameters) {
        }

        public Condition(string where, string order, params NValue[] parameters)
            : this(0, where, order, parameters) {
        }

        public Condition(uint top, string where, params NValue[] parameters)
            : this(top, where, string.Empty, parameters) {
        }

        public Condition(string where)
            : this(0, where, string.Empty, (List<NValue>)null) {
        }


        /// <summary>
        /// No constructor sets this, so it starts false, and only code inside the assembly can
        /// change it.
        /// </summary>
        internal bool WithDistinct { get; set; }


        public uint Top { 
            get{  return _top; } 
        }


        public string Where {
            get { return _where; }
        }

        public string Order {
            get { return _order; }
            internal set {
                _order = (value ?? string.Empty).Trim();
            }
        }

        public List<NValue> Parameters {
            get { return _parameters; }
        }


        private uint _top = 0;
        private string _where = string.Empty;
        private string _order = string.Empty;
        private List<NValue> _parameters = null;


        /// <summary>
        /// Builds the copy through the params constructor with cloned parameters, so the copy
        /// shares no NValue with the original.
        /// </summary>
        object ICloneable.Clone() {
            NValue[] param;
            if (_parameters != null && _parameters.Count > 0) {
                param = new NValue[_parameters.Count];
                for (int i = 0; i < _parameters.Count; i++) {
                    param[i] = (NValue)_parameters[i].Clone();
                }
            }
            else param = null;

            Condition result = new Condition(_top, _where, _order, param);
            return result;
        }
    }
}
