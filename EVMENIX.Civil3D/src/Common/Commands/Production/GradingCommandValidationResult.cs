/*
 * Holds the outcome of checking whether a grading command may proceed: a validity flag, flags for
 * JSON presence and invalid 2D/3D attributes, error text and title, a hold-up modal and a
 * pre-file-check gate decision.
 */
#pragma warning disable CA1416, CA1859

using Autodesk.AutoCAD.ApplicationServices;
using EVMENIX.Civil3D.Common.Core;
using EVMENIX.Civil3D.Common.Core.PreFileCheck;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Services;

namespace EVMENIX.Civil3D.Common.Commands.Production;

public class GradingCommandValidationResult
{
    public bool IsValid { get; set; }
    public bool JsonExists { get; set; }
    public bool HasInvalid2DAttributes { get; set; }
    public bool HasInvalid3DAttributes { get; set; }
    public string? ErrorMessage { get; set; }
    public string? ErrorTitle { get; set; }
    public Modal? HoldUpModal { get; set; }
    public PreFileCheckGateDecision? PreFileCheckDecision { get; set; }
}
