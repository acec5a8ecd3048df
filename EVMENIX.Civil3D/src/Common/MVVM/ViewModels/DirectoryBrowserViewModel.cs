using System;
using System.IO;
using System.Windows.Input;
using EVMENIX.Civil3D.Common.MVVM.Models;

namespace EVMENIX.Civil3D.Common.MVVM.ViewModels
{
    /// <summary>
    /// The folder chooser of <c>DirectoryBrowserView</c>: starts at the default folder (the
    /// user's documents) and keeps the folder the user picks.
    /// </summary>
    public sealed class DirectoryBrowserViewModel : ViewModelBase
    {
        private readonly DirectoryModel _model = new DirectoryModel();

        public DirectoryBrowserViewModel()
        {
            _model.DefaultDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            _model.SelectedDirectory = _model.DefaultDirectory;
            BrowseCommand = new RelayCommand(_ => Browse());
        }

        public string DefaultDirectory => _model.DefaultDirectory;

        /// <summary>
        /// The chosen folder; set by the folder dialog or typed in.
        /// </summary>
        public string SelectedDirectory
        {
            get => _model.SelectedDirectory;
            set
            {
                _model.SelectedDirectory = value;
                OnPropertyChanged();
            }
        }

        public ICommand BrowseCommand { get; }

        private void Browse()
        {
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                dialog.SelectedPath = Directory.Exists(SelectedDirectory) ? SelectedDirectory : DefaultDirectory;
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    SelectedDirectory = dialog.SelectedPath;
                }
            }
        }
    }
}
