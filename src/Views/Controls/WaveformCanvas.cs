/*
 * Draws a seekable audio waveform strip and turns left-button clicks and drags into playback
 * positions. Peaks, duration, brushes and size feed a cached layer holding the background, bars
 * and time ruler, which is rebuilt only when a flag set by property callbacks and size changes is
 * raised. Each render draws that cached layer, then the unplayed bars, then the played bars
 * clipped at the playhead, then a hover line and the playhead itself. Mouse handlers write
 * PlayheadSeconds, raise SeekRequested and request a redraw, sharing a drag flag and a hover
 * position with the render pass.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;

namespace SelreVia.Views.Controls
{
    public class WaveformCanvas : Canvas
    {
        public static readonly DependencyProperty PeaksProperty = DependencyProperty.Register(nameof(Peaks), typeof(List<float>), typeof(WaveformCanvas),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, OnStaticVisualChanged));

        /// <summary>
        /// One normalized amplitude per bar, spread evenly across the full width; null or empty
        /// shows the placeholder pattern instead.
        /// </summary>
        public List<float>? Peaks
        {
            get => (List<float>?)GetValue(PeaksProperty);
            set => SetValue(PeaksProperty, value);
        }

        /// <summary>
        /// Plain alias of Peaks: reading or writing it goes through the same dependency property.
        /// </summary>
        public List<float>? OriginalPeaks
        {
            get => Peaks;
            set => Peaks = value;
        }

        public static readonly DependencyProperty DurationSecondsProperty = DependencyProperty.Register(nameof(DurationSeconds), typeof(double), typeof(WaveformCanvas),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender, OnStaticVisualChanged));

        public double DurationSeconds
        {
            get => (double)GetValue(DurationSecondsProperty);
            set => SetValue(DurationSecondsProperty, value);
        }

        /// <summary>
        /// Has no change callback, so moving the playhead only re-renders and never rebuilds the
        /// cached bars; it binds two-way by default, so seeks from the mouse flow back to a bound
        /// source.
        /// </summary>
        public static readonly DependencyProperty PlayheadSecondsProperty = DependencyProperty.Register(nameof(PlayheadSeconds), typeof(double), typeof(WaveformCanvas),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public double PlayheadSeconds
        {
            get => (double)GetValue(PlayheadSecondsProperty);
            set => SetValue(PlayheadSecondsProperty, value);
        }

        /// <summary>
        /// Raised with the target time in seconds on every click and on every mouse move while
        /// dragging, right after PlayheadSeconds is set.
        /// </summary>
        public event Action<double>? SeekRequested;

        public static readonly DependencyProperty PlayedBrushProperty = DependencyProperty.Register(nameof(PlayedBrush), typeof(Brush), typeof(WaveformCanvas),
            new FrameworkPropertyMetadata(new SolidColorBrush(Color.FromRgb(229, 169, 60)), FrameworkPropertyMetadataOptions.AffectsRender, OnStaticVisualChanged));

        public Brush PlayedBrush
        {
            get => (Brush)GetValue(PlayedBrushProperty);
            set => SetValue(PlayedBrushProperty, value);
        }

        public static readonly DependencyProperty UnplayedBrushProperty = DependencyProperty.Register(nameof(UnplayedBrush), typeof(Brush), typeof(WaveformCanvas),
            new FrameworkPropertyMetadata(new SolidColorBrush(Color.FromArgb(60, 229, 169, 60)), FrameworkPropertyMetadataOptions.AffectsRender, OnStaticVisualChanged));

        public Brush UnplayedBrush
        {
            get => (Brush)GetValue(UnplayedBrushProperty);
            set => SetValue(UnplayedBrushProperty, value);
        }

        /// <summary>
        /// Its callback only drops the cached playhead pen, because this brush is not part of the
        /// cached static layer.
        /// </summary>
        public static readonly DependencyProperty PlayheadBrushProperty = DependencyProperty.Register(nameof(PlayheadBrush), typeof(Brush), typeof(WaveformCanvas),
            new FrameworkPropertyMetadata(new SolidColorBrush(Colors.White), FrameworkPropertyMetadataOptions.AffectsRender, OnPlayheadBrushChanged));

        public Brush PlayheadBrush
        {
            get => (Brush)GetValue(PlayheadBrushProperty);
            set => SetValue(PlayheadBrushProperty, value);
        }

        private static readonly Brush DefaultBgBrush = new SolidColorBrush(Color.FromRgb(9, 11, 16));
        private static readonly Pen ContainerBorderPen = new Pen(new SolidColorBrush(Color.FromRgb(37, 44, 61)), 1);
        private static readonly Pen RulerLinePen = new Pen(new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)), 1);
        private static readonly Pen TickPen = new Pen(new SolidColorBrush(Color.FromArgb(100, 148, 163, 184)), 1);
        private static readonly Brush RulerTextBrush = new SolidColorBrush(Color.FromRgb(148, 163, 184));
        private static readonly Brush HoverLineBrush = new SolidColorBrush(Color.FromArgb(80, 255, 255, 255));
        private static readonly Pen HoverPen = new Pen(HoverLineBrush, 1);
        private static readonly Typeface RulerTypeface = new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);

        /// <summary>
        /// Frozen resources cannot be modified afterwards, so every instance can share them without
        /// WPF tracking them for changes.
        /// </summary>
        static WaveformCanvas()
        {
            DefaultBgBrush.Freeze();
            ContainerBorderPen.Freeze();
            RulerLinePen.Freeze();
            TickPen.Freeze();
            RulerTextBrush.Freeze();
            HoverLineBrush.Freeze();
            HoverPen.Freeze();
        }

        private bool _isDraggingSeek = false;

        /// <summary>
        /// Horizontal mouse position in control coordinates; -1 means the pointer is outside and no
        /// hover line is drawn.
        /// </summary>
        private double _hoverX = -1;

        // Caching structures
        private bool _staticCacheDirty = true;
        /// <summary>
        /// Size the caches were built for; EnsureStaticCache compares them against the current size
        /// with a 0.1 px tolerance.
        /// </summary>
        private double _cachedWidth;
        private double _cachedHeight;
        private DrawingGroup? _staticLayerCache;
        private DrawingGroup? _unplayedBarsCache;
        private DrawingGroup? _playedBarsCache;
        private Pen? _cachedPlayheadPen;

        // Rendering constants
        private const double WaveformTop = 8;
        private const double RulerHeight = 22;

        /// <summary>
        /// ClipToBounds cuts off anything drawn past the edges, such as half of the playhead knob
        /// when it sits at x = 0.
        /// </summary>
        public WaveformCanvas()
        {
            ClipToBounds = true;
            Focusable = true;
            Cursor = Cursors.Hand;
        }

        /// <summary>
        /// Only marks the cache stale; AffectsRender on the same properties schedules the render
        /// that rebuilds it.
        /// </summary>
        private static void OnStaticVisualChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is WaveformCanvas canvas)
            {
                canvas._staticCacheDirty = true;
            }
        }

        private static void OnPlayheadBrushChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is WaveformCanvas canvas)
            {
                canvas._cachedPlayheadPen = null;
            }
        }

        /// <summary>
        /// Resizing makes bar widths and ruler positions stale, so the next render rebuilds them.
        /// </summary>
        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            _staticCacheDirty = true;
        }

        /// <summary>
        /// Rebuilds the background, ruler and both bar layers when the dirty flag is set, no cache
        /// exists yet, or the size differs by 0.1 px or more; otherwise it returns at once.
        /// </summary>
        private void EnsureStaticCache(double w, double h)
        {
            if (!_staticCacheDirty && _staticLayerCache != null && Math.Abs(_cachedWidth - w) < 0.1 && Math.Abs(_cachedHeight - h) < 0.1)
            {
                return;
            }

            _cachedWidth = w;
            _cachedHeight = h;
            _staticCacheDirty = false;

            // Duration is floored at 0.1 s so the ruler division cannot divide by zero; with no
            // audio, the tick loop then draws a single "0:00" tick and stops.
            double duration = Math.Max(0.1, DurationSeconds);
            // For h = 100, waveHeight = max(16, 100 - 8 - 22) = 70 and centerY = 8 + 35 = 43.
            double waveHeight = Math.Max(16, h - WaveformTop - RulerHeight);
            double centerY = WaveformTop + waveHeight / 2;
            double dpiScale = VisualTreeHelper.GetDpi(this).PixelsPerDip;

            var staticGroup = new DrawingGroup();
            using (var dc = staticGroup.Open())
            {
                // Background rounded rectangle
                dc.DrawRoundedRectangle(DefaultBgBrush, ContainerBorderPen, new Rect(0, 0, w, h), 6, 6);

                var peaks = Peaks;
                double slotWidth, barWidth;
                int count;
                double currentX, barH, barTop;

                if (peaks == null || peaks.Count == 0)
                {
                    // Placeholder bars take about 8 px each with at least 20: for w = 400, count =
                    // 50, slot = 8 and bar width = 6. The sine keeps each amplitude between 0.15
                    // and 0.30.
                    count = Math.Max(20, (int)(w / 8.0));
                    slotWidth = w / count;
                    barWidth = Math.Max(2, slotWidth - 2);

                    for (int i = 0; i < count; i++)
                    {
                        currentX = i * slotWidth;
                        double amp = 0.15 + 0.15 * Math.Abs(Math.Sin(i * 0.2));
                        barH = Math.Max(3, amp * (waveHeight / 2 - 6) * 2);
                        barTop = centerY - barH / 2;

                        // Draw as rounded rect (purely DrawingContext, no UIElement)
                        dc.DrawRoundedRectangle(UnplayedBrush, null, new Rect(currentX, barTop, barWidth, barH), 1.5, 1.5);
                    }

                    // The notice is centered both ways on the wave's center line, over the
                    // placeholder bars.
                    var waitingText = new FormattedText("Waiting for audio stream...", System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, RulerTypeface, 11, RulerTextBrush, dpiScale);
                    dc.DrawText(waitingText, new Point((w - waitingText.Width) / 2, centerY - waitingText.Height / 2));
                }

                // Draw Time Ruler
                double rulerTop = WaveformTop + waveHeight + 2;
                dc.DrawLine(RulerLinePen, new Point(0, rulerTop), new Point(w, rulerTop));

                int majorStep;
                // The tick spacing grows with length so labels stay readable: for 200 s the step
                // is 30, giving ticks at 0, 30, ..., 180.
                if (duration <= 30) majorStep = 5;
                else if (duration <= 90) majorStep = 15;
                else if (duration <= 300) majorStep = 30;
                else if (duration <= 600) majorStep = 60;
                else if (duration <= 1800) majorStep = 120;
                else majorStep = 300;

                double time = 0;
                while (time <= duration)
                {
                    // Each tick's x is proportional to its time: for w = 700 and 200 s, the 180 s
                    // tick lands at 180 / 200 * 700 = 630.
                    double tx = (time / duration) * w;
                    dc.DrawLine(TickPen, new Point(tx, rulerTop), new Point(tx, rulerTop + 4));

                    var label = new FormattedText(FormatTimeLabel(time), System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, RulerTypeface, 10, RulerTextBrush, dpiScale);
                    double lx = tx - label.Width / 2;
                    // Labels are shifted to stay at least 2 px inside both edges, so the "0:00"
                    // label under the first tick is not cut in half.
                    if (lx < 2) lx = 2;
                    if (lx + label.Width > w - 2) lx = w - label.Width - 2;
                    dc.DrawText(label, new Point(lx, rulerTop + 5));
                    time += majorStep;
                }
            }

            // Freeze for perfect GPU sharing
            if (staticGroup.CanFreeze) staticGroup.Freeze();
            // This layer holds only the background, any placeholder bars and the ruler; real bars
            // go into the two groups built below.
            _staticLayerCache = staticGroup;

            // Real bars are cached in two layers, one for played and one for unplayed bars
            var peaksList = Peaks;
            // Both bar groups use identical rectangles and differ only in brush, so OnRender can
            // show progress by clipping the played group without recomputing any geometry.
            if (peaksList != null && peaksList.Count > 0)
            {
                double innerGap = 1.5;
                double slotWidth = w / peaksList.Count;
                // Bars are never narrower than 2 px, however many peaks share the width.
                double barWidth = Math.Max(2, slotWidth - innerGap);
                // Peaks are clamped to [0.04, 1], so silence still shows a sliver. With waveHeight
                // 70, the maximum half-height is 33, and a peak of 0.5 gives a 33 px bar centered
                // on centerY.
                double maxHalfBarHeight = (waveHeight / 2) - 2;

                var unplayedGroup = new DrawingGroup();
                var playedGroup = new DrawingGroup();

                using (var dcUnplayed = unplayedGroup.Open())
                using (var dcPlayed = playedGroup.Open())
                {
                    for (int i = 0; i < peaksList.Count; i++)
                    {
                        double x = i * slotWidth;
                        double amp = Math.Clamp(peaksList[i], 0.04f, 1.0f);
                        double barH = Math.Max(3, amp * maxHalfBarHeight * 2);
                        double yBarTop = centerY - barH / 2;
                        var rect = new Rect(x, yBarTop, barWidth, barH);

                        dcUnplayed.DrawRoundedRectangle(UnplayedBrush, null, rect, 1.5, 1.5);
                        dcPlayed.DrawRoundedRectangle(PlayedBrush, null, rect, 1.5, 1.5);
                    }
                }

                if (unplayedGroup.CanFreeze) unplayedGroup.Freeze();
                if (playedGroup.CanFreeze) playedGroup.Freeze();

                _unplayedBarsCache = unplayedGroup;
                _playedBarsCache = playedGroup;
            }
            else
            {
                // With no peaks the bar caches are cleared, so a render after unloading draws only
                // the placeholder layer.
                _unplayedBarsCache = null;
                _playedBarsCache = null;
            }
        }

        /// <summary>
        /// Draws in a fixed order so later items sit on top: cached layer, unplayed bars, played
        /// bars up to the playhead, hover line, then the playhead.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            double w = ActualWidth;
            double h = ActualHeight;
            // Very small sizes draw nothing and never build the caches.
            if (w <= 10 || h <= 20) return;

            EnsureStaticCache(w, h);

            if (_staticLayerCache != null)
            {
                dc.DrawDrawing(_staticLayerCache);
            }

            double duration = Math.Max(0.1, DurationSeconds);
            // Progress stays in [0, 1] even if the playhead exceeds the duration: 45 s of 180 s on
            // w = 600 gives 0.25, so drawX = 150.
            double progress = DurationSeconds > 0 ? Math.Clamp(PlayheadSeconds / duration, 0, 1) : 0;
            double drawX = progress * w;

            if (_unplayedBarsCache != null && _playedBarsCache != null)
            {
                // Draw unplayed bars in full
                dc.DrawDrawing(_unplayedBarsCache);

                // Clip played bars up to playhead
                if (drawX > 0.5)
                {
                    dc.PushClip(new RectangleGeometry(new Rect(0, 0, drawX, h)));
                    dc.DrawDrawing(_playedBarsCache);
                    dc.Pop();
                }
            }

            // Draw hover line
            double waveHeight = Math.Max(16, h - WaveformTop - RulerHeight);

            // The hover line is hidden while dragging, since the playhead already follows the
            // pointer.
            if (_hoverX >= 0 && _hoverX <= w && !_isDraggingSeek)
            {
                dc.DrawLine(HoverPen, new Point(_hoverX, WaveformTop), new Point(_hoverX, WaveformTop + waveHeight));
            }

            // Draw playhead over everything
            if (DurationSeconds > 0)
            {
                // The pen is built lazily and reused until PlayheadBrush changes and its callback
                // clears it.
                if (_cachedPlayheadPen == null)
                {
                    _cachedPlayheadPen = new Pen(PlayheadBrush, 2);
                    if (_cachedPlayheadPen.CanFreeze) _cachedPlayheadPen.Freeze();
                }

                dc.DrawLine(_cachedPlayheadPen, new Point(drawX, WaveformTop - 2), new Point(drawX, WaveformTop + waveHeight + 2));
                // The 7 by 7 knob is centered on drawX and sits just above the waveform's top
                // edge.
                dc.DrawRoundedRectangle(PlayheadBrush, null, new Rect(drawX - 3.5, WaveformTop - 4, 7, 7), 2, 2);
            }
        }

        /// <summary>
        /// Minutes are not padded unless hours are shown: 75 s gives "1:15" and 3725 s gives
        /// "1:02:05".
        /// </summary>
        private static string FormatTimeLabel(double sec)
        {
            var t = TimeSpan.FromSeconds(sec);
            if (t.TotalHours >= 1) return $"{(int)t.TotalHours}:{t.Minutes:D2}:{t.Seconds:D2}";
            return $"{t.Minutes}:{t.Seconds:D2}";
        }

        /// <summary>
        /// Clicks are ignored until a duration is known. Capturing the mouse keeps move and
        /// button-up events arriving even when the pointer leaves the control during a drag.
        /// </summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            if (DurationSeconds <= 0) return;

            CaptureMouse();
            _isDraggingSeek = true;

            var pos = e.GetPosition(this);
            // The x position maps linearly to time: x = 150 on a 600 px strip with 180 s gives 45
            // s. Clamping keeps positions left or right of the control at 0 or the full duration.
            double targetSec = Math.Clamp(pos.X / ActualWidth, 0, 1) * DurationSeconds;
            PlayheadSeconds = targetSec;
            SeekRequested?.Invoke(targetSec);
            InvalidateVisual();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            var pos = e.GetPosition(this);
            // The hover position is updated on every move, even outside a drag, so the hover line
            // follows the pointer.
            _hoverX = pos.X;
            
            // While dragging, every move both updates the playhead and raises SeekRequested, so
            // listeners get a stream of positions rather than one final value.
            if (_isDraggingSeek && DurationSeconds > 0)
            {
                double targetSec = Math.Clamp(pos.X / ActualWidth, 0, 1) * DurationSeconds;
                PlayheadSeconds = targetSec;
                SeekRequested?.Invoke(targetSec);
            }

            InvalidateVisual();
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            // Only a drag that started here ends here, so a button-up after a press elsewhere
            // leaves capture untouched; the redraw brings the hover line back.
            if (_isDraggingSeek)
            {
                _isDraggingSeek = false;
                ReleaseMouseCapture();
                InvalidateVisual();
            }
        }

        /// <summary>
        /// Capture taken away mid-drag (another window, a dialog) ends the drag, since the
        /// button-up will not arrive here.
        /// </summary>
        protected override void OnLostMouseCapture(MouseEventArgs e)
        {
            base.OnLostMouseCapture(e);
            _isDraggingSeek = false;
            InvalidateVisual();
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            _hoverX = -1;
            // While dragging the hover line is hidden anyway, so no redraw is needed when the
            // pointer leaves.
            if (!_isDraggingSeek)
            {
                InvalidateVisual();
            }
        }
    }
}
