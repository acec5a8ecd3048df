namespace EVMENIX.Civil3D.Common.Core;

using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using global::Dtos;
using Handlers;
using Loggers;
using Managers;
using Types;
using Wrappers;

/// <summary>
/// Enhanced error handler for the Grading Feature Lines system with comprehensive logging
/// </summary>
public class GradingFeatureLinesErrorHandler
{
	#region Constructor

	private readonly Editor _editor;
	private readonly Database _database;
	private readonly GradingFeatureLinesLogger _logger;
	private readonly LabelManager _labelManager;
	private readonly LayerManager _layerManager;
	private LabelManager? _syncLabelManager;

	public GradingFeatureLinesErrorHandler(Editor editor, Database database)
	{
		_editor = editor;
		_database = database;
		_logger = GradingFeatureLinesLogger.Instance;
		_labelManager = new LabelManager(database, editor);
		_layerManager = new LayerManager(database, editor);
	}

	/// <summary>
	/// Sets a custom LabelManager for sync data during 2D error checking
	/// </summary>
	public void SetSyncLabelManager(LabelManager syncLabelManager)
	{
		// A null manager is only logged and ignored, so the earlier sync manager, if any, stays in
		// place.
		if (syncLabelManager == null)
		{
			_logger.LogMessage("[GradingFeatureLinesErrorHandler] WARNING: SetSyncLabelManager called with null!", LogLevel.Warning);
			return;
		}

		_syncLabelManager = syncLabelManager;
		// The sync manager is also passed to the error handler's own LabelManager, so highlighting
		// during 2D checks can use the sync labels.
		_labelManager.SetSyncLabelManager(syncLabelManager);
		_logger.LogMessage($"[GradingFeatureLinesErrorHandler] Sync LabelManager set. Error handler LabelManager: {LabelManager.GetLabels().Count} labels, Sync LabelManager: {LabelManager.GetLabels().Count} labels.", LogLevel.Info);
	}

	#endregion

	#region Public Methods

	/// <summary>
	/// Development flags to disable processing passes during testing
	/// </summary>
	internal const bool DisableOverlapPasses = false;
	internal const bool StopAfterSplitGraphReview = false;
	internal const bool DisablePassesBetweenSplitAndHighlight = false;

	/// <summary>
	/// Retrieves existing labels from the database for the specified geometry
	/// </summary>
	/// <param name="blockLotObjectsDict">Dictionary of block lot objects</param>
	/// <param name="labelLayerPatterns">Layer patterns for label detection</param>
	/// <returns>List of ObjectIds for existing labels</returns>
	public List<ObjectId> GetExistingLabelErrors(
		Dictionary<string, List<GeometryWrapperBase>> blockLotObjectsDict,
		List<Dictionary<string, List<string>>> labelLayerPatterns)
	{
		var errorLabels = new ErrorLabels(
			blockLotObjectsDict,
			labelLayerPatterns
		);

		var allGeometry = new List<GeometryWrapperBase>();

		if (errorLabels.FeatureLines.Item1 != null)
			allGeometry.AddRange(errorLabels.FeatureLines.Item1);

		if (errorLabels.Extends.Item1 != null)
			allGeometry.AddRange(errorLabels.Extends.Item1);

		if (errorLabels.Splits.Item1 != null)
			allGeometry.AddRange(errorLabels.Splits.Item1);

		if (errorLabels.Adjacents.Item1 != null)
			allGeometry.AddRange(errorLabels.Adjacents.Item1);

		// Only the Item1 geometry of each label group is gathered. Null groups are skipped, and an
		// empty result gives an empty list.
		return allGeometry.Count <= 0 ? [] : allGeometry.Select(geom => geom.ObjectId).ToList();
	}

	/// <summary>
	/// Processes and highlights errors by type (generic method for all error types)
	/// </summary>
	public void HighlightErrorsByType(ref BlockLotElementsStructure blockLotElements, bool displayFlags, ProcessType errorType)
	{
		// A fresh handler for each call, so state from earlier highlight calls is not carried
		// over.
		var errorHandler = new HighlightErrorHandler(_editor, _layerManager, _labelManager, blockLotElements.Item1, displayFlags);
		errorHandler.Handle(errorType);
		errorHandler.ExecuteAction();

		// The handler may replace the geometry list, so the structure is updated before counting,
		// and the counts reflect what the handler returned.
		blockLotElements.SetGeometry(errorHandler.GeometryBase);

		var params2 = new Dictionary<string, object>
		{
			{ "TotalObjects", blockLotElements.Item1.Count },
			{ $"HighlightErrorType.{errorType}", blockLotElements.Item1.Count(ll => ll is not EdgeWrapperBase { StartNode.HasAdjacent: true, EndNode.HasAdjacent: true }) }
		};
		_logger.LogOperation("HighlightErrors", "Error highlighting completed", params2);
	}

