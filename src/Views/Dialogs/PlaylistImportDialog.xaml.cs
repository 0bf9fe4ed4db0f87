/*
 * Hosts the playlist track-selection view model in a borderless window. The constructor binds the
 * view model as DataContext so the XAML list shows its Tracks, and it passes the view model's
 * close and licence requests on to this window. Clicking anywhere on a track row flips that
 * track's IsSelected, and the row's CheckBox reflects the new value through its TwoWay binding.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using SelreVia.Models;
using SelreVia.ViewModels;

namespace SelreVia.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for PlaylistImportDialog.xaml
    /// </summary>
    public partial class PlaylistImportDialog : Window
    {
        public PlaylistImportViewModel ViewModel { get; }

        public PlaylistImportDialog(PlaylistImportViewModel viewModel)
        {
            InitializeComponent();
            ViewModel = viewModel;
            DataContext = viewModel;

            // Effekt Fade In Smooth
            this.Loaded += Dialog_Loaded;

            // Langganan nav request
            viewModel.RequestClose += () => this.Close();
            // Opens the licence dialog modally with this window as owner, so it centres over this
            // dialog and blocks it until closed. RequestClose, above, closes without setting
            // DialogResult, so ShowDialog on this dialog returns false.
            viewModel.RequestOpenLicenseDialog += () =>
            {
                LicenseDialog licenseDialog = new LicenseDialog
                {
                    Owner = this
                };
                licenseDialog.ShowDialog();
            };
        }

        private void Dialog_Loaded(object sender, RoutedEventArgs e)
        {
            // Opacity is zeroed before the first frame, then a 160 ms fade runs alongside a 0.97→1
            // scale around the centre.
            DialogRoot.Opacity = 0;
            var fadeInAnim = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromMilliseconds(160),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            var scaleXAnim = new DoubleAnimation
            {
                From = 0.97,
                To = 1.0,
                Duration = TimeSpan.FromMilliseconds(160),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            var scaleYAnim = new DoubleAnimation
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

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                Close();
            }
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void TrackItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only elements whose DataContext is a PlaylistTrackItem react, which holds for the
            // row Border in the item template.
            if (sender is FrameworkElement element && element.DataContext is PlaylistTrackItem track)
            {
                // Jika user mengklik bukan pada checkbox, toggle selektion
                if (!(e.OriginalSource is System.Windows.Controls.Primitives.ToggleButton))
                {
                    // The CheckBox only shows this change if PlaylistTrackItem raises change
                    // notification for IsSelected.
                    track.IsSelected = !track.IsSelected;
                }
            }
        }
    }
}
