/*
 * Pairs three edge event-argument properties with three parameterless handlers, which have no
 * other input declared here.
 */
using EVMENIX.Civil3D.Common.Dtos;

namespace EVMENIX.Civil3D.Contracts
{
    public interface IEdgeEvents
    {
        EdgeModifiedEventArgs ModifiedEventArgs { get; set; }
        EdgeEventArgs DeletedEdgeEventArgs { get; set; }
        EdgeEventArgs BeforeDeletedEdgeEventArgs { get; set; }

        void OnEdgeModified();
        void OnEdgeBeforeDeleted();
        void OnEdgeDeleted();
    }
}
