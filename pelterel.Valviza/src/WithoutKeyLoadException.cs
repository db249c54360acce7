/*
 * Exception type in the CoreException hierarchy whose constructors are internal, so only this
 * assembly can create it.
 */
using System;

namespace pelterel.Valviza
{
    public sealed class WithoutKeyLoadException : CoreException
    {
        internal WithoutKeyLoadException() : base() { }
        internal WithoutKeyLoadException(Exception inner) : base(inner) { }
        internal WithoutKeyLoadException(string message) : base(message, null) { }
        internal WithoutKeyLoadException(string message, Exception inner) : base(message, inner) { }
    }
}
