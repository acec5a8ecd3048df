/*
 * A bindable tree node that holds a name, an arbitrary value, display flags, a status string and
 * child nodes of the same type, so a hierarchical view can be built by nesting instances. Most
 * properties keep their value in a backing field and then call OnPropertyChanged with their own
 * name. A setter stores the value and calls OnPropertyChanged on every assignment, even when the
 * new value equals the old one.
 */
using EVMENIX.Civil3D.Common;
using System.Collections.ObjectModel;

public class JsonNode : ViewModelBase
{
    private bool _isExpanded;
    private bool _hasCheckBox;
    private bool _isSelected;
    private bool _showDropdown;
    private System.Windows.Visibility _hasStatusColorEllipse;
    private string _status;
    private string _name;
    private object _value;
    private bool _isActive;

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {

            _isExpanded = value;
            OnPropertyChanged(nameof(IsExpanded));
        }
    }

    public bool HasCheckBox
    {
        get => _hasCheckBox;
        set
        {

            _hasCheckBox = value;
            OnPropertyChanged(nameof(HasCheckBox));
        }
    }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {

            _isSelected = value;
            OnPropertyChanged(nameof(IsSelected));
        }
    }

    public bool ShowDropdown
    {
        get => _showDropdown;
        set
        {

            _showDropdown = value;
            OnPropertyChanged(nameof(ShowDropdown));
        }
    }

    public System.Windows.Visibility HasStatusColorEllipse
    {
        get => _hasStatusColorEllipse;
        set
        {

            _hasStatusColorEllipse = value;
            OnPropertyChanged(nameof(HasStatusColorEllipse));
        }
    }

    public string Status
    {
        get => _status;
        set
        {

            _status = value;
            OnPropertyChanged(nameof(Status));
        }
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

    public object Value
    {
        get => _value;
        set
        {

            _value = value;
            OnPropertyChanged(nameof(Value));
        }
    }
    /// <summary>
    /// HandleId, ObjectId and StatusOptions are plain auto-properties, so changing them calls no
    /// OnPropertyChanged, and StatusOptions stays null until it is assigned.
    /// </summary>
    public string HandleId
    {
        get; set;
    }
    public string ObjectId
    {
        get; set;
    }
    public bool IsActive
    {
        get => _isActive;
        set
        {

            _isActive = value;
            OnPropertyChanged(nameof(IsActive));
        }
    }
    public ObservableCollection<string> StatusOptions
    {
        get; set;
    }
    /// <summary>
    /// Children starts as an empty collection, so children can be added without a null check, but
    /// assigning a whole new collection sends no notification.
    /// </summary>
    public ObservableCollection<JsonNode> Children
    {
        get; set;
    } = new ObservableCollection<JsonNode>();

    /// <summary>
    /// Every value is assigned through the property setters, so each one calls OnPropertyChanged.
    /// When only name and value are given, the status is "None", HasStatusColorEllipse is Hidden
    /// and the flags are false.
    /// </summary>
    public JsonNode(string name, object value, bool hasCheckBox = false, string status = "None", bool showDropdown = false, System.Windows.Visibility hasStatusColorEllipse = System.Windows.Visibility.Hidden)
    {
        Name = name;
        Value = value;
        HasCheckBox = hasCheckBox;
        Status = status;
        ShowDropdown = showDropdown;
        HasStatusColorEllipse = hasStatusColorEllipse;
        IsActive = false;
    }
}
