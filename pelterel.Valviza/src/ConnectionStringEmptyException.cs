/*
 * Sealed CoreException subtype for an empty connection string. Its constructors are internal and
 * pass a message and an inner exception on to CoreException.
 */
using System;

namespace pelterel.Valviza {

    /// <summary>
    /// Пустое соединение с БД
    /// </summary>
    public sealed class ConnectionStringEmptyException : CoreException {

        internal ConnectionStringEmptyException() {
        }

        internal ConnectionStringEmptyException(Exception inner)
            : base(inner) {
        }

        /// <summary>
        /// Forwards the message with null as the inner exception.
        /// </summary>
        internal ConnectionStringEmptyException(string message)
            : base(message, null) {
        }

        internal ConnectionStringEmptyException(string message, Exception inner)
            : base(message, inner) {
        }
    }
}
