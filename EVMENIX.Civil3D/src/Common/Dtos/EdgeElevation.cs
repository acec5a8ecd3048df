using EVMENIX.Civil3D.Common.Types;

namespace EVMENIX.Civil3D.Common.Dtos
{
    /// <summary>
    /// An extension result that also carries FlagHandleId. Its defaults come from the EdgeExtension
    /// constructor.
    /// </summary>
    public class EdgeElevation : EdgeExtension
    {
        /// <summary>
        /// The handle ID of the edge being checked
        /// </summary>
        public string FlagHandleId { get; set; }

        /// <summary>
        /// Creates an EdgeElevation with all properties initialized
        /// </summary>
        public EdgeElevation()
            : base() 
        {
        }
    }
}
