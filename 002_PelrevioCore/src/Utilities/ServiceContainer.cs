/*
 * Builds the app's Core services once and keeps them in a shared map, so other code can look a
 * service up by name. Init constructs each service in dependency order and passes earlier
 * instances into later constructors, so every consumer shares the same objects; it then stores
 * them through Register. Resolve reads the same map and casts to the requested type. The map is
 * static global state, so Init must run before anything resolves a Core service.
 */
using System.Collections.Concurrent;
using Pelrevio.App.Services;
using Pelrevio.Core.Abstractions;
using Pelrevio.Core.Abstractions.DataService;
using Pelrevio.Core.Helpers;
using Pelrevio.Core.Models;
using Pelrevio.Core.Models.Legacy;
using Pelrevio.Core.Services;
using Pelrevio.Core.Services.DataService;

namespace Pelrevio.Core.Utilities;

/// <summary>
/// The app's registry of singleton services, each under the name the code resolves it by.
/// </summary>
public static class ServiceContainer
{
    /// <summary>
    /// A ConcurrentDictionary, so registering and resolving from different threads cannot corrupt
    /// the map. The key is the service name alone; the type argument plays no part in the lookup.
    /// </summary>
    public static IDictionary<string, object> RegisteredServices { get; } = new ConcurrentDictionary<string, object>();

    /// <summary>
    /// The composition root: creates each Core service once and registers it under the names the
    /// code resolves. The platform registers its own services after this.
    /// </summary>
    public static void Init()
    {
        // Construction order follows dependencies: each constructor receives instances made on
        // earlier lines, so moving a line above one it depends on will not compile.
        var loggerService = new Logger();
        var broadcasterService = new BroadcasterService(loggerService);
        var storageService = new SecureStorageService();
        var stateService = new StateService(storageService, broadcasterService);
        var environmentService = new EnvironmentService(stateService, broadcasterService);
        var tokenService = new TokenService(stateService);
        var securityService = new SecurityService(stateService);
        var authenticationService = new AuthenticationService(environmentService, stateService, securityService);
        // The HttpHelper is created inline and never registered, so only this ApiService holds it.
        var apiService = new ApiService(new HttpHelper(tokenService, environmentService, loggerService), tokenService, environmentService);
        var databaseService = new RealmDatabaseService(RealmDBFactory.GetInstance());

        // Built before credentials because CredentialDataService takes it. Likewise,
        // searchDataService needs the document, credential and client services created above it.
        var userActionDataService = new UserActionDataService(databaseService, environmentService, apiService, loggerService);
        var clientDataService = new ClientDataService(databaseService, apiService, loggerService);
        var credentialDataService = new CredentialDataService(databaseService, apiService, loggerService, environmentService, userActionDataService);
        var credentialTypeDataService = new CredentialTypeDataService(databaseService, apiService, loggerService);
        var folderDataService = new FolderDataService(databaseService, apiService, loggerService);
        var logoDataService = new LogoDataService(databaseService, apiService, loggerService);
        var organizationBrandingDataService = new OrganizationBrandingDataService(apiService, loggerService);
        var permissionDataService = new PermissionDataService(databaseService, apiService, loggerService);
        var autofillDataService = new AutofillDataService(databaseService, apiService, loggerService);
        var documentDataService = new DocumentDataService(databaseService, apiService, loggerService);
        var searchDataService = new SearchDataService(databaseService, apiService, documentDataService, credentialDataService, clientDataService, loggerService);
        // Created last because it receives the data services, and so it shares their instances
        // with whoever resolves them.
        var syncService = new SyncService(environmentService, apiService, clientDataService, credentialDataService,
            credentialTypeDataService, folderDataService, logoDataService, organizationBrandingDataService,
            userActionDataService, permissionDataService, autofillDataService, documentDataService, searchDataService,
            broadcasterService, loggerService);

        Register<ILogger>("loggerService", loggerService);
        Register<IBroadcasterService>("broadcasterService", broadcasterService);
        Register<IStateService>("stateService", stateService);
        Register<IEnvironmentService>("environmentService", environmentService);
        Register<ITokenService>("tokenService", tokenService);
        Register<ISecurityService>("securityService", securityService);
        Register<IAuthenticationService>("authenticationService", authenticationService);
        Register<IApiService>("apiService", apiService);
        Register<IDatabase>("databaseService", databaseService);
        Register<IDataService<UserAction>>("userActionDataService", userActionDataService);
        Register<IClientDataService>("clientDataService", clientDataService);
        Register<ICredentialDataService>("credentialDataService", credentialDataService);
        Register<IDataService<CredentialType>>("credentialTypeDataService", credentialTypeDataService);
        Register<IDataService<Folder>>("folderDataService", folderDataService);
        // Registered under its concrete type, so callers of Resolve must ask for LogoDataService
        // or a type it implements. The cast in Resolve decides that, not the key.
        Register<LogoDataService>("logoDataService", logoDataService);
        Register<IPermissionDataService>("permissionDataService", permissionDataService);
        Register<IAutofillDataService>("autofillDataService", autofillDataService);
        Register<IDocumentDataService>("documentDataService", documentDataService);
        Register<ISearchDataService>("searchDataService", searchDataService);
        Register<ISyncService>("syncService", syncService);
    }

    public static void Register<T>(string serviceName, T service) where T : class
    {
        // Indexer assignment replaces any service already stored under that name, so a later
        // Register with the same name wins.
        RegisteredServices[serviceName] = service;
    }

    /// <summary>
    /// With dependencyRequired false a missing service resolves to null instead of throwing.
    /// </summary>
    public static T Resolve<T>(string serviceName, bool dependencyRequired = true) where T : class
    {
        if (RegisteredServices.TryGetValue(serviceName, out var service))
        {
            // A direct cast: when the stored object is not a T, this throws InvalidCastException,
            // whatever dependencyRequired is.
            return (T)service;
        }
        if (dependencyRequired)
        {
            throw new InvalidOperationException($"Service {serviceName} is not registered.");
        }
        return null;
    }
}
