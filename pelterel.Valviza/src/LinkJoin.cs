/*
 * Plain holder for the parts of a join against a linked source: the source with its type and
 * parameters, the fields to select and join on, the aliases and a condition. It does no checks and
 * no copying, and its list properties stay null until they are assigned.
 */
using System.Collections.Generic;


namespace pelterel.Valviza
{
    class LinkJoin
    {
        public string FieldAlias {
            get; set;
        }

        public List<string> SelectFields {
            get; set;
        }

        public string Source {
            get; set;
        }

        public List<NValue> SourceParameters {
            get; set;
        }

        public SourceTypes SourceType {
            get; set;
        }

        public List<string> OnFields {
            get; set;
        }

        public string SubqueryAlias {
            get; set;
        }

        public Condition MainCondition {
            get; set;
        }

        public LinkJoin() {
        }
    }
}
