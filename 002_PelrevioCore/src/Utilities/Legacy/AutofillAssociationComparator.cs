/*
 * Orders autofill associations by TimesUsed descending, so one used 5 times sorts before one used
 * 2; equal counts compare equal, and neither argument may be null.
 */
using System.Collections.Generic;
using Pelrevio.Core.Models;

namespace Pelrevio.Core.Utilities.Legacy
{
    public class AutofillAssociationComparator : IComparer<AutofillAssociation>
    {
        public int Compare(AutofillAssociation x, AutofillAssociation y)
        {
            if (x.TimesUsed == y.TimesUsed)
            {
                return 0;
            }
            if (x.TimesUsed < y.TimesUsed)
            {
                return 1;
            }
            return -1;
        }
    }
}
