using Autodesk.AutoCAD.DatabaseServices;

namespace EVMENIX.Civil3D.Common.Wrappers
{
    /// <summary>
    /// Base of the project's geometry wrappers: the drawing object a wrapper stands for, its layer
    /// and its position in the list it was collected into.
    /// </summary>
    public abstract class GeometryWrapperBase
    {
        /// <summary>
        /// Layer name of the wrapped object; derived wrappers may set it directly.
        /// </summary>
        protected string _layerName;

        /// <summary>
        /// Wraps nothing yet; ObjectId stays null until set.
        /// </summary>
        protected GeometryWrapperBase()
        {
        }

        /// <summary>
        /// Wraps the drawing object with the given id on the given layer.
        /// </summary>
        protected GeometryWrapperBase(ObjectId objectId, string layerName)
        {
            ObjectId = objectId;
            _layerName = layerName;
        }

        /// <summary>
        /// Id of the wrapped drawing object.
        /// </summary>
        public ObjectId ObjectId { get; set; }

        /// <summary>
        /// Layer of the wrapped drawing object.
        /// </summary>
        public string LayerName
        {
            get => _layerName;
            set => _layerName = value;
        }

        /// <summary>
        /// Position of this wrapper in the list of its layer type it was collected into.
        /// </summary>
        public int Index { get; set; }

        /// <summary>
        /// True when no drawing object is wrapped.
        /// </summary>
        public bool IsNull => ObjectId.IsNull;
    }
}
