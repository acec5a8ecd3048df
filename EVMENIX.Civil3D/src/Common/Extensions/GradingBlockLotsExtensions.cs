using EVMENIX.Civil3D.Common.Dtos;

namespace EVMENIX.Civil3D.Common.Extensions
{
    /// <summary>
    /// Extension methods for GradingBlockLots DTO.
    /// </summary>
    public static class GradingBlockLotsExtensions
    {
        /// <summary>
        /// Gets a formatted string showing element counts for each feature type.
        /// </summary>
        /// <param name="lots">The GradingBlockLots instance.</param>
        /// <returns>Formatted string with element counts.</returns>
        public static string GetElementCounts(this GradingBlockLots lots)
        {
            // Returns the literal "null" so callers can interpolate the result into log lines
            // without a null check.
            if (lots == null)
                return "null";

            // A missing collection reports 0, so an empty collection and an absent one look the
            // same.
            return $"curb: {lots.Curb?.Count ?? 0}, " +
                   $"lot_line: {lots.LotLine?.Count ?? 0}, " +
                   $"right_of_way: {lots.RightOfWay?.Count ?? 0}, " +
                   $"edge_of_pavement: {lots.EdgeOfPavement?.Count ?? 0}, " +
                   $"pond_top_of_bank: {lots.PondTopOfBank?.Count ?? 0}, " +
                   $"basin: {lots.Basin?.Count ?? 0}, " +
                   $"sidewalk: {lots.Sidewalk?.Count ?? 0}, " +
                   $"property_line: {lots.PropertyLine?.Count ?? 0}, " +
                   $"limit_of_grade: {lots.LimitOfGrade?.Count ?? 0}, " +
                   $"limit_of_exclusion: {lots.LimitOfExclusion?.Count ?? 0}, " +
                   $"wetland_buffer: {lots.WetlandBuffer?.Count ?? 0}";
        }
    }
}
