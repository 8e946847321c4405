/*
 * Adds a Label extension that fades its TextColor from one color to another and returns a Task
 * that completes when the animation ends. Each frame blends every channel, alpha included, by the
 * current progress.
 */
namespace Pelrevio.App.Controls
{

    public static class AnimationExtensions
    {
        public static Task ColorTo(this Microsoft.Maui.Controls.Label label, Microsoft.Maui.Graphics.Color startColor, Microsoft.Maui.Graphics.Color endColor, Action<Microsoft.Maui.Graphics.Color> callback, uint length = 250, Easing? easing = null)
        {
            // The completion source turns the callback-based Animate call into an awaitable Task,
            // and the finished handler completes it.
            var tcs = new TaskCompletionSource<bool>();

            label.Animate("ColorTo", 
                (progress) =>
                {
                    // Progress is the eased value for the frame. For example, at 0.5 a red channel
                    // going from 0.2 to 0.6 gives 0.2 + 0.4 × 0.5 = 0.4.
                    float red = (float)(startColor.Red + (endColor.Red - startColor.Red) * progress);
                    float green = (float)(startColor.Green + (endColor.Green - startColor.Green) * progress);
                    float blue = (float)(startColor.Blue + (endColor.Blue - startColor.Blue) * progress);
                    float alpha = (float)(startColor.Alpha + (endColor.Alpha - startColor.Alpha) * progress);

                    var tempColor = new Microsoft.Maui.Graphics.Color(red, green, blue, alpha);

                    label.TextColor = tempColor;
                },
                length: length,
                easing: easing ?? Easing.Linear,
                finished: (p, a) => tcs.SetResult(true));

            return tcs.Task;
        }
    }
}
