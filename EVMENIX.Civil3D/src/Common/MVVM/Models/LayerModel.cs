/*
 * Bindable name/value pair for a layer, with a Mandatory flag. Name and Value raise change notices
 * through ViewModelBase only when the new string differs, compared case-sensitively.
 */
using EVMENIX.Civil3D.Common.Contracts;

namespace EVMENIX.Civil3D.Common.MVVM.Models
{
    public class LayerModel : ViewModelBase, ILayerModel
    {
        private string _name;
        private string _value;
        private bool _mandatory;

        public string Name
        {
            get => _name;
            set
            {
                if (_name != value)
                {
                    _name = value;
                    OnPropertyChanged("Name");
                }
            }
        }
        public string Value
        {
            get => _value;
            set
            {
                if (_value != value)
                {
                    _value = value;
                    OnPropertyChanged("Value");
                }
            }
        }
        /// <summary>
        /// Unlike Name and Value, setting this raises no change notice, so bound views see only the
        /// value present when they read it.
        /// </summary>
        public bool Mandatory
        {
            get => _mandatory;
            set { _mandatory = value; }
        }

        /// <summary>
        /// Value stays null with this constructor.
        /// </summary>
        public LayerModel(string name)
        {
            Name = name;
        }

        public LayerModel(string name, string value)
        {
            Name = name;
            Value = value;
        }

    }
}
