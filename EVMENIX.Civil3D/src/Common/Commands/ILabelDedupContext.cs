namespace EVMENIX.Civil3D.Common.Commands
{
    /// <summary>
    /// Remembers which plan positions already carry a label of a kind during one export, so the
    /// label passes place each label only once.
    /// </summary>
    public interface ILabelDedupContext
    {
        /// <summary>
        /// Returns true the first time a label of this kind is claimed at (x, y), false afterwards.
        /// </summary>
        bool TryClaim(string labelKind, double x, double y);
    }
}
