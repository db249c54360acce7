/*
 * A CoreException type for save conflicts that only code in this assembly can create.
 */
using System.Collections.Generic;

namespace pelterel.Valviza
{
    public sealed class SavingConflictException
        : CoreException
    {
        internal SavingConflictException(BaseItem sender, List<SaveConflict> conflicts) {
        }
    }
}
