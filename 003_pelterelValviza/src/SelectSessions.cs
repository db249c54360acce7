using System;
using System.Collections.Generic;

namespace pelterel.Valviza
{
    /// <summary>
    /// Records each non-empty select source and its parameters under a new Guid, in a list shared
    /// by all threads.
    /// </summary>
    class SelectSessions
    {
        /// <summary>
        /// Entries are only ever added here, never removed.
        /// </summary>
        static List<SelectSessions> _sessions = new List<SelectSessions>();
        static object _lockObject = new object();

        public Guid Id {
            get;
            private set;
        }

        public string Source {
            get;
            private set;
        }

        public List<NValue> Parameters {
            get;
            private set;
        }


        private SelectSessions(string source, List<NValue> parameters) {
            Id = Guid.NewGuid();
            Source = source;
            
            if (parameters != null && parameters.Count > 0) {
                Parameters = new List<NValue>(parameters.Count);
                foreach (NValue param in parameters) {
                    Parameters.Add((NValue)param.Clone());
                }
            }
        }

        /// <summary>
        /// Adding under a lock because the list is static and shared across threads.
        /// </summary>
        private static void AddSession(SelectSessions session) {
            lock (_lockObject) {
                _sessions.Add(session);
            }
        }

        public static SelectSessions CreateSession(string source, List<NValue> parameters) {
            SelectSessions result = null;
            // && binds tighter than ||: a session is made when the source is non-empty or there is
            // at least one parameter; otherwise null is returned.
            if (source != string.Empty && source != null || parameters != null && parameters.Count > 0) {
                result = new SelectSessions(source, parameters);
                AddSession(result);
            }

            return result;
        }
    }
}
