using System;

namespace EVMENIX.Civil3D.Common.Dtos
{
    /// <summary>
    /// Base class for grading data structures with timestamp tracking
    /// </summary>
    public abstract class GradingData
    {
        /// <summary>
        /// Date and time when the data was created
        /// </summary>
        public DateTime CreatedDate { get; set; }

        /// <summary>
        /// Date and time when the data was last updated
        /// </summary>
        public DateTime UpdatedDate { get; set; }

        /// <summary>
        /// Name of the DWG file that this data was extracted from (without extension)
        /// </summary>
        public string DwgFileName { get; set; }

        /// <summary>
        /// Updates the UpdatedDate to current timestamp
        /// </summary>
        public void UpdateModifiedDate()
        {
            // Local time is used here, not UTC, so values taken on machines in different time
            // zones do not compare directly.
            UpdatedDate = DateTime.Now;
        }

        /// <summary>
        /// Constructor that initializes timestamps
        /// </summary>
        public GradingData()
        {
            // Each call to DateTime.Now reads the clock separately, so the two stamps can differ
            // by a tick.
            CreatedDate = DateTime.Now;
            UpdatedDate = DateTime.Now;
        }

        // Persistent File ID for JSON persistence across sessions and file relocations
        public string PersistentFileId { get; set; }
    }
}
