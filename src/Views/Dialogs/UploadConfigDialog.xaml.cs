/*
 * Runs a confirmation window that collects speed, gain, asset name and description before songs
 * are queued. The constructor seeds the fields and sliders while _isInitializing blocks the change
 * handlers, then calls UpdateCalculations once. After that, every slider move, preset click or
 * name edit ends in UpdateCalculations, which redraws the durations, the playback advice, the
 * change notice, the confirm label, the description and the preset selection. Callers read the
 * public properties once the window closes with DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using SelreVia.Services.Roblox;

namespace SelreVia.Views.Dialogs
{
    public partial class UploadConfigDialog : Window
    {
        public string RobloxName => TxtRobloxName.Text.Trim();
        public string Description => TxtDescription.Text.Trim();
        /// <summary>
        /// Falls back to the starting value when the slider does not exist yet, and rounds to two
        /// decimals.
        /// </summary>
        public double SpeedMultiplier => SliderSpeed != null ? Math.Round(SliderSpeed.Value, 2) : _initialSpeed;
        public double GainDb => SliderGain != null ? Math.Round(SliderGain.Value, 1) : _initialGain;

        public bool HasPreprocessingChanged
        {
            get
            {
                // Speed tolerance 0.05 is below the slider's 0.1 snap and gain tolerance 0.2 is
                // below its 0.5 snap, so any single step counts: initial 2.3 with the slider at
                // 2.4 gives 0.1 > 0.05, so the settings count as changed.
                return Math.Abs(SpeedMultiplier - _initialSpeed) > 0.05 || Math.Abs(GainDb - _initialGain) > 0.2;
            }
        }

        private readonly double _originalSec;
        private readonly double _initialSpeed;
        private readonly double _initialGain;
        private readonly string _songTitle;
        private readonly bool _isBatchMode;
        /// <summary>
        /// True from before InitializeComponent, so ValueChanged events raised while the XAML
        /// builds the sliders (such as Value being coerced up to Minimum 1.0) skip
        /// UpdateCalculations while later controls are still null.
        /// </summary>
        private bool _isInitializing = true;
        private readonly List<string> _batchTrackNames = new();

        public UploadConfigDialog(
            string songName,
            double originalSec,
            double processedSec,
            double speed,
            double gainDb,
            string accountName,
            string targetName,
            bool isBatchMode = false,
            List<string>? batchTrackNames = null,
            string? permissionInfo = null)
        {
            InitializeComponent();
            Loaded += Dialog_Loaded;

            _isBatchMode = isBatchMode;
            if (batchTrackNames != null) _batchTrackNames.AddRange(batchTrackNames);

            _songTitle = songName;
            // Non-positive inputs fall back to 180 seconds and 2.3x, so the duration math never
            // divides by zero; gain takes any value.
            _originalSec = originalSec > 0 ? originalSec : 180;
            _initialSpeed = speed > 0 ? speed : 2.3;
            _initialGain = gainDb;

            if (_isBatchMode)
            {
                // With five names this shows the first three followed by ", +2 lainnya".
                var namesSummary = string.Join(", ", _batchTrackNames.Take(3));
                if (_batchTrackNames.Count > 3) namesSummary += $", +{_batchTrackNames.Count - 3} lainnya";

                TxtSongName.Text = $"{_batchTrackNames.Count} Lagu Terpilih: {namesSummary}";
                TxtRobloxName.Text = "(Nama asli masing-masing lagu dipertahankan)";
                TxtRobloxName.IsEnabled = false;
            }
            else
            {
                TxtSongName.Text = songName;
                TxtRobloxName.Text = MetadataSanitizer.SanitizeRobloxName(songName);
            }

            var permissionLabel = !string.IsNullOrWhiteSpace(permissionInfo)
                ? permissionInfo
                : "Default (Universe UNIVERSE_ID)";

            TxtAccount.Text = "Akun: " + accountName;
            TxtTarget.Text = $"Target: {targetName} (Izin akses: {permissionLabel})";
            // The slider clamps to 1.0–3.0 and snaps to 0.1, so an initial speed of 3.5 shows as
            // 3.0, and HasPreprocessingChanged reports a change at once (difference 0.5).
            SliderSpeed.Value = _initialSpeed;
            SliderGain.Value = _initialGain;

            // The handlers are enabled only after both sliders hold their starting values; this
            // single call then draws every derived text.
            _isInitializing = false;
            UpdateCalculations();
        }

        private void Dialog_Loaded(object sender, RoutedEventArgs e)
        {
            DialogRoot.Opacity = 0;
            var easing = new CubicEase { EasingMode = EasingMode.EaseOut };

            // Fades in over 160 ms while scaling up from 97% about the centre set by
            // RenderTransformOrigin.
            DialogRoot.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(160))
            {
                EasingFunction = easing
            });
            RootScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(0.97, 1, TimeSpan.FromMilliseconds(160))
            {
                EasingFunction = easing
            });
            RootScale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(0.97, 1, TimeSpan.FromMilliseconds(160))
            {
                EasingFunction = easing
            });
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // Setting DialogResult needs the window to be shown with ShowDialog; the caller
                // then sees false, as with Cancel.
                DialogResult = false;
                Close();
            }
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, hence the check.
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }

        /// <summary>
        /// Each preset pairs a higher speed with a lower gain, from 2.1x/-3.5 dB to 2.9x/-6.0 dB.
        /// </summary>
        private void Preset_Slow_Click(object sender, RoutedEventArgs e) => ApplyPreset(2.1, -3.5);
        private void Preset_Default_Click(object sender, RoutedEventArgs e) => ApplyPreset(2.3, -4.0);
        private void Preset_Fast_Click(object sender, RoutedEventArgs e) => ApplyPreset(2.5, -4.5);
        private void Preset_Faster_Click(object sender, RoutedEventArgs e) => ApplyPreset(2.7, -5.0);
        private void Preset_Ultra_Click(object sender, RoutedEventArgs e) => ApplyPreset(2.9, -6.0);

        private void ApplyPreset(double speed, double gain)
        {
            SliderSpeed.Value = speed;
            SliderGain.Value = gain;
            // Called explicitly because the sliders raise no ValueChanged when the preset equals
            // the current values, yet the radio buttons still need resyncing.
            UpdateCalculations();
        }

        private void SliderSpeed_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isInitializing) return;
            UpdateCalculations();
        }

        private void SliderGain_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isInitializing) return;
            UpdateCalculations();
        }

        private void TxtRobloxName_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Mirrors a non-blank trimmed name into the header; clearing the box leaves the last
            // non-blank name shown. The description is then rebuilt from the new name.
            if (_isInitializing || _isBatchMode) return;

            if (TxtSongName != null && !string.IsNullOrWhiteSpace(TxtRobloxName.Text))
            {
                TxtSongName.Text = TxtRobloxName.Text.Trim();
            }
            UpdateCalculations();
        }

        private void UpdateCalculations()
        {
            var speed = SliderSpeed.Value;
            var gain = SliderGain.Value;

            TxtSpeedValue.Text = $"{speed:0.0}x";
            TxtGainValue.Text = $"{gain:+0.0;-0.0;0.0} dB";

            // 180 s at 2.3x gives about 78.3 s, shown as 01:18; the mm\:ss format drops whole
            // hours.
            double expectedNewSec = _originalSec / speed;
            TxtDurations.Text = $"Asli: {TimeSpan.FromSeconds(_originalSec):mm\\:ss} → Baru ({speed:0.0}x): {TimeSpan.FromSeconds(expectedNewSec):mm\\:ss}";

            // The reciprocal of the speed, to three places: 2.3x gives 0.435, always written with
            // a dot whatever the culture.
            double studioPlaybackSpeed = Math.Round(1.0 / speed, 3);
            TxtRobloxSpeedAdvice.Text = $"Studio PlaybackSpeed = {studioPlaybackSpeed.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture)}";

            if (HasPreprocessingChanged)
            {
                TxtConfigDiffNotice.Text = $"Berubah dari awal ({_initialSpeed:0.0}x -> {speed:0.0}x)";
                TxtConfigDiffNotice.Foreground = (Brush)FindResource("BrushAccent");
                BtnConfirm.Content = "Re-process & Enqueue";
            }
            else
            {
                TxtConfigDiffNotice.Text = "Konfigurasi Sesuai Awal";
                TxtConfigDiffNotice.Foreground = (Brush)FindResource("BrushTextMuted");
                BtnConfirm.Content = "Confirm & Enqueue";
            }

            if (_isBatchMode)
            {
                // Rewrites the placeholder on every call; TextChanged ignores it because the batch
                // check returns first.
                TxtRobloxName.Text = "(Nama asli masing-masing lagu dipertahankan)";
                TxtDescription.Text = $"Processed via SelreVia Workstation ({speed:0.0}x, {gain:+0;-0;0}dB) — diterapkan ke masing-masing {_batchTrackNames.Count} lagu.";
            }
            else
            {
                // Rebuilds the description from the current name and settings on every call,
                // replacing any text typed into the description box; a blank name falls back to
                // the original song title.
                var cleanName = !string.IsNullOrWhiteSpace(TxtRobloxName?.Text) ? TxtRobloxName.Text.Trim() : _songTitle;
                TxtDescription.Text = MetadataSanitizer.SanitizeDescription(cleanName, $"{speed:0.0}x, {gain:+0;-0;0}dB");
            }

            SyncPresetRadioButtons(speed);
        }

        private void SyncPresetRadioButtons(double speed)
        {
            // Checks only the preset whose speed lies within 0.05 of the slider, so values such as
            // 2.2 leave every preset unchecked.
            if (RadioPresetSlow != null) RadioPresetSlow.IsChecked = Math.Abs(speed - 2.1) < 0.05;
            if (RadioPresetDefault != null) RadioPresetDefault.IsChecked = Math.Abs(speed - 2.3) < 0.05;
            if (RadioPresetFast != null) RadioPresetFast.IsChecked = Math.Abs(speed - 2.5) < 0.05;
            if (RadioPresetFaster != null) RadioPresetFaster.IsChecked = Math.Abs(speed - 2.7) < 0.05;
            if (RadioPresetUltra != null) RadioPresetUltra.IsChecked = Math.Abs(speed - 2.9) < 0.05;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            // Batch mode skips this check because the disabled name box only holds placeholder
            // text.
            if (!_isBatchMode && string.IsNullOrWhiteSpace(TxtRobloxName.Text))
            {
                MessageBox.Show(
                    "Mohon masukkan nama aset Roblox yang valid.",
                    "Metadata Tidak Lengkap",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            DialogResult = true;
            Close();
        }
    }
}
