/*
 * Registers a selection source with its parameters under a new Guid and keeps the registry in a
 * static list guarded by one lock. CreateSession is the only way to make a session. It returns
 * null when there is neither a source nor any parameters, so callers must handle null.
 */
using System;
using System.Collections.Generic;

namespace pelterel.Valviza
{
    class SelectSessions
    {
        /// <summary>
        /// Entries are held weakly: a session lives as long as the items loaded with it, and
        /// entries of collected sessions are dropped when the next one is added.
        /// </summary>
        static List<WeakReference> _sessions = new List<WeakReference>();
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


        /// <summary>
        /// Parameters are cloned so later edits by the caller do not alter the session; when none
        /// are given, the property stays null.
        /// </summary>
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

        private static void AddSession(SelectSessions session) {
            lock (_lockObject) {
                // Pruning dead entries under the same lock as the add keeps the list from filling
                // up with collected sessions.
                _sessions.RemoveAll(it => !it.IsAlive);
                _sessions.Add(new WeakReference(session));
            }
        }

        public static SelectSessions CreateSession(string source, List<NValue> parameters) {
            SelectSessions result = null;
            // && binds tighter than ||, so a session is made when the source is non-empty or at
            // least one parameter is given.
            if (source != string.Empty && source != null || parameters != null && parameters.Count > 0) {
                result = new SelectSessions(source, parameters);
                AddSession(result);
            }

            return result;
        }
    }
}
