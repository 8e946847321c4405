// Stand-in for the Maui.Biometric plugin (not served), i.e. the phone's fingerprint sensor:
// UseBiometricAuthentication registers it, BiometricAuthentication.Current answers IsAvailableAsync from the
// sensor's state (hardware, a finger enrolled) and AuthenticateAsync shows a prompt that waits for a finger.
// The phone plays the person and the sensor through BiometricSensor: it sets Enrolled, sees the prompt, and
// calls Touch(true) for an accepted finger, Touch(false) for a refused one, or Cancel().
using Maui.Biometric.Abstractions;

namespace Maui.Biometric.Abstractions
{
    public enum AuthenticationStrength
    {
        Weak,
        Strong,
    }

    public enum AuthenticationStatus
    {
        Success,
        Failed,
        Canceled,
        NotAvailable,
    }

    public class AuthenticationRequest
    {
        public AuthenticationRequest(string title, string reason)
        {
            Title = title;
            Reason = reason;
        }

        public string Title { get; }
        public string Reason { get; }
        public AuthenticationStrength Strength { get; set; } = AuthenticationStrength.Strong;
    }

    public class AuthenticationResult
    {
        public AuthenticationResult(AuthenticationStatus status, string errorMessage = null)
        {
            Status = status;
            ErrorMessage = errorMessage;
        }

        public AuthenticationStatus Status { get; }
        public bool Authenticated => Status == AuthenticationStatus.Success;
        public string ErrorMessage { get; }
    }

    public interface IBiometricAuthentication
    {
        Task<bool> IsAvailableAsync(AuthenticationStrength strength = AuthenticationStrength.Strong);
        Task<AuthenticationResult> AuthenticateAsync(AuthenticationRequest request, CancellationToken cancellationToken = default);
    }
}

namespace Maui.Biometric
{
    public static class BiometricAuthentication
    {
        public static IBiometricAuthentication Current { get; } = new SensorAuthentication();

        private sealed class SensorAuthentication : IBiometricAuthentication
        {
            public Task<bool> IsAvailableAsync(AuthenticationStrength strength = AuthenticationStrength.Strong) =>
                Task.FromResult(BiometricSensor.IsAvailable);

            public Task<AuthenticationResult> AuthenticateAsync(AuthenticationRequest request, CancellationToken cancellationToken = default)
            {
                ArgumentNullException.ThrowIfNull(request);
                return BiometricSensor.ShowPrompt(request, cancellationToken);
            }
        }
    }

    public static class BiometricAuthenticationExtensions
    {
        /// <summary>Registers the biometric service with the app's services.</summary>
        public static MauiAppBuilder UseBiometricAuthentication(this MauiAppBuilder builder)
        {
            builder.Services.AddSingleton(BiometricAuthentication.Current);
            return builder;
        }
    }

    /// <summary>The device's fingerprint sensor, as the phone sets and touches it.</summary>
    public static class BiometricSensor
    {
        private static readonly object Gate = new object();
        private static TaskCompletionSource<AuthenticationResult> _pending;

        /// <summary>The device has a fingerprint sensor (true unless told).</summary>
        public static bool HasHardware { get; set; } = true;

        /// <summary>A finger is enrolled (true unless told).</summary>
        public static bool Enrolled { get; set; } = true;

        public static bool IsAvailable => HasHardware && Enrolled;

        /// <summary>The prompt on screen, or null when none.</summary>
        public static AuthenticationRequest Prompt { get; private set; }

        public static bool IsPrompting => Prompt != null;

        /// <summary>Raised when a prompt appears (argument: its request).</summary>
        public static event Action<AuthenticationRequest> PromptShown;

        /// <summary>A finger on the sensor: accepted (ok) or refused. It answers the prompt on screen; returns false
        /// when there is none (the touch goes nowhere).</summary>
        public static bool Touch(bool ok) => Answer(ok
            ? new AuthenticationResult(AuthenticationStatus.Success)
            : new AuthenticationResult(AuthenticationStatus.Failed, "Fingerprint not recognized"));

        /// <summary>The person cancels the prompt on screen; false when there is none.</summary>
        public static bool Cancel() => Answer(new AuthenticationResult(AuthenticationStatus.Canceled, "Authentication canceled"));

        internal static Task<AuthenticationResult> ShowPrompt(AuthenticationRequest request, CancellationToken cancellationToken)
        {
            if (!IsAvailable)
                return Task.FromResult(new AuthenticationResult(AuthenticationStatus.NotAvailable,
                    HasHardware ? "No fingerprint enrolled" : "No biometric hardware"));

            var tcs = new TaskCompletionSource<AuthenticationResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            TaskCompletionSource<AuthenticationResult> replaced;
            lock (Gate)
            {
                replaced = _pending;
                _pending = tcs;
                Prompt = request;
            }
            // A new prompt cancels the one before it, as Android's BiometricPrompt does.
            replaced?.TrySetResult(new AuthenticationResult(AuthenticationStatus.Canceled, "Authentication canceled"));

            if (cancellationToken.CanBeCanceled)
                cancellationToken.Register(() => Answer(tcs, new AuthenticationResult(AuthenticationStatus.Canceled, "Authentication canceled")));

            PromptShown?.Invoke(request);
            return tcs.Task;
        }

        private static bool Answer(AuthenticationResult result)
        {
            TaskCompletionSource<AuthenticationResult> pending;
            lock (Gate) pending = _pending;
            return pending != null && Answer(pending, result);
        }

        private static bool Answer(TaskCompletionSource<AuthenticationResult> prompt, AuthenticationResult result)
        {
            lock (Gate)
            {
                if (_pending != prompt) return false;
                _pending = null;
                Prompt = null;
            }
            return prompt.TrySetResult(result);
        }
    }
}
