/*
 * Draws a soft, coloured glow as two blurred rounded borders stacked in a Grid, each filled with a
 * linear gradient whose direction turns a little on every rendered frame while animation is on.
 * The Intensity value drives three things together: glow opacity, blur radius and the rotation
 * speed the gradient eases toward. GlowTheme swaps the gradient colours in place, and CornerRadius
 * reshapes both borders. StartAnimation lets the rotation advance and fades the glow in;
 * StopAnimation freezes the angle and fades both borders to zero. The rear border runs at 0.6 of
 * the front opacity and 1.5 times its blur, and once frames are drawn its gradient points the
 * opposite way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace SpeakWise.Controls;

public class OrganicBorder : Grid
{
    public static readonly DependencyProperty IntensityProperty =
        DependencyProperty.Register(nameof(Intensity), typeof(double), typeof(OrganicBorder),
            new PropertyMetadata(0.3, OnIntensityChanged));

    public static readonly DependencyProperty GlowThemeProperty =
        DependencyProperty.Register(nameof(GlowTheme), typeof(GlowThemeType), typeof(OrganicBorder),
            new PropertyMetadata(GlowThemeType.Intelligence, OnThemeChanged));

    public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.Register(nameof(CornerRadius), typeof(double), typeof(OrganicBorder),
            new PropertyMetadata(14.0, OnCornerRadiusChanged));

    /// <summary>
    /// Each palette starts and ends with the same colour, so the two ends of a gradient match as
    /// its direction turns and its stops are shifted. Intelligence has six colours and the other
    /// themes have four.
    /// </summary>
    private static readonly Dictionary<GlowThemeType, Color[]> ThemeColors = new()
    {
        { GlowThemeType.Intelligence, new[] { Color.FromRgb(0, 199, 190), Color.FromRgb(50, 173, 230), Color.FromRgb(175, 82, 222), Color.FromRgb(255, 45, 85), Color.FromRgb(255, 159, 10), Color.FromRgb(0, 199, 190) } },
        { GlowThemeType.Listening, new[] { Color.FromRgb(255, 159, 10), Color.FromRgb(255, 107, 53), Color.FromRgb(255, 214, 10), Color.FromRgb(255, 159, 10) } },
        { GlowThemeType.Processing, new[] { Color.FromRgb(10, 132, 255), Color.FromRgb(50, 173, 230), Color.FromRgb(90, 200, 250), Color.FromRgb(10, 132, 255) } },
        { GlowThemeType.Completed, new[] { Color.FromRgb(48, 209, 88), Color.FromRgb(52, 199, 89), Color.FromRgb(0, 199, 190), Color.FromRgb(48, 209, 88) } }
    };

    private Border _glowBorder = null!;
    private Border _glowBorder2 = null!;
    private LinearGradientBrush _gradientBrush = null!;
    private LinearGradientBrush _gradientBrush2 = null!;
    /// <summary>
    /// _isAnimating gates the per-frame handler, and _rotationAngle stays in the range 0 to 360
    /// degrees.
    /// </summary>
    private bool _isAnimating;
    private double _rotationAngle;
    /// <summary>
    /// Rotation speeds are multipliers of one full turn per BaseRotationDuration seconds. The
    /// current speed eases toward the target, and the target changes only when Intensity changes.
    /// </summary>
    private double _currentRotationSpeed = 1.0;
    private double _targetRotationSpeed = 1.0;
    private DateTime _lastFrameTime = DateTime.Now;
    private const double BaseRotationDuration = 4.0;
    private const double MinOpacity = 0.15;
    private const double MaxOpacity = 0.95;
    private const double MinBlurRadius = 15.0;
    private const double MaxBlurRadius = 35.0;

    /// <summary>
    /// The clamp lives only in this setter, so SetIntensity with a volume of 1.4 stores 1.0.
    /// </summary>
    public double Intensity { get => (double)GetValue(IntensityProperty); set => SetValue(IntensityProperty, Math.Clamp(value, 0.0, 1.0)); }
    public GlowThemeType GlowTheme { get => (GlowThemeType)GetValue(GlowThemeProperty); set => SetValue(GlowThemeProperty, value); }
    public double CornerRadius { get => (double)GetValue(CornerRadiusProperty); set => SetValue(CornerRadiusProperty, value); }

    public OrganicBorder() { InitializeVisuals(); }

    /// <summary>
    /// Builds both layers once, from the current theme and corner radius. The change callbacks
    /// later mutate these brushes and borders in place rather than replacing them, so they depend
    /// on this having run in the constructor.
    /// </summary>
    private void InitializeVisuals()
    {
        Children.Clear();
        _gradientBrush = CreateGradientBrush(0);
        _glowBorder = new Border { CornerRadius = new CornerRadius(CornerRadius), Background = _gradientBrush, Opacity = MinOpacity, Effect = new BlurEffect { Radius = MinBlurRadius, RenderingBias = RenderingBias.Performance } };
        _gradientBrush2 = CreateGradientBrush(0.5);
        _glowBorder2 = new Border { CornerRadius = new CornerRadius(CornerRadius), Background = _gradientBrush2, Opacity = MinOpacity * 0.6, Effect = new BlurEffect { Radius = MinBlurRadius * 1.5, RenderingBias = RenderingBias.Performance } };
        // The rear layer is added first so that it draws beneath the front one.
        Children.Add(_glowBorder2);
        Children.Add(_glowBorder);
        // The static Rendering event would keep the control alive, so it is held only while loaded.
        Loaded += (s, e) => { CompositionTarget.Rendering -= OnRendering; CompositionTarget.Rendering += OnRendering; };
        Unloaded += (s, e) => CompositionTarget.Rendering -= OnRendering;
    }

    /// <summary>
    /// Until the first rendered frame sets a rotated direction, the stops lie on a top-left to
    /// bottom-right diagonal. Offsets run evenly from 0 to 1 before the shift; four colours give 0,
    /// 0.333, 0.667 and 1.
    /// </summary>
    private LinearGradientBrush CreateGradientBrush(double offsetProgress)
    {
        var colors = ThemeColors[GlowTheme];
        var brush = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 1), MappingMode = BrushMappingMode.RelativeToBoundingBox };
        for (int i = 0; i < colors.Length; i++)
        {
            double offset = (double)i / (colors.Length - 1);
            // Offsets past 1.0 wrap, but the closing stop stays at 1.0: with six colours and a
            // 0.5 shift, offsets 0.5, 0.7, 0.9, 0.1, 0.3 and 0.5 result.
            offset += offsetProgress;
            if (offset > 1.0) offset -= 1.0;
            brush.GradientStops.Add(new GradientStop(colors[i], offset));
        }
        // Re-adding the stops in ascending order moves the wrapped ones ahead of the unwrapped
        // ones.
        var sorted = brush.GradientStops.OrderBy(s => s.Offset).ToList();
        brush.GradientStops.Clear();
        foreach (var stop in sorted) brush.GradientStops.Add(stop);
        return brush;
    }

    /// <summary>
    /// Elapsed time since the previous frame drives both the easing and the angle, so the turn rate
    /// does not follow the frame rate. Each frame the speed closes 3 × elapsed of its remaining
    /// gap, capped at the whole gap; at 16 ms that is about 5%. At speed 1.1 the gradient turns 90
    /// × 1.1 = 99 degrees per second.
    /// </summary>
    private void OnRendering(object? sender, EventArgs e)
    {
        if (!_isAnimating) return;
        var now = DateTime.Now;
        double deltaTime = (now - _lastFrameTime).TotalSeconds;
        _lastFrameTime = now;
        _currentRotationSpeed += (_targetRotationSpeed - _currentRotationSpeed) * Math.Min(1.0, deltaTime * 3.0);
        double currentSpeedDegreesPerSecond = 360.0 / BaseRotationDuration * _currentRotationSpeed;
        _rotationAngle = (_rotationAngle + currentSpeedDegreesPerSecond * deltaTime) % 360;
        UpdateGradientRotation(_rotationAngle);
    }

    /// <summary>
    /// Puts start and end on a circle of radius 0.5 around the centre of the bounding box, opposite
    /// each other, so the gradient spans the box in the turned direction. At 0 degrees the start is
    /// (0, 0.5) and the end (1, 0.5), giving left to right. The rear brush gets the same points
    /// swapped.
    /// </summary>
    private void UpdateGradientRotation(double angle)
    {
        double radians = angle * Math.PI / 180.0;
        double cos = Math.Cos(radians);
        double sin = Math.Sin(radians);
        var center = new Point(0.5, 0.5);
        var start = new Point(center.X - cos * 0.5, center.Y - sin * 0.5);
        var end = new Point(center.X + cos * 0.5, center.Y + sin * 0.5);
        _gradientBrush.StartPoint = start;
        _gradientBrush.EndPoint = end;
        _gradientBrush2.StartPoint = end;
        _gradientBrush2.EndPoint = start;
    }

    /// <summary>
    /// Resetting _lastFrameTime keeps the first frame after a pause from adding the whole idle time
    /// to the angle.
    /// </summary>
    public void StartAnimation()
    {
        if (_isAnimating) return;
        _isAnimating = true;
        _lastFrameTime = DateTime.Now;
        AnimateOpacity(CalculateOpacity(Intensity));
    }

    /// <summary>
    /// Rendering stops advancing the angle, but the handler stays attached until the control is
    /// unloaded.
    /// </summary>
    public void StopAnimation() { _isAnimating = false; AnimateOpacity(0); }
    public void SetIntensity(float normalizedVolume) => Intensity = normalizedVolume;
    public void SetTheme(GlowThemeType theme) => GlowTheme = theme;

    /// <summary>
    /// Maps any colour to a theme with channel thresholds, tested in order so the first match wins.
    /// (255, 159, 10) gives Listening, (10, 132, 255) gives Processing, (48, 209, 88) gives
    /// Completed, and anything unmatched gives Intelligence.
    /// </summary>
    public void SetGlowColor(Color color)
    {
        if (color.R > 200 && color.G > 100 && color.B < 100) GlowTheme = GlowThemeType.Listening;
        else if (color.R < 100 && color.G < 150 && color.B > 200) GlowTheme = GlowThemeType.Processing;
        else if (color.R < 100 && color.G > 200 && color.B < 150) GlowTheme = GlowThemeType.Completed;
        else GlowTheme = GlowThemeType.Intelligence;
    }

    /// <summary>
    /// Assigning CornerRadius raises OnCornerRadiusChanged, which reshapes both layers.
    /// </summary>
    public void SetBorderSize(double width, double height, double cornerRadius)
    {
        Width = width;
        Height = height;
        CornerRadius = cornerRadius;
    }

    private static void OnIntensityChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is OrganicBorder border)
        {
            double intensity = (double)e.NewValue;
            border.UpdateIntensityEffects(intensity);
        }
    }

    private void UpdateIntensityEffects(double intensity)
    {
        double targetOpacity = CalculateOpacity(intensity);
        // An animated value overrides a local one, so while the glow is animating the held
        // opacity animation is replaced by one toward the new target.
        _glowBorder.Opacity = targetOpacity;
        _glowBorder2.Opacity = targetOpacity * 0.6;
        if (_isAnimating) AnimateOpacity(targetOpacity);

        // The blur grows linearly: intensity 0.3 gives 15 + 20 × 0.3 = 21 on the front and 31.5
        // behind, and intensity 1 gives 35.
        double blurRadius = MinBlurRadius + (MaxBlurRadius - MinBlurRadius) * intensity;
        if (_glowBorder.Effect is BlurEffect b1) b1.Radius = blurRadius;
        if (_glowBorder2.Effect is BlurEffect b2) b2.Radius = blurRadius * 1.5;

        // The target speed runs from 0.5 at intensity 0 to 2.5 at intensity 1, and is 1.1 at 0.3.
        _targetRotationSpeed = 0.5 + (intensity * 2.0);
    }

    /// <summary>
    /// The 0.7 power lifts low intensities. At 0.3, 0.3^0.7 ≈ 0.43, giving opacity 0.15 + 0.8 ×
    /// 0.43 ≈ 0.49 rather than the 0.39 a straight line would give. Intensities 0 and 1 map to 0.15
    /// and 0.95.
    /// </summary>
    private double CalculateOpacity(double intensity)
    {
        double curvedIntensity = Math.Pow(intensity, 0.7);
        return MinOpacity + (MaxOpacity - MinOpacity) * curvedIntensity;
    }

    private static void OnThemeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is OrganicBorder border) border.ApplyTheme((GlowThemeType)e.NewValue);
    }

    /// <summary>
    /// Rewrites the stops of the existing brushes, so the borders keep their Background references
    /// and the current rotation points carry over. The rear brush keeps its half shift.
    /// </summary>
    private void ApplyTheme(GlowThemeType theme)
    {
        var colors = ThemeColors[theme];
        UpdateGradientColors(_gradientBrush, colors, 0);
        UpdateGradientColors(_gradientBrush2, colors, 0.5);
    }

    /// <summary>
    /// Uses the same stop layout as CreateGradientBrush, but on a brush that already exists.
    /// </summary>
    private void UpdateGradientColors(LinearGradientBrush brush, Color[] colors, double offsetProgress)
    {
        brush.GradientStops.Clear();
        for (int i = 0; i < colors.Length; i++)
        {
            double offset = (double)i / (colors.Length - 1);
            offset += offsetProgress;
            if (offset > 1.0) offset -= 1.0;
            brush.GradientStops.Add(new GradientStop(colors[i], offset));
        }
        var sorted = brush.GradientStops.OrderBy(s => s.Offset).ToList();
        brush.GradientStops.Clear();
        foreach (var stop in sorted) brush.GradientStops.Add(stop);
    }

    private static void OnCornerRadiusChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is OrganicBorder border)
        {
            var radius = new CornerRadius((double)e.NewValue);
            border._glowBorder.CornerRadius = radius;
            border._glowBorder2.CornerRadius = radius;
        }
    }

    /// <summary>
    /// Each call starts new 300 ms ease-out animations that replace any running ones. With no From
    /// value, a fade begins at the opacity currently shown. The rear layer targets 0.6 of the
    /// front.
    /// </summary>
    private void AnimateOpacity(double targetOpacity)
    {
        var animation = new DoubleAnimation { To = targetOpacity, Duration = TimeSpan.FromMilliseconds(300), EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
        _glowBorder.BeginAnimation(OpacityProperty, animation);
        var animation2 = new DoubleAnimation { To = targetOpacity * 0.6, Duration = TimeSpan.FromMilliseconds(300), EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
        _glowBorder2.BeginAnimation(OpacityProperty, animation2);
    }

    ~OrganicBorder() { CompositionTarget.Rendering -= OnRendering; }

    public enum GlowThemeType { Intelligence, Listening, Processing, Completed }
}
