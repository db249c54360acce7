/*
 * A CoreException type whose constructors are all internal, so only code in this assembly can
 * create it, while any caller can still catch it.
 */
using pelterel;
using System;

namespace pelterel.Valviza
{
    public sealed class NotSaveKeyException
        : CoreException
    {
        internal NotSaveKeyException() {
        }

        internal NotSaveKeyException(Exception inner) : base(inner) {
        }

        internal NotSaveKeyException(string message) : base(message) {
        }

        internal NotSaveKeyException(string message, Exception inner) : base(message, inner) {
        }
    }

}
