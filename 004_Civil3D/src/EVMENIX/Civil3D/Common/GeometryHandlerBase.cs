using Autodesk.AutoCAD.EditorInput;
using EVMENIX.Civil3D.Common.Managers;
using Autodesk.AutoCAD.ApplicationServices;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using BlockReference = Autodesk.AutoCAD.DatabaseServices.BlockReference;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using CivSurface = Autodesk.Civil.DatabaseServices.Surface;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace EVMENIX.Civil3D.Common
{
    /// <summary>
    /// Base class for handling geometry operations in Civil3D drawings.
    /// </summary>
    public abstract class GeometryHandlerBase
    {
        /// <summary>
        /// The active AutoCAD document.
        /// </summary>
        protected Document _document => DocumentManager.ActiveDocument;

        /// <summary>
        /// The block lot elements handled by this instance.
        /// </summary>
        protected BlockLotElements blockLotElement;

        /// <summary>
        /// Gets or sets the block lot elements.
        /// </summary>
        public BlockLotElements BlockLotElements
        {
            // Reads the same field that derived classes use directly, so a change made through
            // either one is seen by both.
            get => blockLotElement;
            // Accepts any value, null included, with no check, and replaces what the constructor
            // stored.
            set => blockLotElement = value;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GeometryHandlerBase"/> class with the specified block lot elements.
        /// </summary>
        protected GeometryHandlerBase(BlockLotElements blockLotElements = null)
        {
            // May store null, since the parameter defaults to null; derived handlers must allow
            // for a missing value until the property is set.
            blockLotElement = blockLotElements;
        }

        /// <summary>
        /// Handles geometry operations with a given object.
        /// </summary>
        /// <param name="obj">The object to handle.</param>
        public abstract void Handle(object obj = null);

        /// <summary>
        /// Retrieves a list of geometries of the specified type.
        /// </summary>
        /// <typeparam name="T">The type of geometries to retrieve.</typeparam>
        /// <returns>A list of geometries.</returns>
        public abstract List<T> GetGeometry<T>();

        /// <summary>
        /// Executes the main action of the handler.
        /// </summary>
        public abstract void ExecuteAction();
    }
}
