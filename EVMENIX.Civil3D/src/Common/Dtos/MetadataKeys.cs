using System;
using System.Collections.Generic;

namespace EVMENIX.Civil3D.Common.Dtos
{
    /// <summary>
    /// Metadata keys of the grading JSON data.
    /// </summary>
    public static class MetadataKeys
    {
        /// <summary>
        /// Keys that older files may carry and that are dropped when the data is written again.
        /// No step of this version writes a key that has since been retired, so the list is empty.
        /// </summary>
        public static IReadOnlyCollection<string> DeprecatedMetadataKeys { get; } = Array.Empty<string>();
    }
}
