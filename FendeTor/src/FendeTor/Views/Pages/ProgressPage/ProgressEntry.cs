/*
 * Holds one progress row's package id, action, description and percentage, and raises
 * PropertyChanged on each change so bindings refresh. Text is derived from the description and the
 * percentage, so every member that changes either of them also raises a notification for Text. A
 * row starts indeterminate. Report switches it to showing a percentage, and ResetProgress switches
 * it back.
 */
using System;
using System.ComponentModel;

namespace FendeTor.Views.Pages.ProgressPage
{
    public class ProgressEntry : INotifyPropertyChanged
    {
        private ActionType _actionType;
        private string _description;
        private string _packageId;
        private int _progress;
        /// <summary>
        /// False until Report is called. The Progress setter stores a value without setting this,
        /// so Text keeps the indeterminate form.
        /// </summary>
        private bool _hasProgress;

        // Progress 0-100
        public int Progress
        {
            get { return _progress; }
            set
            {
                if (_progress != value)
                {
                    _progress = value;
                    OnPropertyChanged(nameof(Progress));
                    OnPropertyChanged(nameof(Text));
                }
            }
        }

        public bool HasProgress { get { return _hasProgress; } }

        // True percentage once reported, otherwise an indeterminate action name.
        public string Text
        {
            // With description "Downloading", this gives "Downloading…" before any report and
            // "Downloading: 42%" after Report(42).
            get { return _hasProgress ? _description + ": " + _progress + "%" : _description + "…"; }
        }

        public void Report(int percent)
        {
            // Skips notifications only when the same percentage is already shown. The first report
            // always notifies, even for 0, because it flips HasProgress. The value is stored
            // without clamping.
            if (_progress == percent && _hasProgress) return;
            _progress = percent;
            _hasProgress = true;
            OnPropertyChanged(nameof(Progress));
            OnPropertyChanged(nameof(HasProgress));
            OnPropertyChanged(nameof(Text));
        }

        public void ResetProgress()
        {
            // Already at 0 and indeterminate, so there is nothing to raise.
            if (_progress == 0 && !_hasProgress) return;
            _progress = 0;
            _hasProgress = false;
            OnPropertyChanged(nameof(Progress));
            OnPropertyChanged(nameof(HasProgress));
            OnPropertyChanged(nameof(Text));
        }

        public ActionType ActionType
        {
            get { return _actionType; }
            set
            {
                if (_actionType != value)
                {
                    _actionType = value;
                    OnPropertyChanged(nameof(ActionType));
                }
            }
        }

        public string Description
        {
            get { return _description; }
            set
            {
                if (_description != value)
                {
                    _description = value;
                    OnPropertyChanged(nameof(Description));
                    OnPropertyChanged(nameof(Text));
                }
            }
        }

        public string PackageId
        {
            get { return _packageId; }
            set
            {
                if (_packageId != value)
                {
                    _packageId = value;
                    OnPropertyChanged(nameof(PackageId));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
