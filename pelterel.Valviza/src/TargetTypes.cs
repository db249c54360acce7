/*
 * Declares three target kinds with implicit values zero to two; Procedures is separate from
 * Procedure.
 */
namespace pelterel.Valviza {
    public enum TargetTypes {
        Table,
        Procedure,
        Procedures
    }
}
