/*
 * Provides FakeService, a DispatchProxy that can stand in for any interface, and uses it to test
 * SyncService and the data services' SyncFromApi. NewSync wires SyncService over fakes with a real
 * broadcaster, so a test can send NETWORK_DISCONNECTED and listen for SYNC_COMPLETED. Setup gives
 * a Realm-backed database and a fake API whose answers come from a dictionary the test rewrites
 * between syncs. The other test classes borrow Fake to make single calls fail or to watch them.
 */
using System.Reflection;
using Pelrevio.App.Services;
using Pelrevio.Core.Abstractions;
using Pelrevio.Core.Abstractions.DataService;
using Pelrevio.Core.Models.Legacy;
using Pelrevio.Core.Utilities;
using Pelrevio.Core.Models;
using Pelrevio.Core.Models.ApiV2;
using Pelrevio.Core.Services;
using Pelrevio.Core.Services.DataService;
using Realms;
using Xunit;

namespace Pelrevio.Tests.Core;

public class SyncRuleTests
{
    /// <summary>A service as the code under test sees it: each call answers what On gives, or a finished task (a default value for other
    /// types).</summary>
    public class FakeService : DispatchProxy
    {
        public Func<MethodInfo, object[], object> On = (_, _) => null;
        /// <summary>
        /// On answers first. When it gives null, a method returning exactly Task gets a completed
        /// task, and a value-type method gets a default instance; void is excluded because it
        /// cannot be created. Every other return type, Task&lt;T&gt; included, gets null.
        /// </summary>
        protected override object Invoke(MethodInfo method, object[] args) => On(method, args)
            ?? (method.ReturnType == typeof(Task) ? Task.CompletedTask : method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null);
    }

    public static T Fake<T>(Func<MethodInfo, object[], object> on = null)
    {
        // Create returns an object that is both T and FakeService. The cast goes through object
        // because T cannot be cast straight to FakeService.
        var fake = DispatchProxy.Create<T, FakeService>();
        if (on != null)
            ((FakeService)(object)fake).On = on;
        return fake;
    }

    /// <summary>A sync over fakes, the network up, with the credential service's sync given; the broadcaster is real.</summary>
    private static (SyncService, BroadcasterService) NewSync(Func<CancellationToken, Task> credentialSync)
    {
        var broadcaster = new BroadcasterService(new Logger());
        ServiceContainer.Register("deviceAction", Fake<IDeviceAction>());
        // The network check is a property, so its getter is matched by the name
        // get_IsNetworkAvailable. The credential fake hands SyncFromApi's CancellationToken
        // argument to the given function. All other calls take FakeService's defaults.
        var sync = new SyncService(Fake<IEnvironmentService>((m, _) => m.Name == "get_IsNetworkAvailable" ? true : null), Fake<IApiService>(),
            Fake<IClientDataService>(), Fake<IDataService<Credential>>((m, a) => m.Name == "SyncFromApi" ? credentialSync((CancellationToken)a[0]) : null),
            Fake<IDataService<CredentialType>>(), Fake<IDataService<Folder>>(), Fake<IDataService<Logo>>(), Fake<IDataService<OrganizationBranding>>(),
            Fake<IDataService<UserAction>>(), Fake<IPermissionDataService>(), Fake<IAutofillDataService>(), Fake<IDocumentDataService>(),
            Fake<ISearchDataService>(), broadcaster, new Logger());
        return (sync, broadcaster);
    }

