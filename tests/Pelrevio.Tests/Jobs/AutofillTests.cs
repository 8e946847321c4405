/*
 * Drives the app's autofill service end to end through AppSession. Each test signs in, turns the
 * service on with EnableAutofill, then runs the VendorApp command and reads the datasets the
 * service offers from the screen text. The first test checks three things: the credential matching
 * the app's host is offered directly, a credential chosen in the picker is filled and then ranked
 * ahead of it, and both the settings toggle and logging out leave no service chosen. The second
 * test checks that a locked vault offers only the picker, which asks for the PIN before listing
 * anything.
 */
using Xunit;

namespace Pelrevio.Tests.Jobs;

public class AutofillTests
{
    // Another app whose package names the Vendor Portal credential's host (portal.vendor.example), with a search
    // field the service must leave alone.
    private const string VendorApp = "autofill example.northwind.vendor \"label=Vendor Portal\" user:Email find:Search pass:textPassword";

    /// <summary>
    /// Must run while signed in; it waits until the switch reads on, so the caller can run
    /// VendorApp straight after.
    /// </summary>
    private static void EnableAutofill(AppSession app)
    {
        app.Do("tap Settings");
        app.Do("tap Autofill Services");
        app.DoAndWaitFor("toggle BtnOpenAutofillSettings", "switch BtnOpenAutofillSettings: on");
    }

    [Fact]
    public async Task TheCredentialChosenInThePickerIsFilledAndOfferedFirstNextTime()
    {
        await using var app = await AppSession.StartAsync();
        app.WaitFor("== LoginChoiceDialog");
        app.SignInAsBob();
        EnableAutofill(app);

        // Two datasets are expected here: the picker entry that opens the app, and the credential
        // whose host matches, which shows its fill values.
        var screen = app.DoAndWaitFor(VendorApp, "dataset: Vendor Portal");
        Assert.Contains("dataset: Autofill with Pelrevio [opens the app]", screen);
        Assert.Contains("dataset: Vendor Portal | support@northwind.example (fills user \"support@northwind.example\", pass \"Supp0rt#NW\")", screen);
        app.Do("tap Autofill with Pelrevio");
        app.WaitFor("group: Company Vault");
        app.DoAndWaitFor("tap Billing Database", "filled user = \"sa\", pass = \"Sql-Sa!Nw2024\"");

        screen = app.DoAndWaitFor(VendorApp, "dataset: Vendor Portal");
        // The pattern binds the picked credential's dataset position. IndexOf gives -1 when it is
        // absent, so the > 0 test fails then. The comparison requires it to come before the
        // host-matched dataset, and the screen is the failure message.
        Assert.True(screen.IndexOf("dataset: Billing Database | sa") is var chosen and > 0 && chosen < screen.IndexOf("dataset: Vendor Portal"), screen);

        // The settings page (opened anew: it reads the state when it appears) turns the service off; signing out
        // does too.
        app.Do("resume");
        app.Do("up");
        app.Do("tap Autofill Services");
        app.DoAndWaitFor("toggle BtnOpenAutofillSettings", "switch BtnOpenAutofillSettings: off");
        app.DoAndWaitFor(VendorApp, "no autofill service is chosen");
        // Resume returns to the settings page, where toggling again turns the service back on, so
        // the logout check that follows starts from an enabled service.
        app.Do("resume");
        app.DoAndWaitFor("toggle BtnOpenAutofillSettings", "autofill service set to Pelrevio");
        app.Do("up");
        app.DoAndWaitFor("tap Log Out", "== LoginChoiceDialog");
        app.DoAndWaitFor(VendorApp, "no autofill service is chosen");
    }

    [Fact]
    public async Task WhileLockedOnlyThePickerIsOfferedAndItAsksForThePin()
    {
        await using var app = await AppSession.StartAsync();
        app.WaitFor("== LoginChoiceDialog");
        app.SignIn("bob@northwind.example", "Bob#Vault2");
        app.WaitFor("Choose Unlock Method");
        app.Do("tap Pin");
        app.Do("type txtPIN 1234");
        app.Do("tap OK");
        app.WaitFor("== MyVault");
        // The picker lists the stored credentials, so the first sync is let finish.
        app.Do("tap Company Vault");
        app.WaitFor("Billing Database");
        EnableAutofill(app);

        // Only the picker dataset is awaited; the next assertion checks that no stored password
        // reaches the screen while locked.
        var screen = app.DoAndWaitFor(VendorApp, "dataset: Autofill with Pelrevio [opens the app]");
        Assert.DoesNotContain("Supp0rt#NW", screen);
        app.Do("tap Autofill with Pelrevio");
        app.WaitFor("== UnlockDialog");
        app.Do("type txtPIN 1234");
        app.Do("tap OK");
        app.WaitFor("group: Current Application");

        // Cancelling the picker must hand the requesting app no dataset.
        app.DoAndWaitFor("tap BtnCancel", "returned no dataset (canceled)");
    }
}
