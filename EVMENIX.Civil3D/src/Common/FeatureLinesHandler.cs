using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;
using EVMENIX.Civil3D.Common.Handlers;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.Wrappers;

namespace EVMENIX.Civil3D.Common
{
    /// <summary>
    /// Coordinates the feature line steps. Handle picks the step by FeatureLineProcessType;
    /// ExecuteAction runs it under its progress meter and takes back the step's block-lot
    /// elements, while Execute runs it directly. One instance can run several steps in turn on the
    /// same elements (get the existing lines, then create the missing ones).
    /// </summary>
    public class FeatureLinesHandler : GeometryHandlerBase
    {
        private readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;
        private readonly Dictionary<FeatureLineProcessType, IFeatureLineHandler> _handlers;
        private FeatureLineProcessType _processType;

        /// <summary>
        /// For the delete step, or any step that needs no site.
        /// </summary>
        public FeatureLinesHandler(BlockLotElements blockLotElements)
            : this(blockLotElements, null, null, null, false)
        {
        }

        /// <summary>
        /// For collecting the feature lines of one site only.
        /// </summary>
        public FeatureLinesHandler(Site site)
            : this(null, null, site, null, false)
        {
        }

        /// <summary>
        /// For getting, creating and adding PI points to the feature lines of a site.
        /// </summary>
        public FeatureLinesHandler(BlockLotElements blockLotElements, Site site, SiteManager siteManager)
            : this(blockLotElements, null, site, siteManager, false)
        {
        }

        /// <summary>
        /// For adding PI points from a surface; with addPiPoints true the PI step also takes the
        /// points' elevations from that surface.
        /// </summary>
        public FeatureLinesHandler(BlockLotElements blockLotElements, SurfaceWrapper surface, Site site, bool addPiPoints)
            : this(blockLotElements, surface, site, null, addPiPoints)
        {
        }

        private FeatureLinesHandler(BlockLotElements blockLotElements, SurfaceWrapper surface, Site site, SiteManager siteManager, bool addPiPoints)
            : base(blockLotElements)
        {
            _handlers = new Dictionary<FeatureLineProcessType, IFeatureLineHandler>
            {
                { FeatureLineProcessType.GetAllFeatureLines, new GetAllFeatureLinesHandler(site, blockLotElements) },
                { FeatureLineProcessType.GetFeatureLinesFromSite, new GetFeatureLinesFromSiteHandler(site) },
                { FeatureLineProcessType.CreateFeatureLine, new CreateFeatureLinesHandler(blockLotElements, site, siteManager) },
                { FeatureLineProcessType.AddPiPoints, new AddPiPointsToFeatureLinesHandler(blockLotElements, surface, addPiPoints) },
                { FeatureLineProcessType.DeleteFeatureLines, new DeleteFeatureLinesHandler(blockLotElements) }
            };
        }

        /// <summary>
        /// Ids collected by the last get step; empty when the current step collects none.
        /// </summary>
        public List<ObjectId> FeatureLineIds =>
            _handlers.TryGetValue(_processType, out var handler) && handler is IGetFeatureLinesHandler getHandler
                ? getHandler.FeatureLineIds
                : new List<ObjectId>();

        /// <summary>
        /// Selects the step; nothing runs until Execute or ExecuteAction. obj is a FeatureLineProcessType.
        /// </summary>
        public override void Handle(object obj = null)
        {
            if (obj is FeatureLineProcessType processType)
            {
                _processType = processType;
            }
        }

        /// <summary>
        /// Runs the selected step directly, without a progress meter.
        /// </summary>
        public void Execute()
        {
            if (!_handlers.TryGetValue(_processType, out var handler))
            {
                GradingFeatureLinesLogger.Debug($"[ERROR] No feature line handler for: {_processType}\n");
                return;
            }

            if (_blockLotElements != null)
                handler.BlockLotElements = _blockLotElements;
            handler.Execute();
            _blockLotElements = handler.BlockLotElements ?? _blockLotElements;
        }

        /// <summary>
        /// Runs the selected step under its progress meter on the current elements and keeps the
        /// elements the step leaves behind.
        /// </summary>
        public override void ExecuteAction()
        {
            if (!_handlers.TryGetValue(_processType, out var handler))
            {
                GradingFeatureLinesLogger.Debug($"[ERROR] No feature line handler for: {_processType}\n");
                return;
            }

            _logger.LogOperation("FeatureLinesHandler.ExecuteAction", $"Running feature line step {_processType}");
            if (_blockLotElements != null)
                handler.BlockLotElements = _blockLotElements;
            handler.ExecuteAction();
            _blockLotElements = handler.BlockLotElements ?? _blockLotElements;
        }

        /// <summary>
        /// The lot line geometry of type T.
        /// </summary>
        public override List<T> GetGeometry<T>()
        {
            return _blockLotElements?.LotLines?.Item1?.OfType<T>().ToList() ?? new List<T>();
        }
    }
}
