/*
 * Declares a view model for preset association whose only behaviour is inherited from
 * ViewModelBase.
 */
using EVMENIX.Civil3D.Common.Extensions;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.MVVM.Models;
using EVMENIX.Civil3D.Common.Services;
using System.Diagnostics.CodeAnalysis;

namespace EVMENIX.Civil3D.Common.MVVM.ViewModels
{
    /// <summary>
    /// Adds nothing beyond ViewModelBase.
    /// </summary>
    public class PresetAssociationViewModel : ViewModelBase
    {
        /// <summary>
        /// The empty body means construction does only what the ViewModelBase constructor does.
        /// </summary>
        public PresetAssociationViewModel() { }
    }
}
