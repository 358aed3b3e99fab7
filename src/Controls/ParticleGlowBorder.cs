/*
 * Draws small glowing dots that travel clockwise around a rounded rectangle's outline,
 * approximated by its four straight edges, on a Canvas driven by a 16 ms DispatcherTimer. Each
 * tick may spawn one dot at a random point on the outline. Every dot then moves forward by a pixel
 * step converted to a fraction of the perimeter, and dots whose progress reaches 1 are removed,
 * keeping the Canvas children and the particle list in step. SetIntensity scales spawn chance,
 * speed and brightness together, and StopAnimation discards all dots.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace SpeakWise.Controls;

/// <summary>
/// 粒子光点流光边框 - 光点沿着圆角矩形边框流动
/// </summary>
public class ParticleGlowBorder : Canvas
{
    private readonly DispatcherTimer _animationTimer;
    private readonly List<Particle> _particles = new();
    private readonly Random _random = new();

    /// <summary>
    /// This geometry places the dots, and only SetBorderSize changes it.
    /// </summary>
    private double _borderWidth = 420;
    private double _borderHeight = 56;
    private double _cornerRadius = 12;
    private Color _glowColor = Color.FromRgb(10, 132, 255);
    /// <summary>
    /// Multiplies spawn chance, speed and fade, and stays 1.0 until SetIntensity is first called.
    /// </summary>
    private double _breathIntensity = 1.0;

    private const int MaxParticles = 20;
    private const double ParticleSpeed = 2.5;
    private double _baseParticleSpeed = ParticleSpeed;
    private double _baseMaxOpacity = 0.6;
    private bool _isAnimating;

    public ParticleGlowBorder()
    {
        // Dots are centred on the outline, so up to half of each lies outside the canvas; with
        // clipping off they stay whole.
        ClipToBounds = false;

        _animationTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(16) // 60fps
        };
        _animationTimer.Tick += OnAnimationTick;
    }

    /// <summary>
    /// Dots already moving keep their progress, so they jump to the matching point on the new
    /// outline.
    /// </summary>
    public void SetBorderSize(double width, double height, double cornerRadius)
    {
        _borderWidth = width;
        _borderHeight = height;
        _cornerRadius = cornerRadius;
        Width = width;
        Height = height;
    }

    /// <summary>
    /// Only dots spawned afterwards use the new colour, because each dot's brush is built once in
    /// SpawnParticle.
    /// </summary>
    public void SetGlowColor(Color color)
    {
        _glowColor = color;
    }

    /// <summary>
    /// Volume 0 gives breath 0.5, speed 1.5 and base opacity 0.4; volume 1 gives 2.0, 4.5 and 1.0.
    /// Nothing is clamped, so a volume above 1 raises all three further.
    /// </summary>
    public void SetIntensity(float normalizedVolume)
    {
        // 将音量映射到光点生成频率和速度
        _breathIntensity = 0.5 + normalizedVolume * 1.5;
        _baseParticleSpeed = 1.5 + normalizedVolume * 3.0;
        _baseMaxOpacity = 0.4 + normalizedVolume * 0.6;
    }

    public void StartAnimation()
    {
        if (_isAnimating) return;
        _isAnimating = true;
        _animationTimer.Start();
    }

    /// <summary>
    /// Removes every child of the canvas and empties the list, so a later StartAnimation begins
    /// with no dots.
    /// </summary>
    public void StopAnimation()
    {
        _isAnimating = false;
        _animationTimer.Stop();
        Children.Clear();
        _particles.Clear();
    }

    /// <summary>
    /// Spawning before the update loop lets a new dot get its opacity set in the same tick. With
    /// default values the spawn chance is 0.2 + 1.0 × 0.15 = 0.35 per tick, with at most one new
    /// dot per tick and 20 in all.
    /// </summary>
    private void OnAnimationTick(object? sender, EventArgs e)
    {
        // 随机生成新光点
        double spawnChance = 0.2 + _breathIntensity * 0.15;
        if (_particles.Count < MaxParticles && _random.NextDouble() < spawnChance)
        {
            SpawnParticle();
        }

        // 更新所有光点位置
        double speed = _baseParticleSpeed * _breathIntensity;
        // Walking backwards lets RemoveAt drop a finished dot without skipping the next one.
        for (int i = _particles.Count - 1; i >= 0; i--)
        {
            var particle = _particles[i];
            // Speed is in pixels per tick, and dividing by the perimeter turns it into progress.
            // On the default outline of about 931 px, 2.5 px adds about 0.0027 per tick, so a dot
            // starting at 0 lasts about 370 ticks.
            particle.Progress += (speed / GetPerimeter());

            if (particle.Progress >= 1.0)
            {
                Children.Remove(particle.Shape);
                _particles.RemoveAt(i);
                continue;
            }

            var pos = GetPositionOnBorder(particle.Progress);
            Canvas.SetLeft(particle.Shape, pos.x - particle.Size / 2);
            Canvas.SetTop(particle.Shape, pos.y - particle.Size / 2);

            // The sine fade is zero at both ends of the path and peaks at progress 0.5, so a dot
            // spawned mid-path appears near full brightness.
            double fade = Math.Sin(particle.Progress * Math.PI) * particle.MaxOpacity * _breathIntensity;
            particle.Shape.Opacity = Math.Min(1.0, fade);
        }
    }

    private void SpawnParticle()
    {
        // Sizes range from 4 to 8 pixels, and each dot's maximum opacity is the base plus up to
        // 0.4.
        double size = 4 + _random.NextDouble() * 4;
        double startProgress = _random.NextDouble();

        var ellipse = new Ellipse
        {
            Width = size,
            Height = size,
            Fill = new RadialGradientBrush
            {
                GradientStops = new GradientStopCollection
                {
                    new GradientStop(_glowColor, 0),
                    new GradientStop(Color.FromArgb(0, _glowColor.R, _glowColor.G, _glowColor.B), 1)
                }
            },
        };

        var particle = new Particle
        {
            Shape = ellipse,
            Progress = startProgress,
            Size = size,
            MaxOpacity = _baseMaxOpacity + _random.NextDouble() * 0.4
        };

        // 初始位置
        var pos = GetPositionOnBorder(startProgress);
        Canvas.SetLeft(ellipse, pos.x - size / 2);
        Canvas.SetTop(ellipse, pos.y - size / 2);

        Children.Add(ellipse);
        _particles.Add(particle);
    }

    private double GetPerimeter()
    {
        // The four sides, less the 8 radii the corners take, plus one full circle for the four
        // quarter arcs. Defaults give 2 × 476 − 96 + 2π × 12 ≈ 931.4.
        return 2 * (_borderWidth + _borderHeight) - 8 * _cornerRadius + 2 * Math.PI * _cornerRadius;
    }

    /// <summary>
    /// Because dist is divided by the same perimeter again, the result depends only on progress,
    /// spread over the straight edges alone, so dots skip the corners. With defaults the straight
    /// total is 396 + 32 + 396 + 32 = 856. Progress 0.5 gives 428, which passes the top (396) and
    /// the whole right side (32), landing at (408, 56).
    /// </summary>
    private (double x, double y) GetPositionOnBorder(double progress)
    {
        double perimeter = GetPerimeter();
        double dist = progress * perimeter;

        // 简化：仅按直线段计算位置
        double straightW = _borderWidth - 2 * _cornerRadius;
        double straightH = _borderHeight - 2 * _cornerRadius;

        // 顶部直线段
        double topLen = straightW;
        double rightLen = straightH;
        double bottomLen = straightW;
        double leftLen = straightH;
        double totalStraight = topLen + rightLen + bottomLen + leftLen;

        double normalizedDist = (dist / perimeter) * totalStraight;

        if (normalizedDist < topLen)
        {
            // 顶部
            return (_cornerRadius + normalizedDist, 0);
        }
        normalizedDist -= topLen;
        if (normalizedDist < rightLen)
        {
            // 右侧
            return (_borderWidth, _cornerRadius + normalizedDist);
        }
        normalizedDist -= rightLen;
        if (normalizedDist < bottomLen)
        {
            // 底部
            return (_borderWidth - _cornerRadius - normalizedDist, _borderHeight);
        }
        normalizedDist -= bottomLen;
        // 左侧
        return (0, _borderHeight - _cornerRadius - normalizedDist);
    }

    /// <summary>
    /// Progress is the fraction of the outline travelled, from a random start toward 1.
    /// </summary>
    private class Particle
    {
        public Ellipse Shape { get; set; } = null!;
        public double Progress { get; set; }
        public double Size { get; set; }
        public double MaxOpacity { get; set; }
    }
}
