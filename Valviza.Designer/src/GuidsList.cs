/*
 * Holds two fixed Guid values as static read-only fields, parsed once when the class is
 * initialized.
 */
namespace pelterel.Valviza.Design
{
    using System;

    static class GuidsList
    {
        public static readonly Guid guidClientPkg = new Guid("{6576F90D-BACC-4652-A5B8-29C5FDCF2843}");
        public static readonly Guid guidClientCmdSet = new Guid("{011CEE52-FC83-4DC2-9640-BDFFAB48A1BF}");
    }
}
