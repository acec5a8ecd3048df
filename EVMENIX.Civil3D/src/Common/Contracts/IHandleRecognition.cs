/*
 * Internal contract running layer recognition over given block-lot elements.
 */
using EVMENIX.Civil3D.Common.MVVM.Models;

namespace EVMENIX.Civil3D.Common.Contracts
{
    internal interface IHandleRecognition
    {
        void HandleLayersRecognition(BlockLotElements blockLotElements);
    }
}
