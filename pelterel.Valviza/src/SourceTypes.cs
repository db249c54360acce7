/*
 * Declares four source kinds with implicit values zero to three, in declaration order.
 */
namespace pelterel.Valviza {
        public enum SourceTypes {
            Table,
            View,
            Function,
            Procedure
        }
}
