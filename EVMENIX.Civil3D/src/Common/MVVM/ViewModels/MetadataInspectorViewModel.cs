using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using EVMENIX.Civil3D.Common.Dtos;

namespace EVMENIX.Civil3D.Common.MVVM.ViewModels
{
    /// <summary>
    /// The operation results shown (and edited) in <c>MetadataInspectorView</c>; Save reads them
    /// back through <see cref="GetProcessResults"/>.
    /// </summary>
    public sealed class MetadataInspectorViewModel : ViewModelBase
    {
        public ObservableCollection<OperationResult> ProcessResults { get; } = new();

        /// <summary>
        /// A new list of the results as they are now.
        /// </summary>
        public List<OperationResult> GetProcessResults()
        {
            return ProcessResults.ToList();
        }
    }
}
