using System;
using System.Collections.Generic;
using System.Linq;
using EVMENIX.Civil3D.Common.Core;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.MVVM.Models;
using EVMENIX.Civil3D.Common.Processors;
using Microsoft.Web.WebView2.Wpf;
using Core;

namespace EVMENIX.Civil3D.Common.MVVM.ViewModels
{
    /// <summary>
    /// Checks that the drawing holds what a grading run needs before its layers are reviewed:
    /// curve layers (on their own or inside block references) for the 2D line work, and surfaces
    /// as well for the 3D line work. It collects the drawing's curve layers, surfaces, block
    /// reference layers, sites and corridor feature line codes; the
    /// <see cref="FeatureLinesValidity"/> flags it sets notify the layer manager, which opens the
    /// layer review once the requirements are met. When they are not, the layer manager shows this
    /// view model's page (<c>validate-feat-line-tool</c>), which reads the flags from the
    /// <c>featureLinesValidity</c> host object.
    /// </summary>
    public class ValidateFeatureLineToolViewModel : ViewModelBase
    {
        /// <summary>Host object name of the validity flags.</summary>
        public const string ValidityHostName = "featureLinesValidity";

        private readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;
        private readonly FeatureLinesValidity _validity = new FeatureLinesValidity(false, false, false, false);
        private readonly SiteManager? _siteManager;
        private string _lineWorkType = "2D";
        private List<SiteModel> _sites = new List<SiteModel>();
        private List<string> _corridorFeatureLineCodes = new List<string>();

        /// <summary>
        /// Validates the drawing for a grading work, listing the sites of <paramref name="siteManager"/>.
        /// </summary>
        public ValidateFeatureLineToolViewModel(SiteManager siteManager, GradingFeatureLinesLayerManager layerManager)
        {
            _siteManager = siteManager;
            Initialize(layerManager);
        }

        /// <summary>
        /// Validates the drawing for a check command, listing the drawing's sites.
        /// </summary>
        public ValidateFeatureLineToolViewModel(GradingFeatureLinesLayerManager layerManager)
        {
            Initialize(layerManager);
        }

        /// <summary>Curve layers of the drawing that are not surface layers (name and value are the layer name).</summary>
        public List<LayerModel> Layers { get; private set; } = new List<LayerModel>();

        /// <summary>Surfaces of the drawing (name = layer, value = surface name).</summary>
        public List<LayerModel> SurfaceLayers { get; private set; } = new List<LayerModel>();

        /// <summary>Layers inside block references (name = the block reference's layer, value = the inner layer).</summary>
        public List<LayerModel> ExistingBlockReferenceLayers { get; private set; } = new List<LayerModel>();

        /// <summary>
        /// True when the drawing meets the requirements of the line work type: curve layers, plus
        /// surfaces for the 3D line work.
        /// </summary>
        public bool CanExecute => _validity.HasLayers && (Is2D || _validity.HasSurfaces);

