/*
 * Covers the lock and PIN rules of SecurityService and the sign-in and sign-out paths of
 * AuthenticationService. All of them run over a StateService on SecureStorageService after
 * TestDevice.Install. Each test gets its own state from NewState and drives it through the same
 * public calls a screen would make.
 */
using Pelrevio.App.Services;
using Pelrevio.Core.Enums;
using Pelrevio.Core.Models.Domain;
using Pelrevio.Core.Services;
using Xunit;

namespace Pelrevio.Tests.Core;

public class SecurityTests
{
    private static StateService NewState()
    {
        TestDevice.Install();
        return new StateService(new SecureStorageService(), new BroadcasterService(new Logger()));
    }

    /// <summary>
    /// Unset and None stay unlocked even an hour after the last unlock. With PIN, 9 minutes after
    /// unlocking is still open and 11 minutes is locked, so the limit lies between them.
    /// </summary>
    [Theory]
    [InlineData(SecurityOptions.Unset, -60, false)]
    [InlineData(SecurityOptions.None, -60, false)]
    [InlineData(SecurityOptions.PIN, -9, false)]
    [InlineData(SecurityOptions.PIN, -11, true)]
    public async Task OnlyAPinOrFingerprintLocksAndOnlyTenMinutesAfterTheLastUnlock(SecurityOptions option, int minutes, bool locked)
    {
        var state = NewState();
        await state.SetSecurityOption(option);
        await state.SetLastUnlock(DateTimeOffset.Now.AddMinutes(minutes));

        Assert.Equal(locked, await new SecurityService(state).IsLocked());
    }

    [Fact]
    public async Task SetupAndUnlockOpenTheVaultAndLockClosesIt()
    {
        var security = new SecurityService(NewState());

        // After Setup with Biometric the vault is open. Lock and Unlock then switch IsLocked back
        // and forth.
        await security.Setup(SecurityOptions.Biometric);
        Assert.False(await security.IsLocked());
        await security.Lock();
        Assert.True(await security.IsLocked());
        await security.Unlock();
        Assert.False(await security.IsLocked());
    }

    [Fact]
    public async Task APassphraseIsKeptBeforeAnyTokensAre()
    {
        var state = NewState();

        // The passphrase is stored on a fresh state with no tokens set and reads back unchanged.
        await state.SetPassphraseAsync("NWIT-7731");

        Assert.Equal("NWIT-7731", await state.GetPassphraseAsync());
    }

    [Fact]
    public async Task OnlyTheStoredPinOfAPinUserIsValid()
    {
        var security = new SecurityService(NewState());

        // A PIN set before Setup(PIN) no longer validates after it, so the PIN is set again.
        await security.SetPIN("4321");
        await security.Setup(SecurityOptions.PIN);
        Assert.False(await security.ValidatePIN("4321"));
        await security.SetPIN("4321");
        // An empty PIN and a wrong PIN both fail; only the stored 4321 passes.
        Assert.False(await security.ValidatePIN(""));
        Assert.False(await security.ValidatePIN("1234"));
        Assert.True(await security.ValidatePIN("4321"));
        // Once the option is None, even the stored PIN fails.
        await security.Setup(SecurityOptions.None);
        Assert.False(await security.ValidatePIN("4321"));
    }

    [Fact]
    public async Task SigningOutEndsTheSessionAndKeepsOnlyARememberedName()
    {
        var state = NewState();
        var auth = new AuthenticationService(null, state, new SecurityService(state));
        // Signs in the same user each time and gives the session tokens, so that IsAuthenticated
        // has a session to end.
        async Task SignIn(bool rememberMe)
        {
            await auth.SetUser(new Account("bob", "pw", "key", Pelrevio.Core.Enums.Region.Local, AccountType.Pelrevio, rememberMe));
            await state.SetTokensAsync("access", "refresh", null, null);
        }

        // With Remember Me a sign-out resets the account, else it removes it.
        await SignIn(true);
        // With Remember Me, Reset ends the session but keeps the profile, so the login data still
        // names bob.
        await auth.Reset();
        Assert.False(await auth.IsAuthenticated());
        Assert.Equal("bob", (await auth.GetLoginData()).Profile.Username);

        await SignIn(false);
        // Without Remember Me, Logout ends the session and leaves no profile in the login data.
        await auth.Logout();
        Assert.False(await auth.IsAuthenticated());
        Assert.Null((await auth.GetLoginData()).Profile);
    }
}
