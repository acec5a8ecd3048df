namespace EVMENIX.Civil3D.Common.Theme
{
    /// <summary>
    /// Civil 3D ribbon/UI theme variant. slate-dark is the default; slate-light
    /// is an explicit opt-in mode.
    /// </summary>
    public enum CivilThemeVariant
    {
        /// <summary>
        /// Dark is the default theme; Light is opt-in.
        /// </summary>
        Dark,
        Light
    }
}
