/*
 * Abstract base for geometry handlers. It keeps an optional BlockLotElements set through the
 * constructor or the property, and it reads the active document from DocumentManager on each
 * access. Subclasses must implement Handle, GetGeometry and ExecuteAction.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using EVMENIX.Civil3D.Common.Managers;
using System.Collections.Generic;

namespace EVMENIX.Civil3D.Common
{
    public abstract class GeometryHandlerBase
    {
        protected BlockLotElements _blockLotElements;
        protected Document _document => DocumentManager.ActiveDocument;
        public BlockLotElements BlockLotElements { get => _blockLotElements; set => _blockLotElements = value; }

        protected GeometryHandlerBase(BlockLotElements blockLotElements = null)
        {
            _blockLotElements = blockLotElements;
        }

        public abstract void Handle(object obj = null);
        public abstract List<T> GetGeometry<T>();
        public abstract void ExecuteAction();
    }

}
