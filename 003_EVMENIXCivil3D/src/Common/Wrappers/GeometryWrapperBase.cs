using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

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

        /// <summary>
        /// Point where a label of the wrapped object goes: halfway along it when it is a curve,
        /// otherwise the centre of its extents. Read through the top transaction; the origin when
        /// the object is missing, erased or cannot be read.
        /// </summary>
        public Point3d LabelLocation
        {
            get
            {
                if (ObjectId.IsNull || !ObjectId.IsValid || ObjectId.IsErased)
                {
                    return Point3d.Origin;
                }

                try
                {
                    var dbObject = ObjectId.GetObject(OpenMode.ForRead);
                    if (dbObject is Curve curve)
                    {
                        double startDistance = curve.GetDistanceAtParameter(curve.StartParam);
                        double endDistance = curve.GetDistanceAtParameter(curve.EndParam);
                        return curve.GetPointAtDist(startDistance + (endDistance - startDistance) / 2.0);
                    }

                    if (dbObject is Entity entity)
                    {
                        var extents = entity.GeometricExtents;
                        return extents.MinPoint + (extents.MaxPoint - extents.MinPoint) / 2.0;
                    }
                }
                catch (Autodesk.AutoCAD.Runtime.Exception)
                {
                    // No transaction or unreadable geometry: the origin is returned below.
                }

                return Point3d.Origin;
            }
        }
    }
}
