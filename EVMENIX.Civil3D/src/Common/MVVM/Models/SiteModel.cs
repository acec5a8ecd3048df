/*
 * Bindable site entry that pairs a name with an AutoCAD ObjectId. Both setters raise change
 * notices only on a real change, and Detection is derived from the name rather than stored.
 */
using Autodesk.AutoCAD.DatabaseServices;
using EVMENIX.Civil3D.Common.Types;

namespace EVMENIX.Civil3D.Common.MVVM.Models
{
    public class SiteModel : ViewModelBase
    {
        private string _name;
        /// <summary>
        /// Computed on each read: any non-empty name gives Detected, while a null or empty name
        /// gives None.
        /// </summary>
        public ObjectDetectionType Detection
        {
            get
            {
                if (!string.IsNullOrEmpty(Name))
                {
                    return ObjectDetectionType.Detected;
                }
                else
                {
                    return ObjectDetectionType.None;
                }
            }
        }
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

        private ObjectId _objectId;
        public ObjectId ObjectId
        {
            get => _objectId;
            set
            {
                if (_objectId != value)
                {
                    _objectId = value;
                    OnPropertyChanged("ObjectId");
                }
            }
        }

        /// <summary>
        /// Leaves Name null, so Detection reads None, and leaves ObjectId at its default.
        /// </summary>
        public SiteModel()
        {

        }
        public SiteModel(string name)
        {
            Name = name;
        }

    }
}