	/// <summary>
	/// Processes and highlights all error types for comprehensive visualization
	/// Uses systematic validation pattern for nodes, overlaps, and splits logic
	/// </summary>
	/// <param name="blockLotElements">Block lot elements structure to process</param>
	/// <param name="displayFlags">Display settings for error visualization</param>
	public void HighlightAllErrors(ref BlockLotElementsStructure blockLotElements, bool displayFlags)
	{
		var errorProcessor = new UnifiedErrorProcessor(_editor, _layerManager, _labelManager, blockLotElements.Item1, _logger, displayFlags);
		errorProcessor.ProcessAllErrorTypes();

		// Both the returned geometry and the error count come from the shared handler after all
		// passes have run.
		blockLotElements.SetGeometry(errorProcessor.GetProcessedGeometry());

		var params2 = new Dictionary<string, object>
		{
			{ "TotalErrors", blockLotElements.Item1.Count(fl =>
				{
					var edge = fl as EdgeWrapperBase;
					// An invalid ObjectId counts as an error on its own, so non-edge geometry is
					// counted only when its id is invalid.
					return !fl.ObjectId.IsValid
						|| edge?.Attributes?.ExtendResult?.HasError == true
						|| edge?.Attributes?.NodesResult?.HasError == true
						|| edge?.Attributes?.ExtendResult?.HasError == true
						|| edge?.Attributes?.FeatureLineResult?.HasError == true
						|| edge?.Attributes?.SiteResult?.HasError == true
						|| edge?.Attributes?.PiPointsResult?.HasError == true
						|| edge?.Attributes?.SplitResult?.HasError == true
						|| edge?.Attributes?.OverlapResult?.HasError == true;
				}) }
		};
		_logger.LogOperation("HighlightAllErrors", "All error highlighting completed", params2);
	}

	/// <summary>
	/// Processes and highlights all error types for comprehensive visualization in 2D only (no elevation labels)
	/// Uses systematic validation pattern for nodes, overlaps, and splits logic but excludes elevations
	/// </summary>
	/// <param name="blockLotElements">Block lot elements structure to process</param>
	/// <param name="displayFlags">Display settings for error visualization</param>
	public void Highlight2DErrors(ref BlockLotElementsStructure blockLotElements, bool displayFlags)
	{
		var errorProcessor = new UnifiedErrorProcessor(_editor, _layerManager, _labelManager, blockLotElements.Item1, _logger, displayFlags, process2DOnly: true);
		errorProcessor.ProcessAllErrorTypes();

		blockLotElements.SetGeometry(errorProcessor.GetProcessedGeometry());

		var params2 = new Dictionary<string, object>
		{
			{ "TotalErrors", blockLotElements.Item1.Count(fl =>
				{
					var edge = fl as EdgeWrapperBase;
					// Only the checks that run in 2D mode are counted here, so elevation, PI point
					// and site results from an earlier full run are not included in this total.
					return !fl.ObjectId.IsValid
						|| edge?.Attributes?.NodesResult?.HasError == true
						|| edge?.Attributes?.SplitResult?.HasError == true
						|| edge?.Attributes?.OverlapResult?.HasError == true;
				}) }
		};
		_logger.LogOperation("Highlight2DErrors", "2D error highlighting completed", params2);
	}

