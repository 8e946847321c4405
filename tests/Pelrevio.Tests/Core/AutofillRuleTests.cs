/*
 * Checks the autofill rules against a Realm database. It covers how RootDomain.Get reduces a URL
 * or host to its root domain, how AutofillHelper orders the credentials it offers for a list of
 * identifiers, and how DeviceAction_Android.SyncAutofillAssociations prunes stored associations.
 * The last two tests call TestDevice.Install() first, then seed credentials and associations in
 * one realm.Write before the code under test reads them.
 */
using Pelrevio.App.Droid.Autofill;
using Pelrevio.Core.Helpers;
using Pelrevio.Core.Models;
using Pelrevio.Core.Services;
using Pelrevio.Core.Services.DataService;
using Pelrevio.Core.Utilities.Legacy;
using Realms;
using Xunit;

namespace Pelrevio.Tests.Core;

public class AutofillRuleTests
{
    [Fact]
    public void TheRootDomainIsTheLastTwoPartsOrThreeUnderATwoLetterSuffix()
    {
        Assert.Equal("vendor.example", RootDomain.Get("portal.vendor.example"));
        Assert.Equal("example.co.uk", RootDomain.Get("https://www.login.example.co.uk/sign-in"));
        Assert.Equal("", RootDomain.Get(null));
        Assert.Equal("", RootDomain.Get("vendor portal login"));
    }

    [Fact]
    public async Task AssociatedCredentialsComeFirstMostUsedFirstThenTheOnesWhoseUrlMatchesEachOnce()
    {
        TestDevice.Install();
        var database = new RealmDatabaseService(Realm.GetInstance(new RealmConfiguration("rules.realm")));
        var realm = (Realm)database.GetConnection();
        realm.Write(() =>
        {
            realm.Add(new Credential { Id = 1, Username = "support", URL = "https://portal.vendor.example" });
            realm.Add(new Credential { Id = 2, Username = "sa", URL = "" });
            realm.Add(new Credential { Id = 3, Username = "bob", URL = "https://forum.example" });
            realm.Add(new AutofillAssociation { Id = 1, Password_Id = 2, URL = "vendorportal", TimesUsed = 1 });
            realm.Add(new AutofillAssociation { Id = 2, Password_Id = 3, URL = "vendorportal", TimesUsed = 4 });
            realm.Add(new AutofillAssociation { Id = 3, Password_Id = 1, URL = "vendorportal", TimesUsed = 2 });
            realm.Add(new AutofillAssociation { Id = 4, Password_Id = 2, URL = "globexmail", TimesUsed = 9 });
        });
        var helper = new AutofillHelper(new AutofillDataService(database, null, new Logger()),
            new CredentialDataService(database, null, new Logger(), null, null));

        // Trace: the vendorportal associations give credentials 3, 1 and 2, by TimesUsed 4, 2 and
        // 1. Credential 1's URL also has the root vendor.example, but it is not offered twice. The
        // globexmail association and credential 3's forum.example match nothing asked for.
        var offered = await helper.GetCredentialsForAutofill(new List<string> { "vendorportal", "vendor.example", "northwind" });

        Assert.Equal(new long[] { 3, 1, 2 }, offered.Select(c => c.Id));
    }

    [Fact]
    public void SyncDropsAssociationsOfGoneCredentialsAndThoseAnotherOfTheSameCredentialCovers()
    {
        TestDevice.Install();
        var realm = RealmDBFactory.GetInstance();
        realm.Write(() =>
        {
            realm.Add(new Credential { Id = 1 });
            realm.Add(new AutofillAssociation { Id = 1, Password_Id = 1, URL = "vendor" });
            realm.Add(new AutofillAssociation { Id = 2, Password_Id = 1, URL = "vendorportal" });
            realm.Add(new AutofillAssociation { Id = 3, Password_Id = 9, URL = "forum" });
            realm.Add(new AutofillAssociation { Id = 4, Password_Id = 1, URL = "forum" });
            realm.Add(new AutofillAssociation { Id = 5, Password_Id = 1, URL = "wiki" });
            realm.Add(new AutofillAssociation { Id = 6, Password_Id = 1, URL = "wiki" });
        });

        // Credential 9 does not exist, so association 3 goes. Association 1's URL vendor lies
        // within vendorportal, held by association 2 for the same credential, so 1 goes.
        // Association 4 stays for forum, and of the two wiki rows, id 6 is the one expected to
        // remain.
        new DeviceAction_Android().SyncAutofillAssociations();

        // Of two equal associations one stays.
        Assert.Equal(new long[] { 2, 4, 6 }, realm.All<AutofillAssociation>().Select(a => a.Id).OrderBy(id => id));
    }
}
