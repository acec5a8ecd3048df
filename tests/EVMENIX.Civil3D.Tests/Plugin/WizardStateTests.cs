/*
 * Tests that WizardStateService keeps its state separately for each Document. The payload can be
 * read any number of times, while the project name is returned once and then cleared.
 * ClearWizardSession drops both and the session id, but the drawing keeps its record of having
 * completed the wizard.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using EVMENIX.Civil3D.Common.MVVM.Models;
using EVMENIX.Civil3D.Common.Services;
using Xunit;

namespace EVMENIX.Civil3D.Tests.Plugin;

/// <summary>
/// What the wizard hands the grading work is kept per drawing: the layer payload until the wizard
/// session is cleared, the project name for one read.
/// </summary>
[Collection(StandInHostCollection.Name)]
public class WizardStateTests
{
    [Fact]
    public void EachDrawingKeepsItsOwnPayloadAndProjectNameUntilItsWizardSessionIsCleared()
    {
        Document site = Application.DocumentManager.Add(new Database());
        Document other = Application.DocumentManager.Add(new Database());
        var payload = new LayerConfiguration { ProjectName = "Oak Ridge" };

        WizardStateService.StartWizardSession(site);
        WizardStateService.SetPendingWizard2DPayload(site, payload);
        WizardStateService.SetPendingProjectName(site, "Oak Ridge");
        WizardStateService.SetWizardCompleted(site);

        Assert.Same(payload, WizardStateService.GetPendingWizard2DPayload(site));
        // Reading the payload does not clear it.
        Assert.Same(payload, WizardStateService.GetPendingWizard2DPayload(site));
        Assert.Null(WizardStateService.GetPendingWizard2DPayload(other));
        Assert.Null(WizardStateService.GetAndClearPendingProjectName(other));

        Assert.Equal("Oak Ridge", WizardStateService.GetAndClearPendingProjectName(site));
        // The first read cleared the name.
        Assert.Null(WizardStateService.GetAndClearPendingProjectName(site));

        WizardStateService.SetPendingProjectName(site, "Oak Ridge");
        WizardStateService.ClearWizardSession(site);

        Assert.Null(WizardStateService.GetPendingWizard2DPayload(site));
        Assert.Null(WizardStateService.GetAndClearPendingProjectName(site));
        Assert.Null(WizardStateService.GetWizardSessionId(site));
        // Clearing the session leaves the completion flag set.
        Assert.True(WizardStateService.HasCompletedWizardOnce(site));
        Assert.False(WizardStateService.HasCompletedWizardOnce(other));
    }
}
