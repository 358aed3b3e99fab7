/*
 * Builds WPF DropShadowEffect halos: CreateGlow turns one intensity into blur and opacity, the
 * three presets call it with fixed colors and intensities, and UpdateIntensity retunes an existing
 * effect in place using its own, steeper curve.
 */
using System;
using System.Windows;
using System.Windows.Media.Effects;

namespace SpeakWise.Effects
{
    public static class GlowEffectHelper
    {
        /// <summary>
        /// Blur rises linearly from 10 at intensity 0 to 20 at 1 and is not clamped, while opacity
        /// is, so intensity 1.5 gives blur 25 but opacity 1. A ShadowDepth of 0 keeps the shadow
        /// centred under the element so it spreads evenly on every side.
        /// </summary>
        public static DropShadowEffect CreateGlow(System.Windows.Media.Color color, double intensity = 0.8)
        {
            return new DropShadowEffect
            {
                BlurRadius = 10 + (intensity * 10),
                ShadowDepth = 0,
                Opacity = Math.Clamp(intensity, 0, 1),
                Color = color
            };
        }
        public static DropShadowEffect CreateListeningGlow()
        {
            // Intensity 0.7 gives blur 17 and opacity 0.7.
            return CreateGlow(System.Windows.Media.Color.FromRgb(255, 159, 10), 0.7);
        }

        public static DropShadowEffect CreateProcessingGlow()
        {
            return CreateGlow(System.Windows.Media.Color.FromRgb(10, 132, 255), 0.8);
        }
        public static DropShadowEffect CreateCompletedGlow()
        {
            return CreateGlow(System.Windows.Media.Color.FromRgb(48, 209, 88), 0.6);
        }

        /// <summary>
        /// A null effect is ignored. Intensity is clamped to 0–1, then opacity runs 0.3–1.0 and
        /// blur 8–33. At 0.7 that gives opacity 0.79 and blur 25.5, against 0.7 and 17 from
        /// CreateGlow for the same value.
        /// </summary>
        public static void UpdateIntensity(DropShadowEffect? effect, double intensity)
        {
            if (effect == null)
                return;

            intensity = Math.Clamp(intensity, 0, 1);
            effect.Opacity = 0.3 + (intensity * 0.7);
            effect.BlurRadius = 8 + (intensity * 25);
        }
    }
}
