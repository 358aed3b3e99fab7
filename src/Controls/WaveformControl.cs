/*
 * Draws an audio file's waveform as a row of vertically centred rounded bars on a WPF Canvas,
 * coloured to show playback progress. Setting AudioPath calls LoadWaveform, which reads every
 * sample through NAudio's AudioFileReader and reduces them to one peak value per bar. Size and
 * appearance changes call RedrawWaveform, which rebuilds both Children and _bars and then lets
 * UpdateProgress colour the first Progress fraction of bars. A left click raises OnSeek with the
 * horizontal click position as a 0 to 1 ratio.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using NAudio.Wave;

namespace SpeakWise.Controls
{
    /// <summary>
    /// 声纹波形显示控件
    /// 显示音频的声纹图形，支持进度指示和点击跳转
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public class WaveformControl : Canvas
    {
        /// <summary>
        /// One peak amplitude per bar; its length is fixed when the file is loaded, so a later
        /// resize redraws the same number of bars without resampling. Null or empty makes
        /// RedrawWaveform draw the placeholder.
        /// </summary>
        private float[] _waveformData;
        /// <summary>
        /// Total length in seconds from the reader; it is 0 when no file loaded, when loading
        /// failed before reading the length, and after Clear.
        /// </summary>
        private double _audioDuration;
        /// <summary>
        /// Holds the same rectangles as Children in left to right order, so UpdateProgress can
        /// recolour them without rebuilding the canvas.
        /// </summary>
        private readonly List<Rectangle> _bars = new();

        /// <summary>
        /// 音频文件路径
        /// </summary>
        public static readonly DependencyProperty AudioPathProperty =
            DependencyProperty.Register("AudioPath", typeof(string), typeof(WaveformControl),
                new PropertyMetadata(null, OnAudioPathChanged));

        /// <summary>
        /// 波形颜色
        /// </summary>
        public static readonly DependencyProperty WaveformColorProperty =
            DependencyProperty.Register("WaveformColor", typeof(Brush), typeof(WaveformControl),
                new PropertyMetadata(new SolidColorBrush(Color.FromRgb(136, 136, 136)), OnAppearanceChanged));

        /// <summary>
        /// 已播放部分颜色
        /// </summary>
        public static readonly DependencyProperty ProgressColorProperty =
            DependencyProperty.Register("ProgressColor", typeof(Brush), typeof(WaveformControl),
                new PropertyMetadata(new SolidColorBrush(Color.FromRgb(10, 132, 255)), OnAppearanceChanged));

        /// <summary>
        /// 播放进度（0.0 ~ 1.0）
        /// </summary>
        public static readonly DependencyProperty ProgressProperty =
            DependencyProperty.Register("Progress", typeof(double), typeof(WaveformControl),
                new PropertyMetadata(0.0, OnProgressChanged));

        /// <summary>
        /// 波形条宽度
        /// </summary>
        public static readonly DependencyProperty BarWidthProperty =
            DependencyProperty.Register("BarWidth", typeof(double), typeof(WaveformControl),
                new PropertyMetadata(2.0, OnAppearanceChanged));

        /// <summary>
        /// 波形条间距
        /// </summary>
        public static readonly DependencyProperty BarGapProperty =
            DependencyProperty.Register("BarGap", typeof(double), typeof(WaveformControl),
                new PropertyMetadata(1.0, OnAppearanceChanged));

        /// <summary>
        /// 音频路径
        /// </summary>
        public string AudioPath
        {
            get => (string)GetValue(AudioPathProperty);
            set => SetValue(AudioPathProperty, value);
        }

        /// <summary>
        /// 波形颜色
        /// </summary>
        public Brush WaveformColor
        {
            get => (Brush)GetValue(WaveformColorProperty);
            set => SetValue(WaveformColorProperty, value);
        }

        /// <summary>
        /// 进度颜色
        /// </summary>
        public Brush ProgressColor
        {
            get => (Brush)GetValue(ProgressColorProperty);
            set => SetValue(ProgressColorProperty, value);
        }

        /// <summary>
        /// 播放进度（0.0 ~ 1.0）
        /// </summary>
        public double Progress
        {
            get => (double)GetValue(ProgressProperty);
            set => SetValue(ProgressProperty, value);
        }

        /// <summary>
        /// 波形条宽度
        /// </summary>
        public double BarWidth
        {
            get => (double)GetValue(BarWidthProperty);
            set => SetValue(BarWidthProperty, value);
        }

        /// <summary>
        /// 波形条间距
        /// </summary>
        public double BarGap
        {
            get => (double)GetValue(BarGapProperty);
            set => SetValue(BarGapProperty, value);
        }

        /// <summary>
        /// 音频总时长（秒）
        /// </summary>
        public double AudioDuration => _audioDuration;

        /// <summary>
        /// 点击波形图时触发，参数为点击位置对应的进度比例（0.0 ~ 1.0）
        /// </summary>
        public event System.EventHandler<double>? OnSeek;

        /// <summary>
        /// 构造函数
        /// </summary>
        public WaveformControl()
        {
            // A Canvas with a null background does not receive mouse hits in its empty areas, so a
            // transparent brush lets clicks in the gaps between bars reach the seek handler.
            Background = Brushes.Transparent;
            SizeChanged += OnSizeChanged;
            MouseLeftButtonDown += OnMouseLeftButtonDown;
            Cursor = System.Windows.Input.Cursors.Hand;
        }

        private static void OnAudioPathChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is WaveformControl control)
            {
                // Loading runs synchronously on the UI thread; if the path is set before layout,
                // ActualWidth is 0 and the 50 bar fallback applies.
                control.LoadWaveform((string)e.NewValue);
            }
        }

        private static void OnAppearanceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is WaveformControl control)
            {
                control.RedrawWaveform();
            }
        }

        private static void OnProgressChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is WaveformControl control)
            {
                control.UpdateProgress();
            }
        }

        private void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Redraws the stored peaks at the new size; the bar count stays the one chosen at load
            // time.
            RedrawWaveform();
        }

        private void OnMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var position = e.GetPosition(this);
            // Example: a click at X = 150 on a 300 px wide control gives 0.5; positions past
            // either edge are clamped to 0 or 1.
            var ratio = position.X / ActualWidth;
            ratio = System.Math.Max(0, System.Math.Min(1, ratio));
            OnSeek?.Invoke(this, ratio);
        }

        /// <summary>
        /// 加载音频波形数据
        /// </summary>
        public void LoadWaveform(string filePath)
        {
            // Resetting first means a missing or unreadable file leaves no stale peaks behind and
            // the placeholder is drawn.
            _waveformData = null;
            _audioDuration = 0;

            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                RedrawWaveform();
                return;
            }

            try
            {
                using var reader = new AudioFileReader(filePath);
                _audioDuration = reader.TotalTime.TotalSeconds;

                // 读取所有采样点
                var samples = new List<float>();
                var buffer = new float[1024];
                int samplesRead;
                
                // AudioFileReader yields float samples with channels interleaved, so every
                // channel's samples end up in the same list.
                while ((samplesRead = reader.Read(buffer.AsSpan())) > 0)
                {
                    for (int i = 0; i < samplesRead; i++)
                    {
                        samples.Add(buffer[i]);
                    }
                }

                // 降采样到合适的数据点数量（与控件宽度相匹配）
                int targetCount = (int)(ActualWidth / (BarWidth + BarGap));
                // Example: width 300 with BarWidth 2 and BarGap 1 gives 100 bars; before layout
                // the width is 0, so 50 bars are used.
                if (targetCount <= 0) targetCount = 50;
                
                _waveformData = DownsampleWaveform(samples.ToArray(), targetCount);

                RedrawWaveform();
            }
            catch (System.Exception)
            {
                // Any open or decode failure falls back to the placeholder instead of throwing to
                // the caller.
                _waveformData = null;
                RedrawWaveform();
            }
        }

        /// <summary>
        /// 将波形数据降采样到目标数量
        /// </summary>
        private float[] DownsampleWaveform(float[] samples, int targetCount)
        {
            // An empty result is treated by RedrawWaveform like no data, so the placeholder is
            // shown.
            if (samples.Length == 0 || targetCount <= 0)
                return System.Array.Empty<float>();

            var result = new float[targetCount];
            // Integer division drops the leftover samples at the end. Example: 10,050 samples over
            // 100 bars gives 100 per bar, and the last 50 samples are ignored. With fewer samples
            // than bars the size becomes 1, and bars past the last sample get a peak of 0.
            int samplesPerBar = samples.Length / targetCount;

            if (samplesPerBar <= 0) samplesPerBar = 1;

            for (int i = 0; i < targetCount; i++)
            {
                int startIdx = i * samplesPerBar;
                int endIdx = System.Math.Min(startIdx + samplesPerBar, samples.Length);
                
                // 取这段采样中的最大值
                float max = 0;
                // Takes the largest absolute value in the slice, so a bar reflects peak loudness
                // whether the wave is positive or negative there; float samples usually stay
                // within -1 to 1.
                for (int j = startIdx; j < endIdx; j++)
                {
                    float absValue = System.Math.Abs(samples[j]);
                    if (absValue > max)
                        max = absValue;
                }
                
                result[i] = max;
            }

            return result;
        }

        /// <summary>
        /// 重绘波形
        /// </summary>
        public void RedrawWaveform()
        {
            Children.Clear();
            _bars.Clear();

            // The placeholder is also used while the control has no size yet.
            if (_waveformData == null || _waveformData.Length == 0 || ActualWidth <= 0 || ActualHeight <= 0)
            {
                DrawPlaceholderWaveform();
                return;
            }

            int barCount = _waveformData.Length;
            double totalBarWidth = BarWidth + BarGap;
            // Example: height 50 gives a maximum of 40 px; a peak of 0.5 gives a 20 px bar whose
            // top sits at 25 - 10 = 15.
            double maxBarHeight = ActualHeight * 0.8;
            double centerY = ActualHeight / 2;

            for (int i = 0; i < barCount; i++)
            {
                float sample = _waveformData[i];
                // The 2 px floor keeps silent sections visible as thin bars.
                double barHeight = System.Math.Max(2, sample * maxBarHeight);

                var rect = new Rectangle
                {
                    Width = BarWidth,
                    Height = barHeight,
                    RadiusX = BarWidth / 2,
                    RadiusY = BarWidth / 2,
                    Fill = WaveformColor
                };

                Canvas.SetLeft(rect, i * totalBarWidth);
                Canvas.SetTop(rect, centerY - barHeight / 2);

                Children.Add(rect);
                _bars.Add(rect);
            }

            // New bars are created in WaveformColor, so progress colouring has to be applied again
            // after every rebuild.
            UpdateProgress();
        }

        /// <summary>
        /// 绘制占位波形（无音频数据时）
        /// </summary>
        private void DrawPlaceholderWaveform()
        {
            // Fills the current width with bars; with no width yet it uses 20 bars.
            int barCount = (int)(ActualWidth / (BarWidth + BarGap));
            if (barCount <= 0) barCount = 20;

            double totalBarWidth = BarWidth + BarGap;
            double maxBarHeight = ActualHeight * 0.3;
            double centerY = ActualHeight / 2;

            // 使用固定的随机种子生成可重复的占位波形
            var random = new System.Random(42);

            for (int i = 0; i < barCount; i++)
            {
                // The fixed seed gives identical heights on every redraw, up to 30% of the height.
                // Placeholder bars keep this grey until a Progress change makes UpdateProgress
                // recolour them with WaveformColor and ProgressColor.
                double barHeight = System.Math.Max(2, random.NextDouble() * maxBarHeight);

                var rect = new Rectangle
                {
                    Width = BarWidth,
                    Height = barHeight,
                    RadiusX = BarWidth / 2,
                    RadiusY = BarWidth / 2,
                    Fill = new SolidColorBrush(Color.FromRgb(68, 68, 68))
                };

                Canvas.SetLeft(rect, i * totalBarWidth);
                Canvas.SetTop(rect, centerY - barHeight / 2);

                Children.Add(rect);
                _bars.Add(rect);
            }
        }

        /// <summary>
        /// 更新进度显示
        /// </summary>
        private void UpdateProgress()
        {
            if (_bars.Count == 0) return;

            // Truncates toward zero. Example: Progress 0.255 with 100 bars colours 25 bars. A
            // value of 1 or more colours every bar, and a negative value colours none.
            int progressBarCount = (int)(Progress * _bars.Count);
            
            for (int i = 0; i < _bars.Count; i++)
            {
                _bars[i].Fill = i < progressBarCount ? ProgressColor : WaveformColor;
            }
        }

        /// <summary>
        /// 清除波形
        /// </summary>
        public void Clear()
        {
            // Setting Progress here recolours the old bars before they are removed. AudioPath
            // keeps its value, and a dependency property runs its change callback only when the
            // new value differs. Nothing is drawn until the next RedrawWaveform.
            _waveformData = null;
            _audioDuration = 0;
            Progress = 0;
            Children.Clear();
            _bars.Clear();
        }
    }
}
