using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.DatabaseServices;

namespace EVMENIX.Civil3D.Utils
{
    /// <summary>
    /// Sorts a host runtime class into an <see cref="ObjectClassType"/>.
    /// </summary>
    public class ObjectClassTypeHelper
    {
        private readonly RXClass _objectClass;

        public ObjectClassTypeHelper(RXClass objectClass)
        {
            _objectClass = objectClass;
        }

        /// <summary>
        /// Feature lines are tested before curves because a feature line is also a curve.
        /// Throws NotSupportedException for a class of none of the kinds, which callers count as
        /// an object they could not classify.
        /// </summary>
        public ObjectClassType GetObjectClassType()
        {
            if (_objectClass == null)
            {
                throw new NotSupportedException("The object has no runtime class.");
            }

            if (_objectClass.IsDerivedFrom(RXObject.GetClass(typeof(FeatureLine))))
                return ObjectClassType.FeatureLine;
            if (_objectClass.IsDerivedFrom(RXObject.GetClass(typeof(Autodesk.Civil.DatabaseServices.Surface))))
                return ObjectClassType.Surface;
            if (_objectClass.IsDerivedFrom(RXObject.GetClass(typeof(Corridor))))
                return ObjectClassType.Corridor;
            if (_objectClass.IsDerivedFrom(RXObject.GetClass(typeof(BlockReference))))
                return ObjectClassType.BlockReference;
            if (_objectClass.IsDerivedFrom(RXObject.GetClass(typeof(Curve))))
                return ObjectClassType.Curve;

            throw new NotSupportedException($"Object class '{_objectClass.Name}' is not handled.");
        }
    }
}