	/// <summary>
	/// Determines if a geometry object has an error for the specified process type.
	/// </summary>
	/// <param name="geometry">The geometry object to check for errors.</param>
	/// <param name="errorType">The type of error to check for.</param>
	/// <returns>True if the geometry has an error, false otherwise.</returns>
	private static bool HasError(GeometryWrapperBase geometry, ProcessType errorType)
	{
		// Only edges carry results, so all other geometry reports no error here, even for
		// FeatureLines with an invalid id.
		if (geometry is not EdgeWrapperBase edge)
			return false;

		return errorType switch
		{
			ProcessType.FeatureLines => !geometry.ObjectId.IsValid,
			ProcessType.Extensions => edge.Attributes?.ExtendResult?.HasError == true,
			ProcessType.Splits => edge.Attributes?.SplitResult?.HasError == true,
			ProcessType.Nodes => edge.StartNode == null || edge.EndNode == null || !edge.StartNode.HasAdjacent || !edge.EndNode.HasAdjacent,
			ProcessType.Overlaps => edge.Attributes?.OverlapResult?.HasError == true,
			ProcessType.Elevations => edge.Attributes?.ElevationResult?.HasError == true,
			ProcessType.PiPoints => edge.Attributes?.PiPointsResult?.HasError == true,
			ProcessType.Site => edge.Attributes?.SiteResult?.HasError == true,
			_ => false
		};
	}

	/// <summary>
	/// Unified error processor that eliminates code duplication and provides consistent error handling
	/// </summary>
	private class UnifiedErrorProcessor
	{
		private readonly Editor _editor;
		private readonly LayerManager _layerManager;
		private readonly LabelManager _labelManager;
		private readonly List<GeometryWrapperBase> _lotLinesGeometry;
		private readonly GradingFeatureLinesLogger _logger;
		private HighlightErrorHandler _errorHandler;
		private readonly bool _process2DOnly;

		/// <summary>
		/// Order matters: each pass runs on the same handler, so later checks see the geometry
		/// earlier passes left behind. Splits and overlaps run before nodes, so adjacency is judged
		/// on geometry those passes have already processed.
		/// </summary>
		private readonly (ProcessType ErrorType, string Name)[] _errorTypes = new[]
		{
			(ProcessType.Splits, "Splits"),
			(ProcessType.Overlaps, "Overlaps"),
			(ProcessType.RightOfWaysOverlaps, "RightOfWays Overlaps"),
			(ProcessType.Nodes, "Nodes"),
			(ProcessType.FeatureLines, "Feature Lines"),
			(ProcessType.Extensions, "Extensions"),
			(ProcessType.Elevations, "Elevations"),
			(ProcessType.PiPoints, "Pi Points"),
			(ProcessType.Site, "Site")
		};

		/// <summary>
		/// The 2D set is the first four passes of the full list in the same order, so a 2D run
		/// matches the start of a full run with no elevation, PI point or site labels.
		/// </summary>
		private readonly (ProcessType ErrorType, string Name)[] _errorTypes2D = new[]
		{
			(ProcessType.Splits, "Splits"),
			(ProcessType.Overlaps, "Overlaps"),
			(ProcessType.RightOfWaysOverlaps, "RightOfWays Overlaps"),
			(ProcessType.Nodes, "Nodes")
		};

		public UnifiedErrorProcessor(Editor editor, LayerManager layerManager, LabelManager labelManager,
			List<GeometryWrapperBase> lotLinesGeometry, GradingFeatureLinesLogger logger, bool displayFlags, bool process2DOnly = false)
		{
			_editor = editor;
			_layerManager = layerManager;
			_labelManager = labelManager;
			_lotLinesGeometry = lotLinesGeometry;
			_logger = logger;
			_process2DOnly = process2DOnly;
			// One handler for all passes, so each pass builds on the geometry and labels of the
			// ones before it.
			_errorHandler = new HighlightErrorHandler(editor, layerManager, labelManager, lotLinesGeometry, displayFlags);
		}

		public List<GeometryWrapperBase> GetProcessedGeometry() => _errorHandler.GeometryBase;

		public void ProcessAllErrorTypes()
		{
			// Use 2D error types if process2DOnly is true
			var errorTypesToProcess = _process2DOnly ? _errorTypes2D : _errorTypes;
			
			// Process each error type
			foreach (var (errorType, name) in errorTypesToProcess)
			{
				_logger.LogOperation($"Starting{name}Check", $"Beginning validation for {name}", null);
				_errorHandler.Handle(errorType);
				_errorHandler.ExecuteAction();

				var operationParams = new Dictionary<string, object>
				{
					{ "ErrorType", name },
					{ "ErrorCount", _errorHandler.GeometryBase.Count(ll => HasError(ll, errorType)) }
				};
				_logger.LogOperation($"Highlight{name}Errors", $"{name} error highlighting completed", operationParams);
			}
		}
	}

	#endregion

}
