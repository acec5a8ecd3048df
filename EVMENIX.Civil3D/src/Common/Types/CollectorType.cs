/*
 * Two collector kinds: by surface, or by typed values.
 */
namespace EVMENIX.Civil3D.Common.Types
{
    public enum CollectorType { Surface, TypedValues }
}
