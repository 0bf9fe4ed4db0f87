/*
 * Shows and changes the licence state held by LicenseService.Instance. RefreshUiFromCurrentLicense
 * paints the HWID, badge, tier summary and masked token from CurrentLicense. Each server action
 * (trial, token, refresh) runs the same sequence: SetBusy(true), await the service, repaint,
 * colour the feedback, then SetBusy(false). The package radio buttons store their Tag in
 * _selectedPackage, and UpdateDiscordTemplate combines it with the HWID into an order message the
 * user can copy.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using SelreVia.Services.Licensing;

namespace SelreVia.Views.Dialogs
{
    /// <summary>
    /// Dialog premium untuk manajemen lisensi SelreVia.
    /// </summary>
    public partial class LicenseDialog : Window
    {
        /// <summary>
        /// Set by SetBusy; each async handler returns at once while it is true, so a double click
        /// can't start a second request.
        /// </summary>
        private bool _isBusy = false;
        /// <summary>
        /// Matches the Tag of the radio button checked in XAML, so the first template agrees with
        /// the visible selection even if no Checked event reaches Package_Checked.
        /// </summary>
        private string _selectedPackage = "Starter Pack - 25 Lagu (Rp 25.000)";

        public LicenseDialog()
        {
            InitializeComponent();
            Loaded += LicenseDialog_Loaded;
            
            // Refresh UI dari state lisensi dan HWID saat ini
            RefreshUiFromCurrentLicense();
            UpdateDiscordTemplate();
        }

        private void LicenseDialog_Loaded(object sender, RoutedEventArgs e)
        {
            // Fade In animasi latar belakang dialog
            DialogRoot.Opacity = 0;
            DoubleAnimation fadeInAnim = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromMilliseconds(180),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            DoubleAnimation scaleXAnim = new DoubleAnimation
            {
                From = 0.96,
                To = 1.0,
                Duration = TimeSpan.FromMilliseconds(180),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            DoubleAnimation scaleYAnim = new DoubleAnimation
            {
                From = 0.96,
                To = 1.0,
                Duration = TimeSpan.FromMilliseconds(180),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };

            DialogRoot.BeginAnimation(OpacityProperty, fadeInAnim);
            RootScale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleXAnim);
            RootScale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleYAnim);
        }

        private void RefreshUiFromCurrentLicense()
        {
            var license = LicenseService.Instance.CurrentLicense;
            // The HWID stored in the licence wins; a freshly computed one is shown only when the
            // stored value is blank.
            string hwid = string.IsNullOrWhiteSpace(license.Hwid) ? HwidService.GetHwid() : license.Hwid;
            
            TxtHwid.Text = hwid;
            TxtDiscordTarget.Text = "Kirim HWID Anda ke Discord Fenvidex Admin (ID: 000000000000000000) untuk mendapatkan Token.";

            TxtStatusBadge.Text = license.HeaderBadgeText;
            TxtTokenMask.Text = $"Token aktif: {license.MaskedToken}";

            // Active licences get a green badge, built from a new dark-green brush plus
            // BrushGreen; others use the accent brushes. FindResource throws if a key is in
            // neither the window's nor the application's resources.
            if (license.IsActive)
            {
                StatusBadgeBorder.Background = new SolidColorBrush(Color.FromRgb(11, 34, 26));
                StatusBadgeBorder.BorderBrush = (Brush)FindResource("BrushGreen");
                TxtStatusBadge.Foreground = (Brush)FindResource("BrushGreen");
                // Lifetime shows the unlimited text; other tiers show a count, e.g. RemainingSongs
                // 22 and MaxSongs 25 give "22 dari 25 lagu tersisa".
                TxtTierSummary.Text = license.Tier == Models.LicenseTier.Lifetime
                    ? "Lisensi Permanen (Lifetime) aktif. Upload & pemrosesan tidak terbatas."
                    : $"{license.TierDisplay} aktif: {license.RemainingSongs} dari {license.MaxSongs} lagu tersisa.";
            }
            else
            {
                StatusBadgeBorder.Background = (Brush)FindResource("BrushAccentMuted");
                StatusBadgeBorder.BorderBrush = (Brush)FindResource("BrushAccent");
                TxtStatusBadge.Foreground = (Brush)FindResource("BrushAccent");
                // A blank Message falls back to the trial-or-token prompt.
                TxtTierSummary.Text = string.IsNullOrWhiteSpace(license.Message)
                    ? "Silakan klaim Trial Gratis (3 lagu) atau masukkan Token Lisensi."
                    : license.Message;
            }
        }

        private void UpdateDiscordTemplate()
        {
            // The guard covers calls made before the template box exists; the constructor's call
            // comes after InitializeComponent and fills the first text. Unlike
            // RefreshUiFromCurrentLicense, this always takes the HWID from HwidService rather than
            // the stored licence.
            if (TxtDiscordTemplate == null) return;
            string hwid = HwidService.GetHwid();
            TxtDiscordTemplate.Text = LicenseConfig.BuildDiscordOrderTemplate(hwid, _selectedPackage);
        }

        private void Package_Checked(object sender, RoutedEventArgs e)
        {
            // Only radio buttons with a string Tag change the package, and the Tag text goes
            // verbatim into the order template.
            if (sender is System.Windows.Controls.RadioButton rb && rb.Tag is string pack)
            {
                _selectedPackage = pack;
                UpdateDiscordTemplate();
            }
        }

        /// <summary>
        /// Disables the three server buttons together; the copy, link and close buttons stay
        /// usable. A null feedback leaves the current message in place.
        /// </summary>
        private void SetBusy(bool busy, string? feedback = null)
        {
            _isBusy = busy;
            BtnActivateToken.IsEnabled = !busy;
            BtnClaimTrial.IsEnabled = !busy;
            BtnRefresh.IsEnabled = !busy;
            if (feedback != null)
            {
                TxtActionFeedback.Text = feedback;
            }
        }

        private async void ClaimTrial_Click(object sender, RoutedEventArgs e)
        {
            if (_isBusy) return;
            SetBusy(true, "Menghubungi server untuk mengklaim Trial...");
            // The await resumes on the UI thread, so the controls below can be touched directly.
            // The repaint runs whatever the outcome, and the colour is set before the message so
            // the message appears green or red.
            var (success, msg) = await LicenseService.Instance.ClaimTrialAsync();
            RefreshUiFromCurrentLicense();
            TxtActionFeedback.Foreground = (Brush)FindResource(success ? "BrushGreen" : "BrushRed");
            SetBusy(false, msg);
        }

        private async void ActivateToken_Click(object sender, RoutedEventArgs e)
        {
            if (_isBusy) return;
            SetBusy(true, "Memverifikasi token dan HWID ke server...");
            // The token text is passed exactly as typed, with no trimming here.
            var (success, msg) = await LicenseService.Instance.ActivateTokenAsync(TxtTokenInput.Text);
            RefreshUiFromCurrentLicense();
            TxtActionFeedback.Foreground = (Brush)FindResource(success ? "BrushGreen" : "BrushRed");
            SetBusy(false, msg);

            // The input is kept on failure so the user can correct the token.
            if (success)
            {
                TxtTokenInput.Clear();
            }
        }

        private async void RefreshStatus_Click(object sender, RoutedEventArgs e)
        {
            if (_isBusy) return;
            SetBusy(true, "Menyinkronkan status lisensi...");
            var (success, msg) = await LicenseService.Instance.RefreshFromServerAsync();
            RefreshUiFromCurrentLicense();
            // A failed sync is shown in amber rather than red.
            TxtActionFeedback.Foreground = (Brush)FindResource(success ? "BrushGreen" : "BrushAmber");
            SetBusy(false, msg);
        }

        private void CopyHwid_Click(object sender, RoutedEventArgs e)
        {
            Clipboard.SetText(TxtHwid.Text);
            // Nothing resets this label, so it stays "Tersalin!" while the dialog is open; the
            // template label below behaves the same way.
            TxtCopyHwidLabel.Text = "Tersalin!";
        }

        private void CopyTemplate_Click(object sender, RoutedEventArgs e)
        {
            Clipboard.SetText(TxtDiscordTemplate.Text);
            TxtCopyTemplateLabel.Text = "Template Tersalin!";
        }

        private void OpenDiscord_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Under .NET, UseShellExecute must be true for a URL to open in the default
                // browser; a failure shows as an information box instead of propagating.
                Process.Start(new ProcessStartInfo
                {
                    FileName = LicenseConfig.DiscordProfileUrl,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Gagal membuka browser: {ex.Message}", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Any Enter that reaches the window closes it; Enter never triggers activation, so a
            // token must be submitted with the button.
            if (e.Key == Key.Enter)
            {
                Close();
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
