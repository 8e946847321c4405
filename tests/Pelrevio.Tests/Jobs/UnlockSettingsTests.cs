/*
 * Tests the local unlock methods and the settings page: PIN enrollment and the PIN on resume, the
 * fingerprint check, the idle timeout, switching methods, stored settings, resetting the app,
 * logging out and restarting with a remembered account. AtUnlockChoice signs in the user without
 * MFA and stops at the unlock choice, with remember me checked if asked. SignedInWithPin builds on
 * it by enrolling the PIN 4321. Sensor and finger commands simulate the fingerprint hardware, and
 * Service resolves app services so tests can read or set state directly.
 */
using Pelrevio.Core;
using Pelrevio.Core.Abstractions;
using Pelrevio.Core.Enums;
using Pelrevio.Core.Utilities;
using Xunit;

namespace Pelrevio.Tests.Jobs;

public class UnlockSettingsTests
{
    /// <summary>Signs in as the user without MFA and stops at the unlock choice.</summary>
    private static async Task<AppSession> AtUnlockChoice(bool rememberMe = false)
    {
        return await (await AppSession.StartAsync()).Through(app =>
        {
            SignInTests.OpenSignInForm(app);
            // Remember me has to be toggled before SignIn submits the form.
            if (rememberMe)
                app.Do("toggle cbxRememberMe");
            app.SignIn("bob@northwind.example", "Bob#Vault2");
            app.WaitFor("Choose Unlock Method");
        });
    }

    private static void EnterPin(AppSession app, string pin)
    {
        // Waits for the PIN prompt first, so the same helper serves enrollment, resume and the
        // prompts raised from settings.
        app.WaitFor("Enter your PIN");
        app.Do($"type txtPIN {pin}");
        app.Do("tap btnOK");
    }

    private static async Task<AppSession> SignedInWithPin(bool rememberMe = false)
    {
        return await (await AtUnlockChoice(rememberMe)).Through(app =>
        {
            app.Do("tap Pin");
            EnterPin(app, "4321");
            app.WaitFor("== MyVault");
        });
    }

    /// <summary>
    /// Resolves a registered service by the name each test passes, for example "stateService".
    /// </summary>
    private static T Service<T>(string name) where T : class => ServiceContainer.Resolve<T>(name);

    [Fact]
    public async Task APinIsEnrolledAndAskedForOnResume()
    {
        await using var app = await AtUnlockChoice();
        app.Do("tap Pin");
        // An empty PIN is refused with an alert before anything is enrolled.
        app.DoAndWaitFor("tap btnOK", "The PIN can not be empty!");
        app.Do("answer OK");
        EnterPin(app, "4321");
        app.WaitFor("== MyVault");

        app.Do("sleep");
        // The screen after resume must not contain that warning text; the PIN prompt follows
        // instead.
        Assert.DoesNotContain("keeps starting itself", app.Do("resume"));
        // A wrong PIN raises an alert; the right one afterwards opens My Vault.
        EnterPin(app, "1111");
        app.WaitFor("Incorrect PIN");
        app.Do("answer OK");
        EnterPin(app, "4321");
        app.WaitFor("== MyVault");
    }

    [Fact]
    public async Task AFingerprintIsCheckedForAndAskedForOnResume()
    {
        await using var app = await AtUnlockChoice();
        // With the sensor off, choosing TouchID reports it unavailable; once the sensor is on, a
        // good finger completes the setup.
        app.Do("sensor off");
        app.DoAndWaitFor("tap TouchID", "Touch/Face ID not Available");
        app.Do("answer OK");
        app.Do("sensor on");
        app.Do("tap TouchID");
        app.Do("finger ok");
        app.WaitFor("== MyVault");

        app.Do("sleep");
        app.Do("resume");
        // After resume the fingerprint prompt shows. A failed finger leads to the retry screen,
        // and Retry asks for the finger again.
        app.WaitFor("-- fingerprint");
        app.Do("finger fail");
        app.WaitFor("Unlock failed.");
        app.Do("tap BtnRetry");
        app.Do("finger ok");
        app.WaitFor("== MyVault");
    }

    [Fact]
    public async Task ThePinIsAskedForAgainAfterTenIdleMinutes()
    {
        await using var app = await SignedInWithPin();
        app.Do("tap Company Vault");
        app.Tap("Billing Database");
        app.DoAndWaitFor("tap btnViewPassword", "Sql-Sa!Nw2024");

        // Moving the last unlock 11 minutes back exceeds the ten idle minutes, so the next
        // password view asks for the PIN.
        await Service<IStateService>("stateService").SetLastUnlock(DateTimeOffset.Now.AddMinutes(-11));
        app.DoAndWaitFor("tap btnViewPassword", "Enter your PIN");
    }

