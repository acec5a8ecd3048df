using System;
using System.Runtime.InteropServices;

namespace EVMENIX.Civil3D.Common.Contracts
{
    /// <summary>
    /// Interface declaring methods and properties to validate the feature line requirements
    /// </summary>
    [Guid("16758C70-69B1-4E66-A4B9-F8242AD228DB"),
     InterfaceType(ComInterfaceType.InterfaceIsIDispatch), ComVisible(true)]
    internal interface IFeatureLinesValidity
    {
        /// <summary>
        /// Exposed through COM IDispatch, so renaming or reordering members changes what COM
        /// clients see.
        /// </summary>
        bool HasLayers { get; set; }
        bool HasSurfaces { get; set; }
        bool HasSites { get; set; }
        bool HasCorridors { get; set; }
        /// <summary>
        /// Raised when any of the Has* requirement flags changes.
        /// </summary>
        event EventHandler FeatureLinesRequirementsChange;
    }
}
