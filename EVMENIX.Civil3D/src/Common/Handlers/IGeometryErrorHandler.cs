/*
 * Error handler that also carries a settable list of geometry wrappers.
 */
using System.Collections.Generic;
using EVMENIX.Civil3D.Common.Wrappers;

namespace EVMENIX.Civil3D.Common.Handlers
{
    public interface IGeometryErrorHandler : IErrorHandler
    {
        List<GeometryWrapperBase> GeometryBase { get; set; }
    }
}
