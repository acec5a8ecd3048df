/*
 * Layer entry contract: a name, a value and a mandatory flag.
 */
namespace EVMENIX.Civil3D.Common.Contracts
{
    public interface ILayerModel
    {
        string Name { get; set; }

        string Value { get; set; }

        bool Mandatory { get; set; }
    }
}
