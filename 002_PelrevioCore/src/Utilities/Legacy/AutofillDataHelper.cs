/*
 * Finds stored credentials for autofill by matching URL hosts. GetPasswordForWebsiteUsername
 * builds a credential service from services resolved out of the container, then returns the
 * password of the first credential that has exactly that username and a matching host.
 * GetCredentialsAssociatedWithTags puts credentials linked through matching autofill associations,
 * most used first, ahead of credentials whose own URL matches a tag. Both depend on HostMatches,
 * which uses GetHost to normalise each side before comparing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Realms;
using Pelrevio.Core.Abstractions;
using Pelrevio.Core.Abstractions.DataService;
using Pelrevio.Core.Models;
using Pelrevio.Core.Services.DataService;

namespace Pelrevio.Core.Utilities.Legacy
{
    public class AutofillDataHelper
    {

		/// <summary>
		/// Returns an empty string, not null, when either argument is empty or no credential
		/// matches.
		/// </summary>
		public static string GetPasswordForWebsiteUsername(string username, string url, bool isApp)
        {
			var password = "";

			var apiService = ServiceContainer.Resolve<IApiService>("apiService", false);
            if (string.IsNullOrEmpty(username) == false && string.IsNullOrEmpty(url) == false)
            {
                var databaseService = ServiceContainer.Resolve<IDatabase>("databaseService", false);
                var log = ServiceContainer.Resolve<ILogger>("loggerService", false);
                var env = ServiceContainer.Resolve<IEnvironmentService>("environmentService", false);
                var userActionDataService = ServiceContainer.Resolve<IDataService<UserAction>>("userActionDataService", false);

				var credentialDataService = new CredentialDataService(databaseService, apiService, log, env, userActionDataService);
                var credentials = credentialDataService.All();

                var rootDomain = isApp ? url :  RootDomain.Get(url);

                var credential = credentials.FirstOrDefault(n => n.Username == username && n.Display_URL != null && HostMatches(n.URL, rootDomain));
                if (credential != null)
                {
                    password = credentialDataService.GetPasswordNonAsync(credential);
                }
            }

            return password;
		}

		public static async Task<List<Credential>> GetCredentialsAssociatedWithTags(List<string> tags, IDataService<AutofillAssociation> autofillDataService, IDataService<Credential> credentialDataService)
		{
			var credentials = await credentialDataService.AllAsync();

			var tagsCredentials = credentials.Where(cred =>
				!string.IsNullOrEmpty(cred.URL) && tags.Any(tag => !string.IsNullOrEmpty(tag) &&
							HostMatches(cred.URL, tag)
				)
			).ToList();

			var associations = (await autofillDataService.AllAsync()).Where(association =>
				!string.IsNullOrEmpty(association.URL) && tags.Any(tag => !string.IsNullOrEmpty(tag) &&
							HostMatches(association.URL, tag)
				)
			).ToList();

			var comparator = new AutofillAssociationComparator();
			associations.Sort(comparator);

			var associationsCredentials = new List<Credential>();

			foreach (var association in associations)
			{
				var credential = credentials.FirstOrDefault(x => x.Id == association.Password_Id);
				// An association whose credential is gone adds nothing.
				if (credential != null)
					associationsCredentials.Add(credential);
			}

			// A credential can appear more than once, for example through an association and again
			// through its own URL.
			return associationsCredentials.Concat(tagsCredentials).ToList();
		}

		private static string GetHost(string value)
		{
			if (string.IsNullOrEmpty(value))
			{
				return null;
			}

			var candidate = value.Contains("://") ? value : "https://" + value;
			if (!Uri.TryCreate(candidate, UriKind.Absolute, out var uri) || string.IsNullOrEmpty(uri.Host))
			{
				return null;
			}

			var host = uri.Host.ToLowerInvariant();
			if (host.StartsWith("www.", StringComparison.Ordinal))
			{
				host = host.Substring(4);
			}
			return host;
		}

		private static bool HostMatches(string credentialUrl, string target)
		{
			var credentialHost = GetHost(credentialUrl);
			var targetHost = GetHost(target);
			if (credentialHost == null || targetHost == null)
			{
				return false;
			}

			// Hosts match when they are equal or when either is a subdomain of the other:
			// "a.example.com" matches "example.com", but "badexample.com" does not, because the
			// dot is required.
			return credentialHost == targetHost
				|| credentialHost.EndsWith("." + targetHost, StringComparison.Ordinal)
				|| targetHost.EndsWith("." + credentialHost, StringComparison.Ordinal);
		}
    }
}