    [Fact]
    public async Task TheUnlockMethodChangesOnlyWhenTheCurrentOneAllowsIt()
    {
        await using var app = await SignedInWithPin();
        app.Do("tap Settings");
        // Leaving PIN first asks for the current PIN; the wrong one is refused and the choice only
        // takes effect after the right one.
        app.Do("pick pickerAdditionalSecurity None");
        EnterPin(app, "1111");
        app.WaitFor("Incorrect PIN");
        app.Do("answer OK");
        EnterPin(app, "4321");
        app.WaitFor("pickerAdditionalSecurity: \"None\"");
        // The new option must also be stored in state, not only shown in the picker.
        Assert.Equal(SecurityOptions.None, await Service<IStateService>("stateService").GetSecurityOption());

        app.Do("sensor off");
        // With the sensor off, picking the fingerprint option is refused and the picker is back on
        // None after the alert.
        app.DoAndWaitFor("pick pickerAdditionalSecurity \"Touch ID/Face ID\"", "Touch/Face ID not Available");
        app.Do("sensor on");
        Assert.Contains("pickerAdditionalSecurity: \"None\"", app.Do("answer OK"));
    }

    [Fact]
    public async Task ChangingFromAFingerprintToAPinSetsUpTheNewPin()
    {
        await using var app = await AtUnlockChoice();
        app.Do("tap None");
        app.WaitFor("== MyVault");
        app.Do("tap Settings");
        app.Do("pick pickerAdditionalSecurity \"Touch ID/Face ID\"");
        app.Do("pick pickerAdditionalSecurity PIN");
        // The finger confirms the switch away from the fingerprint option, and then the new PIN
        // 2468 is entered; the resume below must ask for that PIN.
        app.Do("finger ok");
        EnterPin(app, "2468");
        app.WaitFor("pickerAdditionalSecurity: \"PIN\"");

        app.Do("sleep");
        app.Do("resume");
        EnterPin(app, "2468");
        app.WaitFor("== Settings");
    }

    [Fact]
    public async Task SettingsKeepTheSortOptionAndTheCopySwitchAndOpenAutofill()
    {
        await using var app = await AtUnlockChoice();
        app.Do("tap None");
        app.WaitFor("== MyVault");
        app.Do("tap Settings");

        app.Do("pick pickerCredentialSortOption Username");
        app.Do("toggle switchURLAlwaysCopyPassword");
        // Both settings are stored as soon as they change, so AppSettings reflects them while the
        // page is still open.
        Assert.Equal("Username", AppSettings.CredentialSortOption);
        Assert.True(AppSettings.URLAlwaysCopyPassword);
        app.DoAndWaitFor("tap Autofill Services", "== AndroidAutofillSettings");
    }

    [Fact]
    public async Task ResettingTheAppClearsItsSettingsAndReturnsToTheSignInChoice()
    {
        await using var app = await SignedInWithPin(rememberMe: true);
        app.Do("tap Settings");
        app.Do("toggle switchURLAlwaysCopyPassword");
        app.DoAndWaitFor("tap Reset App Settings", "This will set your custom settings back");
        app.Do("answer OK");

        app.WaitFor("== LoginChoiceDialog");
        // Even with remember me on, reset clears the copy setting, the unlock setup, the active
        // user and the database encryption key.
        Assert.False(AppSettings.URLAlwaysCopyPassword);
        Assert.True(await Service<ISecurityService>("securityService").NeedsSetup());
        Assert.Null(await Service<IStateService>("stateService").GetActiveUserIdAsync());
        Assert.Null(AppSettings.RealmDBEncryptionKey);
    }

    [Fact]
    public async Task LoggingOutOffersARememberedNameAgain()
    {
        await using var app = await AtUnlockChoice(rememberMe: true);
        app.Do("tap None");
        app.WaitFor("== MyVault");
        app.Do("tap Settings");
        app.DoAndWaitFor("tap Log Out", "== LoginChoiceDialog");

        app.Do("tap Pelrevio");
        // After logout the remembered username is filled into the form.
        app.WaitFor("tbxUsername: \"bob@northwind.example\"");
    }

    [Fact]
    public async Task ARestartWithARememberedAccountComesBackLocked()
    {
        await using var app = await SignedInWithPin(rememberMe: true);

        // The account was remembered, so the relaunched app asks for the PIN and does not go back
        // to the sign-in choice.
        app.Restart();
        EnterPin(app, "4321");
        app.WaitFor("== MyVault");
    }
}
