/*
 * Hosts the batch link import view model in a borderless window. The constructor binds the view
 * model as DataContext and wires its RequestClose and RequestOpenLicenseDialog events. The Loaded
 * handler plays a short fade-and-scale entrance, and the radio click handlers push the chosen
 * speed preset into the view model. Only the view model's close request sets DialogResult to true;
 * the ✕ button, the Tutup button and Enter all close with it unset.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using SelreVia.ViewModels;

namespace SelreVia.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for BatchUrlImportDialog.xaml
    /// </summary>
    public partial class BatchUrlImportDialog : Window
    {
        public BatchUrlImportViewModel ViewModel { get; }

        public BatchUrlImportDialog(BatchUrlImportViewModel viewModel)
        {
            InitializeComponent();
            ViewModel = viewModel;
            // DataContext must be the view model for the XAML bindings to resolve, and
            // InitializeComponent has already built the tree they attach to.
            DataContext = viewModel;

            // Effect immersive animation fade in
            this.Loaded += Dialog_Loaded;

            // Langganan event RequestClose dan RequestOpenLicenseDialog di ViewModel
            ViewModel.RequestClose += () =>
            {
                // Setting DialogResult needs the window to have been opened with ShowDialog, and
                // it makes that call return true; every other close path returns false.
                this.DialogResult = true;
                this.Close();
            };

            ViewModel.RequestOpenLicenseDialog += () =>
            {
                // Owner lets the licence dialog centre on this one (its XAML uses CenterOwner) and
                // stay above it; ShowDialog blocks here until it closes.
                LicenseDialog licenseDialog = new LicenseDialog
                {
                    Owner = this
                };
                licenseDialog.ShowDialog();
            };
        }

        private void Dialog_Loaded(object sender, RoutedEventArgs e)
        {
            // Fade In animasi latar belakang dialog
            DialogRoot.Opacity = 0;
            // Opacity is zeroed first so the first rendered frame isn't fully visible. The three
            // 160 ms animations then run together, fading 0→1 and scaling 0.97→1 around the centre
            // that RenderTransformOrigin sets.
            DoubleAnimation fadeInAnim = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromMilliseconds(160),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            DoubleAnimation scaleXAnim = new DoubleAnimation
            {
                From = 0.97,
                To = 1.0,
                Duration = TimeSpan.FromMilliseconds(160),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            DoubleAnimation scaleYAnim = new DoubleAnimation
            {
                From = 0.97,
                To = 1.0,
                Duration = TimeSpan.FromMilliseconds(160),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };

            DialogRoot.BeginAnimation(OpacityProperty, fadeInAnim);
            RootScale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleXAnim);
            RootScale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleYAnim);
        }

        /// <summary>
        /// Enter closes without setting DialogResult, the same as both close buttons.
        /// </summary>
        private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Keyboard shortcut: Enter untuk menutup dialog
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                this.Close();
            }
        }

        /// <summary>
        /// WindowStyle None removes the title bar, so the header grid drags the window; DragMove
        /// only works while the left button is down.
        /// </summary>
        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                this.DragMove();
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// None of the preset radio buttons is bound or starts checked, so the view model's
        /// SelectedSpeedPreset changes only through these six handlers.
        /// </summary>
        private void Preset_Normal_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.SelectedSpeedPreset = Models.SpeedPresetType.Normal;
        }

        private void Preset_Slow_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.SelectedSpeedPreset = Models.SpeedPresetType.Slow;
        }

        private void Preset_Default_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.SelectedSpeedPreset = Models.SpeedPresetType.Default;
        }

        private void Preset_Fast_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.SelectedSpeedPreset = Models.SpeedPresetType.Fast;
        }

        private void Preset_Faster_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.SelectedSpeedPreset = Models.SpeedPresetType.Faster;
        }

        private void Preset_Ultra_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.SelectedSpeedPreset = Models.SpeedPresetType.Ultra;
        }
    }
}
