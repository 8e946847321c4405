/*
 * Shows a countdown bar for time-based codes and raises newCodeEvent at each 30-second step
 * boundary. Init creates the cancellation source and sets the bar color. ShowTimer shows or hides
 * the grid and starts or stops a one-second dispatcher tick. The isTotpTimerSetup flag keeps the
 * tick handler attached at most once, and CancelTimer stops it at the next tick.
 */
using System;
using System.Threading;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Graphics;

namespace Pelrevio.App.Controls;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class TOTPTimer : ContentView
{
    /// <summary>
    /// Bindable, so the bar color can come from XAML or a binding; it is black until Init replaces
    /// it.
    /// </summary>
    public static readonly BindableProperty ProgressColorProperty = BindableProperty.Create(
        propertyName: "ProgressColor",
        returnType: typeof(Color),
        declaringType: typeof(TOTPTimer),
        defaultValue: Colors.Black,
        propertyChanged: OnProgressColorChanged
    );

    public Color ProgressColor
    {
        get => (Color) GetValue(ProgressColorProperty);
        set => SetValue(ProgressColorProperty, value);
    }

    private static void OnProgressColorChanged(BindableObject bindable, Object oldValue, Object newValue)
    {
    }

    private readonly IDispatcherTimer dispatchtimer;

    public bool Show;

    public EventHandler newCodeEvent;
    /// <summary>
    /// Whole seconds left in the current step, from 30 down to 1; it is reset to 30 when it reaches
    /// zero.
    /// </summary>
    private int secondsLeft;
    private const int VALID_CODE_LENGTH = 30;
    private CancellationTokenSource _cancellation;
    private bool isTotpTimerSetup;

    public TOTPTimer()
    {
        InitializeComponent();

        dispatchtimer = Dispatcher.CreateTimer();
    }

    public void Init(bool isEdit)
    {
        // Init must run before the first tick, because Timer_Tick reads this source. A cancelled
        // source stays cancelled, so a restarted timer needs Init again or it stops on its next
        // tick.
        _cancellation = new CancellationTokenSource();

        if (isEdit)
            ProgressColor = Color.FromArgb("#E8E8E8");
        else
            ProgressColor = Colors.White;
    }

    public void CancelTimer()
    {
        // This only requests the stop; Timer_Tick halts the timer when it next runs.
        _cancellation?.Cancel();
    }

    public void ShowTimer(bool showTimer)
    {
        grdTOTPTimer.IsVisible = showTimer;

        if (showTimer)
        {
            SetupTotpTimer();
        }
        else if (isTotpTimerSetup)
        {
            // Hidden, the timer stops, so no new code is written over the masked one.
            isTotpTimerSetup = false;
            dispatchtimer.Stop();
            dispatchtimer.Tick -= Timer_Tick;
        }
    }

    private void SetupTotpTimer()
    {
        // Without this guard, Timer_Tick would be attached twice and count down two seconds per
        // tick.
        if (!isTotpTimerSetup)
        {
            dispatchtimer.Interval = TimeSpan.FromSeconds(1);
            // The count starts at the seconds left in the current 30-second step, so the new code
            // is asked for as the step changes.
            secondsLeft = VALID_CODE_LENGTH - (int)(DateTimeOffset.UtcNow.ToUnixTimeSeconds() % VALID_CODE_LENGTH);

            // Example: 12 seconds into the step, secondsLeft is 18 and the bar starts at 0.6.
            totpTimer.Progress = (double)secondsLeft / VALID_CODE_LENGTH;
            // The bar drains to 0 over the same seconds, so it empties as the count reaches zero.
            MainThread.BeginInvokeOnMainThread(() => totpTimer.ProgressTo(0, (uint)secondsLeft * 1000, Easing.Linear));

            dispatchtimer.Tick += Timer_Tick;

            dispatchtimer.Start();
            isTotpTimerSetup = true;
        }
    }

    private void Timer_Tick(object sender, EventArgs e)
    {
        secondsLeft -= 1;

        if (secondsLeft <= 0)
        {
            secondsLeft = VALID_CODE_LENGTH;
            totpTimer.Progress = 1;
            // 30000 ms equals VALID_CODE_LENGTH seconds, so each new drain lasts a full step.
            MainThread.BeginInvokeOnMainThread(() => totpTimer.ProgressTo(0, 30000, Easing.Linear));

            newCodeEvent(this, new EventArgs());
        }

        // The cancellation check runs after any boundary reset, so a final code event can still
        // fire on this tick.
        if (_cancellation.IsCancellationRequested)
        {
            isTotpTimerSetup = false;

            dispatchtimer.Stop();
            dispatchtimer.Tick -= Timer_Tick;
        }
    }
}
