/*
 * Data types that describe the outcome of validating property line boundary entities on a layer.
 * BoundaryEntityDiagnostic holds the figures for one entity and is serialized with Newtonsoft
 * using the lower-camel names given in its attributes. PropertyLineLayerValidationResult holds the
 * overall verdict, remediation hints and totals, together with a list of entity handles and a list
 * of per-entity diagnostics.
 */
using EVMENIX.Civil3D.Common.Loggers;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using EVMENIX.Civil3D.Common.Dtos;
using JsonPropertyAttribute = Newtonsoft.Json.JsonPropertyAttribute;
using System.Collections.Generic;

namespace EVMENIX.Civil3D.Common.Services
{
    /// <summary>
    /// One boundary object's typed validation diagnostics, keyed by its handle.
    /// </summary>
    public sealed class BoundaryEntityDiagnostic
    {
        /// <summary>
        /// The entity handle as a string, which ties this diagnostic to the matching entry in
        /// EntityHandles.
        /// </summary>
        [JsonProperty("handle")]
        public string Handle { get; set; }

        [JsonProperty("entityType")]
        public string EntityType { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("failureCode")]
        public string FailureCode { get; set; }

        /// <summary>
        /// The nullable flags and gap can be left unset, which serializes as null.
        /// </summary>
        [JsonProperty("nativeClosed")]
        public bool? NativeClosed { get; set; }

        [JsonProperty("hasElevations")]
        public bool? HasElevations { get; set; }

        [JsonProperty("startPoint")]
        public BoundaryPointSnapshot StartPoint { get; set; }

        [JsonProperty("endPoint")]
        public BoundaryPointSnapshot EndPoint { get; set; }

        /// <summary>
        /// Gap between the start and end point snapshots.
        /// </summary>
        [JsonProperty("endpointGap")]
        public double? EndpointGap { get; set; }
    }

    /// <summary>
    /// Result of checking whether a layer contains valid property line boundary entities.
    /// </summary>
    public sealed class PropertyLineLayerValidationResult
    {
        /// <summary>
        /// IsWarningOnly, CanRemediate and RemediationAction let the caller refine or act on the
        /// outcome beyond the plain IsValid flag.
        /// </summary>
        public bool IsValid { get; set; }
        public bool IsWarningOnly { get; set; }
        public string Message { get; set; }
        public bool CanRemediate { get; set; }
        public string FailureCode { get; set; }
        public string RemediationAction { get; set; }
        /// <summary>
        /// Totals across all boundary entities; MaxVerticesPerEntity is the largest vertex count
        /// found on any single one.
        /// </summary>
        public int BoundaryEntityCount { get; set; }
        public int TotalVertexCount { get; set; }
        public int MaxVerticesPerEntity { get; set; }
        public bool? NativeClosed { get; set; }
        public bool? HasElevations { get; set; }
        public BoundaryPointSnapshot StartPoint { get; set; }
        public BoundaryPointSnapshot EndPoint { get; set; }
        /// <summary>
        /// These layer-level fields repeat the per-entity diagnostic fields, and the two lists
        /// below start empty rather than null.
        /// </summary>
        public double? EndpointGap { get; set; }
        /// <summary>
        /// Handles of the boundary entities found on the layer.
        /// </summary>
        public List<string> EntityHandles { get; set; } = new List<string>();

        /// <summary>
        /// One typed diagnostic per boundary object.
        /// </summary>
        public List<BoundaryEntityDiagnostic> EntityDiagnostics { get; set; } = new List<BoundaryEntityDiagnostic>();
    }
}
