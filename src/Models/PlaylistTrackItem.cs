/*
 * One track of a fetched playlist. IsSelected and Status raise PropertyChanged so the import
 * dialog's CheckBox and status text follow changes made in code.
 */
using System;
using SelreVia.ViewModels;

namespace SelreVia.Models
{
    public class PlaylistTrackItem : BaseViewModel
    {
        public int Index { get; set; }
        public string VideoId { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string Author { get; set; } = string.Empty;
        public TimeSpan? Duration { get; set; }
        public string Url { get; set; } = string.Empty;

        private bool _isSelected;
        public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }

        private string _status = string.Empty;
        public string Status { get => _status; set => SetProperty(ref _status, value); }
    }
}
