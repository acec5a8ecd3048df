namespace EVMENIX.Civil3D.Common.MVVM.ViewModels.Coordinators
{
    /// <summary>
    /// One request to publish the review state: save the drawing's review JSON, refresh the page,
    /// or both, with the reason and trace session it came from.
    /// </summary>
    public sealed class ReviewStatePublishRequest
    {
        public bool PersistJson { get; set; }
        public bool RefreshUi { get; set; }
        public string? Reason { get; set; }

        /// <summary>The operation name handed to the UI refresh.</summary>
        public string? UiOperation { get; set; }

        public string? TraceSessionId { get; set; }

        /// <summary>True when the request asks for a save or a refresh.</summary>
        public bool HasWork => PersistJson || RefreshUi;

        /// <summary>
        /// Folds a later request into this one: the work flags add up and the later reason,
        /// operation and session win where they are set.
        /// </summary>
        internal void MergeFrom(ReviewStatePublishRequest? later)
        {
            if (later == null)
            {
                return;
            }

            PersistJson |= later.PersistJson;
            RefreshUi |= later.RefreshUi;
            Reason = later.Reason ?? Reason;
            UiOperation = later.UiOperation ?? UiOperation;
            TraceSessionId = later.TraceSessionId ?? TraceSessionId;
        }

        internal ReviewStatePublishRequest Copy()
        {
            return new ReviewStatePublishRequest
            {
                PersistJson = PersistJson,
                RefreshUi = RefreshUi,
                Reason = Reason,
                UiOperation = UiOperation,
                TraceSessionId = TraceSessionId
            };
        }
    }
}
