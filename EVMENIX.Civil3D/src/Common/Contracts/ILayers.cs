/*
 * Internal contract pairing a mutable list of layer names with one LayerType.
 */
using System.Collections.Generic;
using EVMENIX.Civil3D.Common.Dtos;

namespace EVMENIX.Civil3D.Common.Contracts
{
    internal interface ILayers
    {
        List<string> LayerNames { get; set; }

        LayerType LayerType { get; set; }
    }
}
