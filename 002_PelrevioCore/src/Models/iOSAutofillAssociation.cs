/*
 * Pairs an AutofillAssociation with an integer credential identity type; the constructor creates a
 * new, unmanaged association.
 */
using Realms;

namespace Pelrevio.Core.Models
{
    public class iOSAutofillAssociation
    {
        public AutofillAssociation AutofillAssociation;
        public int CredentialIdentityType;
        public iOSAutofillAssociation()
        {
            this.AutofillAssociation = new AutofillAssociation();
        }
    }
}
