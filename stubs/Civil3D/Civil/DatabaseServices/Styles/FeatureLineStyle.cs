// Stand-in for the Civil 3D .NET API: a feature line style with its plan and model display.
namespace Autodesk.Civil.DatabaseServices.Styles;

public sealed class FeatureLineStyle : StyleBase
{
    private readonly DisplayStyle _plan = new();
    private readonly DisplayStyle _model = new();

    internal FeatureLineStyle() { }

    public DisplayStyle GetFeatureLineDisplayStylePlan() => _plan;

    public DisplayStyle GetFeatureLineDisplayStyleModel() => _model;
}
