/*
 * Declares two target kinds, Table and Procedure, with implicit values zero and one.
 */
namespace pelterel.Valviza {
        public enum ArchiveTargetTypes {
            Table,
            Procedure
        }

}
