/*
 * Builds a layer recognition report for the block/lot elements, the road surface and the selected
 * site, shows it in a message box and then sets the block/lot elements' CanExecute flag. The
 * constructor picks the surface and block/lot wrappers out of the project wrappers and stores them
 * with the site in fields. HandleLayersRecognition reads those fields rather than its argument, so
 * the constructor's choices decide what is reported.
 */
using EVMENIX.Civil3D.Common.Contracts;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.MVVM.Models;
using EVMENIX.Civil3D.Common.Types;
using System.Text;
using System.Windows;


namespace EVMENIX.Civil3D.Common.Handlers
{
    public class ObjectsAndLayersRecognitionHandler : IHandleRecognition
    {
        private BlockLotElements _blockLotElements;
        private SurfaceElements _surfaces;
        private SiteModel _selectedSite;

        /// <summary>
        /// Wrappers of any other type are ignored. If several wrappers share a type, the last one
        /// in the list wins, and a type that never appears leaves its field null.
        /// </summary>
        public ObjectsAndLayersRecognitionHandler(List<ProjectWrappers> projectWrappers, SiteModel selectedSite)
        {
            _selectedSite = selectedSite;

            foreach (var wrapper in projectWrappers)
            {
                if (wrapper is SurfaceElements surface)
                {
                    _surfaces = surface;
                }
                else if (wrapper is BlockLotElements blockLot)
                {
                    _blockLotElements = blockLot;
                }
            }

        }

        public BlockLotElements Get_blockLotElements() => _blockLotElements;

        public void HandleLayersRecognition(BlockLotElements blockLotElements)
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("Recognized Layers:");
            sb.AppendLine("\n");
            sb.AppendLine("Block Lot Elements:");
            // Each layer line shows the detected name only when Detection is Detected and Name is
            // non-null. Otherwise it shows the text from ConcatNoneDetected for that detection
            // value, so a Detected entry with a null name still falls to
            // ConcatNoneDetected(Detected).
            var LotLineLayer = _blockLotElements.LotLines?.Item2.Detection == ObjectDetectionType.Detected && _blockLotElements.LotLines?.Item2.Name is not null ? _blockLotElements.LotLines?.Item2.Name : ObjectDetectionUtils.ConcatNoneDetected((ObjectDetectionType)_blockLotElements.LotLines?.Item2.Detection!);
            sb.AppendLine($"Lot Line Layer: {LotLineLayer}");

            var RightOfWaysLayer = _blockLotElements.RightOfWays?.Item2.Detection == ObjectDetectionType.Detected && _blockLotElements.RightOfWays?.Item2.Name is not null ? _blockLotElements.RightOfWays?.Item2.Name : ObjectDetectionUtils.ConcatNoneDetected((ObjectDetectionType)_blockLotElements.RightOfWays?.Item2.Detection!);
            sb.AppendLine($"Right Of Ways Layer: {RightOfWaysLayer}");

            var CurbLayer = _blockLotElements.Curbs?.Item2.Detection == ObjectDetectionType.Detected && _blockLotElements.Curbs?.Item2.Name is not null ? _blockLotElements.Curbs?.Item2.Name : ObjectDetectionUtils.ConcatNoneDetected((ObjectDetectionType)_blockLotElements.Curbs?.Item2.Detection!);
            sb.AppendLine($"Curb Layer: {CurbLayer}");

            var EdgeOfPavementLayer = _blockLotElements.EdgeOfPavements?.Item2.Detection == ObjectDetectionType.Detected && _blockLotElements.EdgeOfPavements?.Item2.Name is not null ? _blockLotElements.EdgeOfPavements?.Item2.Name : ObjectDetectionUtils.ConcatNoneDetected((ObjectDetectionType)_blockLotElements.EdgeOfPavements?.Item2.Detection!);
            sb.AppendLine($"Edge Of Pavement Layer: {EdgeOfPavementLayer}");

            var EdgeOfSwaleLayer = _blockLotElements.EdgeOfSwale?.Item2.Detection == ObjectDetectionType.Detected && _blockLotElements.EdgeOfSwale?.Item2.Name is not null ? _blockLotElements.EdgeOfSwale?.Item2.Name : ObjectDetectionUtils.ConcatNoneDetected((ObjectDetectionType)_blockLotElements.EdgeOfSwale?.Item2.Detection!);
            // Edge of swale is labelled optional and is left out of the CanExecute check below.
            sb.AppendLine($"Edge Of Swale Layer: {EdgeOfSwaleLayer} (Optional)");

            var RoadCenterLineLayer = _blockLotElements.RoadCL?.Item2.Detection == ObjectDetectionType.Detected && _blockLotElements.RoadCL?.Item2.Name is not null ? _blockLotElements.RoadCL?.Item2.Name : ObjectDetectionUtils.ConcatNoneDetected((ObjectDetectionType)_blockLotElements.RoadCL?.Item2.Detection!);
            sb.AppendLine($"Road Center Line Layer: {RoadCenterLineLayer}\n");


            sb.AppendLine("Surfaces:");
            // Unlike the block/lot entries, the surface entry is read without null-conditional
            // access.
            var TinSurfaceLayer = _surfaces.Roads.Item2.Detection == ObjectDetectionType.Detected && _surfaces.Roads.Item2.Name is not null ? _surfaces.Roads.Item2.Name : ObjectDetectionUtils.ConcatNoneDetected(_surfaces.Roads.Item2.Detection);
            sb.AppendLine($"Road Combo Surface Layer: {TinSurfaceLayer}\n");


            sb.AppendLine("Sites:");
            // A null site is reported as not detected.
            var SiteNameLayer = _selectedSite != null && _selectedSite.Detection == ObjectDetectionType.Detected && _selectedSite.Name is not null ? _selectedSite.Name : _selectedSite != null ? ObjectDetectionUtils.ConcatNoneDetected(_selectedSite.Detection) : "Not detected";
            sb.AppendLine($"Site Name: {SiteNameLayer}\n");

            sb.AppendLine("\nPlease double check relevant layers exist and match the expected recognized layer type.");

            // The dialog blocks until the user dismisses it, so CanExecute is only updated after
            // it closes.
            MessageBox.Show(sb.ToString());

            // Only lot lines, right of ways, edge of pavement and road centre line must be
            // detected, and curbs are not checked. A null entry makes its lifted comparison false,
            // which fails the whole flag.
            var flag = _blockLotElements.LotLines?.Item2.Detection == ObjectDetectionType.Detected && _blockLotElements.RightOfWays?.Item2.Detection == ObjectDetectionType.Detected &&
            _blockLotElements.EdgeOfPavements?.Item2.Detection == ObjectDetectionType.Detected && _blockLotElements.RoadCL?.Item2.Detection == ObjectDetectionType.Detected;

            var firstFlag = _surfaces.Roads.Item2.Detection == ObjectDetectionType.Detected;

            // A null site yields null, which does not equal Detected, so the result is false.
            var otherFlags = _selectedSite?.Detection == ObjectDetectionType.Detected;

            // All three results must be true. For example, with every layer and the surface
            // detected but no selected site, CanExecute becomes false.
            _blockLotElements.CanExecute = flag & firstFlag & otherFlags;
        }
    }
}
