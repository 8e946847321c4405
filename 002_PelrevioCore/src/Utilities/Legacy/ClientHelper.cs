/*
 * Looks up a client once, at construction. A missing client yields an empty Name and false for
 * both vault checks, and Name is HTML-decoded, so "A &amp; B" becomes "A & B".
 */
using System.Net;
using Pelrevio.Core.Abstractions.DataService;
using Pelrevio.Core.Models;
using Realms;

namespace Pelrevio.Core.Utilities.Legacy
{
    public class ClientHelper
	{
		private readonly Client _client;
		
		public ClientHelper(long clientId, IDataService<Client> clientDataService)
		{
			_client = clientDataService.Find(clientId);
		}
		
		public string Name => WebUtility.HtmlDecode(_client?.Name) ?? "";
		
		public bool IsMyVault() => _client?.IsVault ?? false;
		
		public bool IsCompanyVault() => _client?.Is_Company_Vault ?? false;
	}
}
