using EVMENIX.Civil3D.Common.Types;

namespace EVMENIX.Civil3D.Common.Dtos
{
    public class EdgeExtension
    {
        public string Name { get; set; }
        public double Distance { get; set; }
        public string HandleId { get; set; }
        public ActionResultType ActionResultType { get; set; }
        public string Error { get; set; }

        /// <summary>
        /// Constructor with optional parameters - all properties initialized
        /// </summary>
        /// <param name="name">Name of the closest elevation</param>
        /// <param name="distance">Distance to the elevation</param>
        /// <param name="handleId">Handle ID of the closest edge</param>
        /// <param name="resultType">Result type of the operation</param>
        public EdgeExtension(
            string name = null,
            double distance = double.NaN,
            string handleId = null,
            ActionResultType resultType = ActionResultType.None)
        {
            // Initialize with defaults if not provided
            Name = name ?? "None";
            // NaN is the signal for "not supplied" and becomes 0. The default Distance is
            // therefore 0, not NaN.
            Distance = double.IsNaN(distance) ? 0 : distance;
            HandleId = handleId ?? "None";
            ActionResultType = resultType;
        }

        public ExtensionInfo ToExtensionInfo()
        {
            var toReturn = new ExtensionInfo();
            toReturn.ElevationName = Name;
            toReturn.ClosestDistance = Distance;
            toReturn.ExtensionResultType = ActionResultType;
            // This relies on ActionResultType having a zero member. Right after this,
            // ToggleIsValid gets the result type and may override IsValid.
            toReturn.IsValid = ActionResultType != 0;
            toReturn.ToggleIsValid(ActionResultType);
            return toReturn;
        }
    }
}
