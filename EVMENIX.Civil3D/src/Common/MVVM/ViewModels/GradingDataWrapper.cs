/*
 * Holds the lot-block grading payload together with the drawing's identity fields (file names,
 * session id, persistent file id, content hash), timestamps and a type and version tag. The
 * lot-block view model fills it and serializes it with Newtonsoft.Json, which takes the JSON
 * member names from the DataMember attributes.
 */
using System;
using System.Runtime.Serialization;
using EVMENIX.Civil3D.Common.Dtos;

namespace EVMENIX.Civil3D.Common.MVVM.ViewModels
{
    [DataContract]
    public class GradingDataWrapper
    {
        [DataMember(Name = "lotBlockElements")]
        public GradingBlockLots? lotBlockElements { get; set; }

        [DataMember(Name = "dwgFileName")]
        public string? dwgFileName { get; set; }

        [DataMember(Name = "drawingFileName")]
        public string? drawingFileName { get; set; }

        [DataMember(Name = "drawingSessionId")]
        public string? drawingSessionId { get; set; }

        [DataMember(Name = "persistentFileId")]
        public string? persistentFileId { get; set; }

        [DataMember(Name = "contentHash")]
        public string? contentHash { get; set; }

        /// <summary>
        /// Not nullable, so the null-ignoring serializer still writes both dates; the view model
        /// sets each to local DateTime.Now when it builds the wrapper.
        /// </summary>
        [DataMember(Name = "createdDate")]
        public DateTime createdDate { get; set; }

        [DataMember(Name = "updatedDate")]
        public DateTime updatedDate { get; set; }

        [DataMember(Name = "type")]
        public string? type { get; set; }

        [DataMember(Name = "version")]
        public string? version { get; set; }
    }
}
