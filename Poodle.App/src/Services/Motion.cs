/*
 * Plays a short fade-and-rise entrance animation, gated by a global switch; when the switch is
 * off, it clears any opacity animation and shows the element fully.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Poodle.App.Services;

public static class Motion
{
    /// <summary>
    /// Frozen once, so this single easing instance can be shared by every animation.
    /// </summary>
    private static readonly IEasingFunction Ease = Freeze(
        new CubicEase { EasingMode = EasingMode.EaseOut });

    public static bool Enabled { get; set; }

    /// <summary>
    /// Animates Opacity from 0 to 1 and the Y offset from rise to 0 over the given time with the
    /// same easing; with the defaults, the element rises 4 units over 120 ms.
    /// </summary>
    public static void FadeIn(UIElement element, double rise = 4, int milliseconds = 120)
    {
        if (!Enabled)
        {
            // Clearing the animation releases its held value, so the local Opacity of 1 takes
            // effect.
            element.BeginAnimation(UIElement.OpacityProperty, null);
            element.Opacity = 1;
            return;
        }

        // A translate transform may be shared/frozen; replace with an owned one.
        if (element.RenderTransform is not TranslateTransform transform || transform.IsFrozen)
        {
            transform = new TranslateTransform();
            element.RenderTransform = transform;
        }

        var span = TimeSpan.FromMilliseconds(milliseconds);
        element.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(0, 1, span) { EasingFunction = Ease });
        transform.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(rise, 0, span) { EasingFunction = Ease });
    }

    private static IEasingFunction Freeze(CubicEase ease)
    {
        ease.Freeze();
        return ease;
    }
}
