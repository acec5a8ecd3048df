namespace EVMENIX.Civil3D.Common.Utils
{
    /// <summary>
    /// Small string helpers used when wire values are mapped onto enum names.
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>
        /// Upper-cases the first character and leaves the rest as it is ("side" gives "Side"). A
        /// null or empty value is returned unchanged.
        /// </summary>
        public static string? CapitalizeFirstLetter(this string? value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            return char.ToUpperInvariant(value[0]) + value.Substring(1);
        }
    }
}
