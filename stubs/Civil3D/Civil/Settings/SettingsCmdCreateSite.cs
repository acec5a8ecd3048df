// Stand-in for the Civil 3D .NET API: the settings of the create-site command.
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Civil.Settings;

/// <summary>Create-site command settings; <see cref="FeatureLine"/> holds the feature line style priority list.</summary>
public sealed class SettingsCmdCreateSite
{
    public FeatureLineOptions FeatureLine { get; } = new();

    public sealed class FeatureLineOptions
    {
        /// <summary>The feature line style ids in priority order (null until set).</summary>
        public SettingsProperty<ObjectIdCollection?> FeatureLineStyle { get; } = new();
    }
}
