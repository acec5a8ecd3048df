using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace EVMENIX.Civil3D.Common.Contracts
{
    /// <summary>
    /// Interface for managing AutoCAD layers and project settings
    /// Defines the contract for implementing layer-related functionality
    /// </summary>
    [Guid("A5FB7223-9D14-4C25-8A12-9B4AE63B1579"),
     InterfaceType(ComInterfaceType.InterfaceIsIDispatch), ComVisible(true)]
    internal interface IProjectLayers
    {
        // List of curve layers
        List<string> Curves { get; set; }

        // List of surface layers
        List<string> Surfaces { get; set; }

        // List of site layers
        List<string> Sites { get; set; }

        // List of corridor layers
        List<string> Corridors { get; set; } 

        // List of boundary layers
        List<string> Boundaries { get; set; }

        // Name of the DWG file
        string DwgFileName { get; set; }

        /// <summary>
        /// Identifier of the project this drawing belongs to.
        /// </summary>
        string ProjectId { get; set; }

        // Flag indicating if the DWG is fitted to another project
        bool HasExistingProject { get; set; }
      
    }
}
