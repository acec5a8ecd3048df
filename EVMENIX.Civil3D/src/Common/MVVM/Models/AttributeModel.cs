/*
 * Bindable record of one attribute's name, app name, process type and chosen validity. It raises
 * PropertyChanged through SetProperty only when one of those values actually changes, and it
 * offers a fixed list of validity choices for a selector.
 */
using EVMENIX.Civil3D.Common.Types;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace EVMENIX.Civil3D.Common.MVVM.Models
{
    public class AttributeModel : INotifyPropertyChanged
    {
        private string _name;
        private string _appName;
        private string _processType;
        private ActionResultType _selectedValidity;

        public string Name
        {
            get => _name;
            set => SetProperty(ref _name, value);
        }

        public string AppName
        {
            get => _appName;
            set => SetProperty(ref _appName, value);
        }

        public string ProcessType
        {
            get => _processType;
            set => SetProperty(ref _processType, value);
        }

        public ActionResultType SelectedValidity
        {
            get => _selectedValidity;
            set => SetProperty(ref _selectedValidity, value);
        }

        /// <summary>
        /// Get-only and filled once in the constructor, so a bound list always holds Invalid, Valid
        /// and None, in that order.
        /// </summary>
        public ObservableCollection<ActionResultType> ValidityOptions { get; }

        public AttributeModel()
        {
            // Initialize ValidityOptions with all possible ActionResultType values
            ValidityOptions = new ObservableCollection<ActionResultType>
            {
                ActionResultType.Invalid,
                ActionResultType.Valid,
                ActionResultType.None
            };
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Compares with object.Equals, which also handles nulls, and skips both the assignment and
        /// the notice when the values are equal, returning false. CallerMemberName supplies the
        /// calling property's name, so the Name setter raises "Name".
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (Equals(field, value))
                return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
