/*
 * Orders credentials by the field named in AppSettings.CredentialSortOption and returns a new
 * list. For Username and Description, entries with that field null or empty come after the sorted
 * ones, in their input order.
 */
using Pelrevio.Core.Models;
using System.Collections.Generic;
using System.Linq;

namespace Pelrevio.Core.Helpers
{
    public class CredentialsUtil
    {
        public static List<Credential> SortCredentialList(List<Credential> credentialList)
        {
            List<Credential> sortedCredentialList = new List<Credential>();

            // Any other setting value matches no case, so the empty list created above is returned
            // instead of the input.
            switch (AppSettings.CredentialSortOption)
            {
                case "Username":
                    sortedCredentialList = credentialList.Where(x => !string.IsNullOrEmpty(x.Username)).OrderBy(x => x.Username).ToList();

                    sortedCredentialList.AddRange(credentialList.Where(x => string.IsNullOrEmpty(x.Username)).ToList()); //add the blank values to the bottom of the list
                    break;
                case "Description":
                    sortedCredentialList = credentialList.Where(x => !string.IsNullOrEmpty(x.Description)).OrderBy(x => x.Description).ToList();

                    sortedCredentialList.AddRange(credentialList.Where(x => string.IsNullOrEmpty(x.Description)).ToList()); //add the blank values to the bottom of the list
                    break;
                case "Credential Type":
                    // Credential type order has no blank handling, and null names sort first under
                    // OrderBy.
                    sortedCredentialList = credentialList.OrderBy(x => x.Credential_Name).ToList();
                    break;
            }
            return sortedCredentialList;
        }
    }
}
