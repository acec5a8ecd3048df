using EVMENIX.Civil3D.Common.Types;

namespace EVMENIX.Civil3D.Common
{
    public class ObjectDetectionUtils
    {
        /// <summary>
        /// Returns the detection type as text, with " Found" appended when nothing was detected,
        /// e.g. "None Found", to message the user what actually happened.
        /// </summary>
        public static string ConcatNoneDetected(ObjectDetectionType detection)
        {
            // Only None gets " Found" appended, giving "None Found". Other values print just the
            // enum name.
            return detection == ObjectDetectionType.None ? detection + " " + "Found" : detection.ToString();
        }
    }
}
