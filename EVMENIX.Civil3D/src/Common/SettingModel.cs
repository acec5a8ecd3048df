/*
 * Holds one named setting, with its current and default values as strings, for data binding. Each
 * setter raises a change notification even when the value is unchanged, while the constructor
 * assigns the backing members directly, so construction raises none.
 */
using System.Windows;

namespace EVMENIX.Civil3D.Common
{
    public class SettingModel : ViewModelBase
    {
        private string _name { get; set; }
        private string _value { get; set; }
        private string _defaultValue { get; set; }

        public SettingModel(string name, string value, string defaultValue)
        {
            _name = name;
            _value = value;
            _defaultValue = defaultValue;
        }

        public string Name
        {
            get => _name;
            set
            {
                _name = value;
                OnPropertyChanged(nameof(Name));
            }
        }

        public string Value
        {
            get => _value;
            set
            {
                _value = value;
                OnPropertyChanged(nameof(Value));
            }
        }

        public string DefaultValue
        {
            get => _defaultValue;
            set
            {
                _defaultValue = value;
                OnPropertyChanged(nameof(DefaultValue));
            }
        }
    }
}
