/*
 * Exception for a condition that is not allowed for an object. Its constructors are internal, and
 * each passes its message and inner exception on to CoreException.
 */
namespace pelterel.Valviza
{
    using System;

	/// <summary>
    /// Описывает ошибку недопустимого условия для объекта.
	/// </summary>
	public sealed class ConditionNotAllowedException : CoreException
	{
        internal ConditionNotAllowedException()
		{
		}

		internal ConditionNotAllowedException(Exception inner)
			: base(inner)
		{
		}

		internal ConditionNotAllowedException(string message)
			: base(message, null)
		{
		}

		internal ConditionNotAllowedException(string message, Exception inner)
			: base(message, inner)
		{
		}
	}
}
