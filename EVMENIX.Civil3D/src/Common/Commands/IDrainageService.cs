/*
 * Declares saving an export's drainage points from its block lots.
 */
using EVMENIX.Civil3D.Common.Dtos;

namespace EVMENIX.Civil3D.Common.Commands
{
    public interface IDrainageService
    {
        int SaveDrainagePoints(string exportName, BlockLots blockLots);
    }
}
