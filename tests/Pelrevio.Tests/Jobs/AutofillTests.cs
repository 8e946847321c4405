using Xunit;

namespace Pelrevio.Tests.Jobs;

public class AutofillTests
{
    // Another app whose package names the Vendor Portal credential's host (portal.vendor.example), with a search
    // field the service must leave alone.
    private const string VendorApp = "autofill example.northwind.vendor \"label=Vendor Portal\" user:Email find:Search pass:textPassword";

    private static void EnableAutofill(AppSession app)
    {
        app.Do("tap Settings");
        app.Do("tap Autofill Services");
        Assert.Contains("switch BtnOpenAutofillSettings: on", app.Do("toggle BtnOpenAutofillSettings"));
    }

    [Fact]
    public async Task TheCredentialChosenInThePickerIsFilledAndOfferedFirstNextTime()
    {
        await using var app = await AppSession.StartAsync();
        app.WaitFor("== LoginChoiceDialog");
        app.SignInAsBob();
        EnableAutofill(app);

        var screen = app.Do(VendorApp);
        Assert.Contains("dataset: Autofill with Pelrevio [opens the app]", screen);
        Assert.Contains("dataset: Vendor Portal | support@northwind.example (fills user \"support@northwind.example\", pass \"Supp0rt#NW\")", screen);
        app.Do("tap Autofill with Pelrevio");
        app.WaitFor("group: Company Vault");
        Assert.Contains("filled user = \"sa\", pass = \"Sql-Sa!Nw2024\"", app.Do("tap Billing Database"));

        screen = app.Do(VendorApp);
        Assert.True(screen.IndexOf("dataset: Billing Database | sa") is var chosen and > 0 && chosen < screen.IndexOf("dataset: Vendor Portal"), screen);

        // The settings page (opened anew: it reads the state when it appears) turns the service off; signing out
        // does too.
        app.Do("resume");
        app.Do("up");
        app.Do("tap Autofill Services");
        Assert.Contains("switch BtnOpenAutofillSettings: off", app.Do("toggle BtnOpenAutofillSettings"));
        Assert.Contains("no autofill service is chosen", app.Do(VendorApp));
        app.Do("resume");
        app.Do("toggle BtnOpenAutofillSettings");
        app.Do("up");
        app.Do("tap Log Out");
        Assert.Contains("no autofill service is chosen", app.Do(VendorApp));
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
        EnableAutofill(app);

        var screen = app.Do(VendorApp);
        Assert.Contains("dataset: Autofill with Pelrevio [opens the app]", screen);
        Assert.DoesNotContain("Supp0rt#NW", screen);
        app.Do("tap Autofill with Pelrevio");
        app.WaitFor("== UnlockDialog");
        app.Do("type txtPIN 1234");
        app.Do("tap OK");
        app.WaitFor("group: Current Application");

        Assert.Contains("returned no dataset (canceled)", app.Do("tap BtnCancel"));
    }
}
