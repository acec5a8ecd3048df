using System.Collections.Generic;
using EVMENIX.Civil3D.Common.Contracts;
using Newtonsoft.Json;

namespace EVMENIX.Civil3D.Common.Dtos
{
    /// <summary>
    /// The drawing's layer options sent to the web UI: curve layers, surfaces, sites, corridor
    /// feature line codes and boundary layers, with the drawing's name and persistent project id.
    /// Serialised as JSON with these property names.
    /// </summary>
    public class ProjectLayers : IProjectLayers
    {
        public List<string> Curves { get; set; }

        public List<string> Surfaces { get; set; }

        public List<string> Sites { get; set; }

        public List<string> Corridors { get; set; }

        public List<string> Boundaries { get; set; }

        public string DwgFileName { get; set; }

        public string ProjectId { get; set; }

        /// <summary>
        /// True when the drawing already carried a project id before it was read.
        /// </summary>
        public bool HasExistingProject { get; set; }

        /// <summary>
        /// Issue-length and overlap tolerances sent with the options; left out of the JSON when not set.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public double? MaxIssueLengthToFlag { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public double? MinIssueLengthToFlag { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public double? MaxOverlapTolerance { get; set; }

        public ProjectLayers(
            List<string> curves,
            List<string> surfaces,
            List<string> sites,
            List<string> corridors,
            string dwgFileName,
            string projectId,
            bool hasExistingProject,
            List<string> boundaries)
        {
            Curves = curves;
            Surfaces = surfaces;
            Sites = sites;
            Corridors = corridors;
            DwgFileName = dwgFileName;
            ProjectId = projectId;
            HasExistingProject = hasExistingProject;
            Boundaries = boundaries;
        }

        /// <summary>
        /// Options with the tolerances and without boundary layers.
        /// </summary>
        public ProjectLayers(
            List<string> curves,
            List<string> surfaces,
            List<string> sites,
            List<string> corridors,
            string dwgFileName,
            string projectId,
            bool hasExistingProject,
            double maxIssueLengthToFlag,
            double minIssueLengthToFlag,
            double maxOverlapTolerance)
            : this(curves, surfaces, sites, corridors, dwgFileName, projectId, hasExistingProject, (List<string>)null)
        {
            MaxIssueLengthToFlag = maxIssueLengthToFlag;
            MinIssueLengthToFlag = minIssueLengthToFlag;
            MaxOverlapTolerance = maxOverlapTolerance;
        }
    }
}