    [Fact]
    public async Task ADisconnectCancelsTheRunningSyncAndAFailedSyncStillSaysItEnded()
    {
        // The credential sync waits until its token is cancelled, so the run ends only through the
        // cancel that the disconnect causes. WaitAsync gives up after ten seconds.
        var (sync, broadcaster) = NewSync(token => Task.Delay(Timeout.Infinite, token));
        Assert.False(sync.SyncCancellationToken.IsCancellationRequested);
        var running = sync.SyncDatabaseAsync();
        broadcaster.Send("NETWORK_DISCONNECTED");
        await running.WaitAsync(TimeSpan.FromSeconds(10));

        (sync, broadcaster) = NewSync(_ => throw new InvalidOperationException("server down"));
        var completed = new TaskCompletionSource();
        // The subscription is made before the sync starts so that the end message cannot be
        // missed.
        broadcaster.Subscribe("test", m => { if (m.Command == "SYNC_COMPLETED") completed.TrySetResult(); });
        // The sync passes the failure on and still broadcasts SYNC_COMPLETED.
        await Assert.ThrowsAsync<InvalidOperationException>(sync.SyncDatabaseAsync);
        await completed.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    /// <summary>The server as the data services see it: each member answers what the test last put under its name.</summary>
    private static (RealmDatabaseService, IApiService, Dictionary<string, object>) Setup()
    {
        TestDevice.Install();
        var answers = new Dictionary<string, object>();
        // Each API call returns whatever the dictionary holds under the method's name. A name that
        // was never set throws from the dictionary lookup.
        var api = Fake<IApiService>((method, _) => answers[method.Name]);
        return (new RealmDatabaseService(Realm.GetInstance(new RealmConfiguration("sync.realm"))), api, answers);
    }

    [Fact]
    public async Task ASecondSyncRemovesWhatTheServerNoLongerSendsAndAnUnansweredOneKeepsIt()
    {
        var (database, api, server) = Setup();
        var service = new CredentialDataService(database, api, new Logger(), null, null);

        // Two clients' lists. Credential 1 arrives with a Password, yet after the sync the stored
        // copy has none.
        server["GetListOfClientWithPasswords"] = new List<List<Credential>>
        {
            new() { new Credential { Id = 1, Client_Id = 4, Password = "secret" } },
            new() { new Credential { Id = 2, Client_Id = 5 } },
        };
        await service.SyncFromApi(CancellationToken.None);
        Assert.Null(service.Find(1).Password);

        // The second answer leaves credential 2 out, and the sync removes it.
        server["GetListOfClientWithPasswords"] = new List<List<Credential>> { new() { new Credential { Id = 1, Client_Id = 4 } } };
        await service.SyncFromApi(CancellationToken.None);
        Assert.Equal(new long[] { 1 }, service.All().Select(c => c.Id));

        // A null answer counts as no reply, and the stored credential stays.
        server["GetListOfClientWithPasswords"] = null;
        await service.SyncFromApi(CancellationToken.None);
        Assert.Single(service.All());
    }

    [Fact]
    public async Task SyncedFoldersNestUnderTheirParentAndDocumentFoldersStay()
    {
        var (database, api, server) = Setup();
        var service = new FolderDataService(database, api, new Logger());
        var realm = (Realm)database.GetConnection();
        // A folder of type article is in the Realm before any sync. The server never names it, yet
        // it survives both syncs.
        await realm.WriteAsync(() => realm.Add(new Folder { Id = 101, Client_Id = 4, Name = "Procedures", Type = "article" }));

        server["GetOrgFolders"] = new APIV2FolderList { data = new Data { folders = new List<Folder>
        {
            new() { Id = 1, Client_Id = 4, Parent_Id = 0, Name = "Network" },
            new() { Id = 2, Client_Id = 4, Parent_Id = 1, Name = "Firewalls" },
        } } };
        await service.SyncFromApi(CancellationToken.None);
        // A Parent_Id of 0 from the server is stored as null, while folder 2 keeps parent 1.
        Assert.Null(service.Find(1).Parent_Id);
        Assert.Equal(1, service.Find(2).Parent_Id);
        // FromClient(4) yields only the synced folders 1 and 2, not the article folder 101 of the
        // same client. The ids are sorted first, so the check does not depend on the order
        // returned.
        Assert.Equal(new long[] { 1, 2 }, service.FromClient(4).Select(f => f.Id).OrderBy(id => id));

        server["GetOrgFolders"] = new APIV2FolderList { data = new Data { folders = new List<Folder> { new() { Id = 1, Client_Id = 4, Name = "Network" } } } };
        await service.SyncFromApi(CancellationToken.None);
        // Folder 2 is missing from the second answer and is removed, while folder 101 stays.
        Assert.Null(service.Find(2));
        Assert.NotNull(service.Find(101));
    }

    [Fact]
    public async Task PermissionFlagsFollowTheIdsTheServerGrantsUntilReset()
    {
        var (database, api, server) = Setup();
        var service = new PermissionDataService(database, api, new Logger());

        // The grant {57, 74, 128} turns on MyVaultAccess, DocumentAccess and PasswordTotpAddRemove
        // and leaves PasswordAdd, FolderAddEdit and CredentialTypesAddEdit off. The sync also
        // marks IsDBLoaded.
        server["GetPermissions"] = new APIV2PermissionList { data = new List<Permission> { new() { Id = 57 }, new() { Id = 74 }, new() { Id = 128 } } };
        await service.SyncFromApi(CancellationToken.None);
        Assert.True(service.IsDBLoaded);
        Assert.True(service.MyVaultAccess && service.DocumentAccess && service.PasswordTotpAddRemove);
        Assert.False(service.PasswordAdd || service.FolderAddEdit || service.CredentialTypesAddEdit);

        // The flags follow only the latest list: {9, 36} turns on PasswordAdd and FolderAddEdit
        // and turns MyVaultAccess off.
        server["GetPermissions"] = new APIV2PermissionList { data = new List<Permission> { new() { Id = 9 }, new() { Id = 36 } } };
        await service.SyncFromApi(CancellationToken.None);
        Assert.True(service.PasswordAdd && service.FolderAddEdit);
        Assert.False(service.MyVaultAccess);

        // Reset clears both the loaded mark and the flags.
        await service.Reset();
        Assert.False(service.IsDBLoaded || service.PasswordAdd);
    }
}
