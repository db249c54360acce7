/*
 * Base exception of the library, with the usual four constructors plus CheckEmpty helpers that
 * throw it when a value is null or equal to a given empty value. Overloads without a message fall
 * back to a default template, where {0} is the parameter name and {1} is "null" or the empty
 * value.
 */
using System;

namespace pelterel
{
    public class CoreException
        : Exception
    {

        public CoreException() {
        }

        public CoreException(Exception inner)
            : base("", inner) {
        }
        
        public CoreException(string message) 
            : base(message) {
        }

        public CoreException(string message, Exception inner)
            : base(message, inner) {
        }

        public static void CheckEmpty(string parameter, object value, object empty, string message) {
            string mess = string.IsNullOrEmpty(message) ? "Значение '{0}' не может быть {1}." : message;

            if (value == null) {
                throw new CoreException(string.Format(mess, parameter, "null"));
            }

            // When no empty value is given, only null is rejected. Otherwise Equals decides; for
            // example, a value of 0 checked against an empty value of 0 throws.
            if(empty != null){
                if (value.Equals(empty)) {
                    throw new CoreException(string.Format(mess, parameter, empty));
                }
            }
        }

        public static void CheckEmpty(string parameter, object value, object empty) {
            CheckEmpty(parameter, value, empty, string.Empty);
        }
        
        public static void CheckEmpty(string parameter, object value, string message) {
            CheckEmpty(parameter, value, null, message);
        }

        public static void CheckEmpty(string parameter, object value) {
            CheckEmpty(parameter, value, null, string.Empty);
        }

        
        /// <summary>
        /// The value is trimmed first, so "  " equals string.Empty and throws.
        /// </summary>
        public static void CheckEmpty(string parameter, string value, string message) {
            CheckEmpty(parameter, (value ?? string.Empty).Trim(), string.Empty, message);
        }

        public static void CheckEmpty(string parameter, string value) {
            // This three-string call binds to the overload above with an empty message, which then
            // falls back to the default template.
            CheckEmpty(parameter, (value ?? string.Empty).Trim(), string.Empty);
        }
    }
}
