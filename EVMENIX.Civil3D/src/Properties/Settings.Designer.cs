namespace EVMENIX.Civil3D.Properties
{
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "17.12.0.0")]
    internal sealed class Settings : System.Configuration.ApplicationSettingsBase
    {
        private static Settings defaultInstance = (Settings)System.Configuration.SettingsBase.Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [System.Configuration.UserScopedSetting]
        [System.Diagnostics.DebuggerNonUserCode]
        [System.Configuration.DefaultSettingValue("https://localhost:8888/")]
        public string LocalUrl
        {
            get { return (string)this["LocalUrl"]; }
            set { this["LocalUrl"] = value; }
        }

        [System.Configuration.UserScopedSetting]
        [System.Diagnostics.DebuggerNonUserCode]
        [System.Configuration.DefaultSettingValue("https://app-dev.service.example/")]
        public string ProdUrl
        {
            get { return (string)this["ProdUrl"]; }
            set { this["ProdUrl"] = value; }
        }
    }
}