        private bool Is2D => !string.Equals(_lineWorkType, "3D", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Sets the line work type ("2D" or "3D"; anything else counts as 2D) the requirements are
        /// checked for.
        /// </summary>
        public void SetLineWorkType(string lineWorkType)
        {
            _lineWorkType = string.Equals(lineWorkType?.Trim(), "3D", StringComparison.OrdinalIgnoreCase) ? "3D" : "2D";
            _logger.LogOperation("ValidateFeatureLineToolViewModel.SetLineWorkType", "Line work type set for validation",
                new Dictionary<string, object>
                {
                    ["LineWorkType"] = _lineWorkType,
                    ["HasLayers"] = _validity.HasLayers,
                    ["HasSurfaces"] = _validity.HasSurfaces,
                    ["CanExecute"] = CanExecute
                });
        }

        /// <inheritdoc />
        public override void OnLoaded(WebView2 webView)
        {
            base.OnLoaded(webView);
            webView.CoreWebView2.AddHostObjectToScript(ValidityHostName, _validity);
            webView.CoreWebView2.AddHostObjectToScript("lineWorkType", _lineWorkType);
            webView.CoreWebView2.AddHostObjectToScript("webSocketUrl", WebSocketServerManager.ListenerUrl);
        }

        private void Initialize(GradingFeatureLinesLayerManager layerManager)
        {
            // The layer manager hears every change of the flags set below.
            if (layerManager != null)
            {
                _validity.FeatureLinesRequirementsChange += layerManager.On_FeatureLinesRequirementsChangeAsync;
            }

            CollectDrawingContents();

            _validity.HasLayers = Layers.Count > 0 || ExistingBlockReferenceLayers.Count > 0;
            _validity.HasSurfaces = SurfaceLayers.Count > 0;
            _validity.HasSites = _sites.Count > 0;
            _validity.HasCorridors = _corridorFeatureLineCodes.Count > 0;

            _logger.LogOperation("ValidateFeatureLineToolViewModel.Initialize", "Collected drawing contents for validation",
                new Dictionary<string, object>
                {
                    ["Layers"] = Layers.Count,
                    ["Surfaces"] = SurfaceLayers.Count,
                    ["BlockReferenceLayers"] = ExistingBlockReferenceLayers.Count,
                    ["Sites"] = _sites.Count,
                    ["CorridorCodes"] = _corridorFeatureLineCodes.Count
                });
        }

        /// <summary>
        /// Each source is read on its own; one that fails is logged and left empty.
        /// </summary>
        private void CollectDrawingContents()
        {
            try
            {
                Layers = (LayerManager.FilterNoSurfaceLayerNames() ?? new System.Collections.ObjectModel.ObservableCollection<string>())
                    .Where(name => !string.IsNullOrEmpty(name))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Select(name => new LayerModel(name, name))
                    .ToList();
            }
            catch (Exception ex)
            {
                _logger.LogError("ValidateFeatureLineToolViewModel.CollectDrawingContents", "Failed to collect curve layers", ex);
            }

            try
            {
                SurfaceLayers = SurfaceProcessor.GetAllSurfacesLayerNames() ?? new List<LayerModel>();
            }
            catch (Exception ex)
            {
                _logger.LogError("ValidateFeatureLineToolViewModel.CollectDrawingContents", "Failed to collect surfaces", ex);
            }

            try
            {
                var blockReferenceLayers = LayerManager.GetBlockReferenceLayers();
                ExistingBlockReferenceLayers = blockReferenceLayers == null
                    ? new List<LayerModel>()
                    : blockReferenceLayers
                        .SelectMany(entry => (entry.Value ?? new System.Collections.ObjectModel.ObservableCollection<string>())
                            .Where(inner => !string.IsNullOrEmpty(inner))
                            .Select(inner => new LayerModel(entry.Key, inner)))
                        .ToList();
            }
            catch (Exception ex)
            {
                _logger.LogError("ValidateFeatureLineToolViewModel.CollectDrawingContents", "Failed to collect block reference layers", ex);
            }

            try
            {
                var siteNames = (_siteManager ?? new SiteManager()).SiteNames ?? new List<string>();
                _sites = siteNames
                    .Where(name => !string.IsNullOrEmpty(name))
                    .Select(name => new SiteModel(name))
                    .ToList();
            }
            catch (Exception ex)
            {
                _logger.LogError("ValidateFeatureLineToolViewModel.CollectDrawingContents", "Failed to collect sites", ex);
            }

            try
            {
                _corridorFeatureLineCodes = (LayerManager.GetCorridorFeatureLineCodeNames() ?? new System.Collections.ObjectModel.ObservableCollection<string>())
                    .Where(name => !string.IsNullOrEmpty(name))
                    .ToList();
            }
            catch (Exception ex)
            {
                _logger.LogError("ValidateFeatureLineToolViewModel.CollectDrawingContents", "Failed to collect corridor feature line codes", ex);
            }
        }
    }
}
