// Stand-in for the Civil 3D .NET API: a drawing's command settings (CivilDocument.Settings).
namespace Autodesk.Civil.Settings;

/// <summary>The settings of one drawing; each settings type has one instance per drawing.</summary>
public sealed class SettingsRoot
{
    private readonly Dictionary<Type, object> _settings = new();

    internal SettingsRoot() { }

    public T GetSettings<T>() where T : class, new()
    {
        lock (_settings)
        {
            if (!_settings.TryGetValue(typeof(T), out var settings))
            {
                settings = new T();
                _settings[typeof(T)] = settings;
            }

            return (T)settings;
        }
    }
}
