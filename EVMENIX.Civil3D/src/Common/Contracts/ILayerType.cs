/*
 * Mirrors ILayerModel's name, value and mandatory flag as a separate contract.
 */
namespace EVMENIX.Civil3D.Common.Contracts
{
    public interface ILayerType
    {
        string Name { get; set; }

        string Value { get; set; }

        bool Mandatory { get; set; }
    }
}
