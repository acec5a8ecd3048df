using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using Dtos;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace EVMENIX.Civil3D.Common.Handlers
{
    /// <summary>
    /// Computes ExtensionAverageLimit from the distances between each end of every lot line and the
    /// road centrelines. Outlying large distances are dropped, the rest are averaged, and the
    /// average is multiplied by ExtensionThresholdWeight. When no distance can be used, the limit
    /// falls back to 100.
    /// </summary>
    public class ComputeExtensionAverageHandler : BaseExtensionHandler, IComputeExtensionAverageHandler
    {
        /// <summary>
        /// Zero means no limit has been computed yet. A later successful run only replaces a
        /// non-zero value with a smaller one.
        /// </summary>
        private double _extensionAverageLimit;

        public double ExtensionAverageLimit => _extensionAverageLimit;

        public double ExtensionThresholdWeight
        {
            get => _extensionThresholdWeight;
            set => _extensionThresholdWeight = value;
        }
        /// <summary>
        /// Multiplier applied to the averaged distance. With the default of 2.5, an average of 8
        /// gives a limit of 20.
        /// </summary>
        private double _extensionThresholdWeight = 2.5;

        public ComputeExtensionAverageHandler(BlockLotElements blockLotElements, SurfaceElements projectionElements = null)
            : base(blockLotElements, projectionElements)
        {
        }

        // Implementation of Execute
        public override void Execute()
        {
            ComputeExtensionAverageAction(_extensionThresholdWeight);
        }

        // Implementation of CanRun
        public override bool CanRun()
        {
            // Can run if there are lot lines to compute averages from
            return _blockLotElements.LotLines?.Item1?.Any() == true;
        }

        /// <summary>
        /// Runs in order: early exits, per-edge distance collection in batches, outlier filtering,
        /// averaging, then clamping. OnProcessingEnded is reached on every path.
        /// </summary>
        private void ComputeExtensionAverageAction(double weight)
        {
            _logger.LogOperation("ComputeExtensionAverage", "Starting extension average computation from road center line");

            int numberOfEdges = 0;
            int totalClosestDistances = 0;
            int errors = 0;
            StringBuilder log = new StringBuilder();

            // Get lot lines and road center lines
            var lotLines = _blockLotElements.LotLines?.Item1;
            var roadCenterLines = _blockLotElements.RoadCL?.Item1;

            // With no lot lines, the limit is left as it was, and no default is written.
            if (lotLines == null)
            {
                // Early exit
                OnProcessingEnded();
                return;
            }

            // Check if we have road center lines to measure from
            if (roadCenterLines == null || !roadCenterLines.Any())
            {
                // This check comes before the _canRun check, so missing centrelines set the
                // default of 100 even when the handler cannot otherwise run.
                _logger.LogOperation("ComputeAverage_NoRoadCenterLines", "No road center lines found, using default limit",
                    new Dictionary<string, object> { { "DefaultLimit", 100 } });
                _extensionAverageLimit = 100; // Default limit when no road center lines
                GradingFeatureLinesLogger.Debug("\nNo road center lines found for average calculation. Using default limit of 100\n");
                OnProcessingEnded();
                return;
            }

            int numberOfLotLines = lotLines.Count;

            if(!_canRun)
            {
                // Early exit
                OnProcessingEnded();
                return;
            }

            log.AppendLine($"\nStarting average computation from road center line for {numberOfLotLines} lot lines");
            GradingFeatureLinesLogger.Debug(log.ToString());
            log.Clear();

            OnProcessingStarted(_averageProcessMessage, numberOfLotLines, true);

            _lastProgressUpdate = DateTime.Now;

            List<double> allClosestDistances = new List<double>();

            try
            {
                // All edges are read inside one transaction. Batching only splits the progress
                // reporting and the loop. Complete is called only on the success and cancel paths.
                using (TransactionContext transactionContext = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, "ComputeExtensionAverageAction"))
                {
                    // PERFORMANCE OPTIMIZATION: Process in batches to prevent memory buildup and reduce transaction scope
                    const int AVERAGE_BATCH_SIZE = 100; // Process 100 edges per batch for average computation
                    // Ceiling division. For example, 250 lot lines give (250 + 99) / 100 = 3
                    // batches, the last covering lines 201 to 250.
                    int totalBatches = (numberOfLotLines + AVERAGE_BATCH_SIZE - 1) / AVERAGE_BATCH_SIZE;

                    for (int batchIndex = 0; batchIndex < totalBatches && !_cancel; batchIndex++)
                    {
                        int startIndex = batchIndex * AVERAGE_BATCH_SIZE;
                        // Clamps the last batch to the real count so the index never runs past
                        // lotLines.
                        int endIndex = Math.Min(startIndex + AVERAGE_BATCH_SIZE, numberOfLotLines);

                        UpdateProgressWithThrottling($"Computing averages batch {batchIndex + 1}/{totalBatches} (lines {startIndex + 1}-{endIndex})");

                        // Process this batch of edges
                        for (int i = startIndex; i < endIndex; i++)
                        {
                            // Counts every edge attempted, including those that fail or give no
                            // distance. totalClosestDistances counts only the accepted distances.
                            numberOfEdges++;
                            EdgeWrapperBase edge = null;

                            try
                            {
                                edge = (EdgeWrapperBase)lotLines[i];

                                // Cancellation is checked per edge as well as per batch, so a
                                // cancel takes effect mid-batch. Distances gathered so far are
                                // discarded and the limit is left unchanged.
                                if (_cancel)
                                {
                                    OnProcessingEnded();
                                    transactionContext.Complete();
                                    return;
                                }

                                // Update progress every 15 edges or on last edge
                                if (i % 15 == 0 || i == endIndex - 1)
                                {
                                    UpdateProgressWithThrottling($"Computing average for edge {i + 1}/{numberOfLotLines} ({Math.Round((double)(i + 1) / (double)numberOfLotLines * 100)}%)");
                                }

                                _logger.LogOperation($"ComputeAverage_{i}", "Processing edge for road center line average computation",
                                    new Dictionary<string, object>
                                    {
                                    { "EdgeId", edge.ObjectId.Handle.Value }
                                    });

                                // Calculate extensions to road center lines only
                                try
                                {
                                    // A cached CLExtensionInfo is preferred. Otherwise the
                                    // shortest extension to any centreline is computed with no
                                    // distance cap. Index 0 and index 1 are read as the two ends
                                    // of the line.
                                    var extensionInfo = edge.CLExtensionInfo ??
                                        edge.ExtendToShortest(roadCenterLines, null, double.MaxValue);

                                    // Fewer than two entries means the edge contributes nothing,
                                    // and it is not counted as an error.
                                    if (extensionInfo != null && extensionInfo.Count >= 2)
                                    {
                                        // Collect valid distances from road center lines
                                        var currentDistances = new List<double>();

                                        // ENHANCED: Additional validation to prevent edge case bugs
                                        // 1. Ensure distances are greater than the point tolerance (avoid near-zero values)
                                        double MINIMUM_DISTANCE_THRESHOLD = DocumentManager.GlobalEqualPointTolerance;
                                        
                                        // Rejects distances at or below the point tolerance, so
                                        // lines already touching a centreline do not pull the
                                        // average toward zero. It also rejects the double.MaxValue
                                        // sentinel.
                                        void AddIfValid(double distance)
                                        {
                                            if (distance > MINIMUM_DISTANCE_THRESHOLD && 
                                                distance < double.MaxValue && 
                                                distance > double.MinValue)
                                                currentDistances.Add(distance);
                                        }

                                        if (extensionInfo[0] != null && extensionInfo[0].IsValid)
                                            AddIfValid(extensionInfo[0].ClosestDistance);

                                        if (extensionInfo[1] != null && extensionInfo[1].IsValid)
                                            AddIfValid(extensionInfo[1].ClosestDistance);

                                        // Counted before the Any check so the summary reflects
                                        // every accepted distance.
                                        totalClosestDistances += currentDistances.Count;

                                        if (currentDistances.Any())
                                        {
                                            allClosestDistances.AddRange(currentDistances);

                                            // Log every 50th successful calculation to avoid log spam
                                            if (numberOfEdges % 50 == 0)
                                            {
                                                _logger.LogOperation($"ComputeAverage_{i}_Distances", "Road center line distance computation",
                                                    new Dictionary<string, object>
                                                    {
                                                        { "ValidDistances", currentDistances.Count },
                                                        { "MinDistance", currentDistances.Min() },
                                                        { "MaxDistance", currentDistances.Max() }
                                                    });
                                            }
                                        }
                                    }
                                }
                                catch (Exception distanceEx)
                                {
                                    // A failure on one edge is counted and skipped. The remaining
                                    // edges are still processed.
                                    errors++;

                                    string errorMessage = $"Failed to compute road center line distances for edge. EdgeId: {edge.ObjectId.Handle.Value}";
                                    _logger.LogError($"ComputeAverage_{i}_Distances", errorMessage, distanceEx);

                                    log.AppendLine($"Error computing road center line distances for edge {edge.ObjectId.Handle.Value}: {distanceEx.Message}");

                                    // Output buffered logs periodically
                                    if (errors % 25 == 0)
                                    {
                                        GradingFeatureLinesLogger.Debug(log.ToString());
                                        log.Clear();
                                    }

                                    continue;
                                }
                            }
                            catch (Exception ex)
                            {
                                errors++;

                                // Null-conditional because the failure may occur before edge is
                                // assigned, for example in the cast.
                                string errorMessage = $"Failed to process edge for average computation. EdgeId: {edge?.ObjectId.Handle.Value}";
                                _logger.LogError($"ComputeAverage_{i}_Process", errorMessage, ex);

                                log.AppendLine($"Error processing edge for average: {ex.Message}");

                                // Output buffered logs periodically
                                if (errors % 25 == 0)
                                {
                                    GradingFeatureLinesLogger.Debug(log.ToString());
                                    log.Clear();
                                }

                                // Continue processing other edges
                            }
                        }

                        // Log batch completion
                        UpdateProgressWithThrottling($"Completed averages batch {batchIndex + 1}/{totalBatches}");
                    }

                    if (_cancel)
                    {
                        transactionContext.Complete();
                        return;
                    }

                    // Filter outliers before calculating average
                    var filteredDistances = FilterOutliers(allClosestDistances);
                    int outliersRemoved = allClosestDistances.Count - filteredDistances.Count;

                    if (filteredDistances.Count > 0)
                    {
                        try
                        {
                            double minDistance = filteredDistances.Min();
                            
                            double averagedValue = filteredDistances.Average();
                            
                            // SECONDARY FIX: Ensure minimum reasonable value (safety check)
                            if (averagedValue < minDistance)
                                averagedValue = minDistance;
                            
                            // ADDITIONAL SAFETY: Ensure averaged value is not unreasonably small (less than 0.1)
                            if (averagedValue < 0.1)
                            {
                                averagedValue = 0.1;
                                _logger.LogOperation("ComputeAverage_AdjustedAverage", "Adjusted very small average to minimum threshold",
                                    new Dictionary<string, object> { { "AdjustedAverage", averagedValue } });
                            }

                            // For example, an average of 12.4 with weight 2.5 gives a limit of
                            // 31.0.
                            double finalLimit = averagedValue * weight;
                            
                            // ENHANCED: Final validation of extension limit
                            if (finalLimit >= 0.1) // Only use if it's reasonable (>= 0.1)
                            {
                                // Only update if no limit is set yet or this provides a smaller limit
                                if (_extensionAverageLimit == 0 || finalLimit < _extensionAverageLimit)
                                    _extensionAverageLimit = finalLimit;
                            }

                            _logger.LogOperation("ComputeAverage_Result", "Road center line average computation complete",
                                new Dictionary<string, object>
                                {
                            { "TotalDistances", allClosestDistances.Count },
                            { "FilteredDistances", filteredDistances.Count },
                            { "OutliersRemoved", outliersRemoved },
                            { "MinDistance", minDistance },
                            { "Average", averagedValue },
                            { "ExtensionLimit", _extensionAverageLimit }
                                });

                            log.AppendLine($"\nRoad center line average computation complete:");
                            log.AppendLine($"Found {totalClosestDistances} valid distances across {numberOfEdges} edges");
                            if (outliersRemoved > 0)
                                log.AppendLine($"Filtered out {outliersRemoved} outlier(s) (values far from main cluster)");
                            log.AppendLine($"Using {filteredDistances.Count} distances for average calculation");
                            log.AppendLine($"Min distance: {minDistance:F2}");
                            log.AppendLine($"Average distance: {averagedValue:F2}");
                            log.AppendLine($"Extension limit set to: {_extensionAverageLimit:F2}\n");

                            GradingFeatureLinesLogger.Debug(log.ToString());
                        }
                        catch (Exception calcEx)
                        {
                            string calcError = "Failed to calculate final average from road center line";
                            _logger.LogError("ComputeAverage_Calculation", calcError, calcEx);

                            // Fallback to default
                            _extensionAverageLimit = 100;

                            GradingFeatureLinesLogger.Debug($"\nFailed to calculate extension average from road center line: {calcEx.Message}\nUsing default limit of 100\n");
                        }
                    }
                    else
                    {
                        _logger.LogOperation("ComputeAverage_Default", "No valid road center line distances found, using default limit",
                            new Dictionary<string, object> { { "DefaultLimit", 100 } });

                        // Reached when every edge failed or all distances were rejected by
                        // AddIfValid.
                        _extensionAverageLimit = 100; // Default limit when no valid distances found

                        GradingFeatureLinesLogger.Debug("\nNo valid road center line distances found for average calculation. Using default limit of 100\n");
                    }

                    transactionContext.Complete();
                }
            }
            catch (Exception ex)
            {
                string criticalError = "Critical failure in road center line extension average computation";
                _logger.LogError("ComputeAverage_Critical", criticalError, ex);

                GradingFeatureLinesLogger.Debug($"\nCritical error in road center line extension average computation: {ex.Message}\n");

                // Set default value in case of critical failure
                _extensionAverageLimit = 100;
            }
            finally
            {
                OnProcessingEnded();
            }
        }
        
        /// <summary>
        /// Filters outliers from the distance list using a simple but effective method:
        /// Finds the main cluster of values that are close to each other and removes outliers.
        /// 
        /// Algorithm:
        /// 1. Sort the distances
        /// 2. Find the largest cluster of values that lie close to each other (small relative or absolute gaps)
        /// 3. If that cluster holds enough of the values, remove values far above the cluster maximum
        /// </summary>
        /// <param name="distances">List of distances to filter</param>
        /// <returns>Filtered list with outliers removed</returns>
        private List<double> FilterOutliers(List<double> distances)
        {
            // Null gives an empty list. A single value is returned as it is, unsorted.
            if (distances == null || distances.Count <= 1)
                return distances ?? new List<double>();

            // Sort distances for analysis
            var sortedDistances = distances.OrderBy(d => d).ToList();
            
            // If we have very few distances, don't filter (too small sample size)
            if (sortedDistances.Count <= 3)
                return sortedDistances;

            // Find the largest cluster of values that are close together
            // Start with a single value and expand while the following values remain "close"
            List<double> bestCluster = new List<double>();
            int bestClusterSize = 0;
            double bestClusterMax = 0;

            // Every start index is tried. Because the comparison is strict, on equal sizes the
            // cluster starting at the smallest value wins.
            for (int startIdx = 0; startIdx < sortedDistances.Count; startIdx++)
            {
                var currentCluster = new List<double> { sortedDistances[startIdx] };
                double clusterMin = sortedDistances[startIdx];
                double clusterMax = sortedDistances[startIdx];

                // Expand the cluster while values are close together
                for (int i = startIdx + 1; i < sortedDistances.Count; i++)
                {
                    double nextValue = sortedDistances[i];
                    double gap = nextValue - clusterMax;
                    // When clusterMax is zero, the raw gap is used in place of a ratio.
                    double relativeGap = clusterMax > 0 ? gap / clusterMax : gap;
                    double clusterRange = clusterMax - clusterMin;

                    // Consider values close if:
                    // 1. Relative gap is less than 50%, OR
                    // 2. Absolute gap is less than 1.5x the cluster range (for very small clusters)
                    if (relativeGap <= 0.5 || (clusterRange > 0 && gap <= clusterRange * 1.5))
                    {
                        currentCluster.Add(nextValue);
                        clusterMax = nextValue;
                    }
                    else if (gap > Math.Max(clusterRange * 2, clusterMax))
                    {
                        // Gap is too large, stop expanding this cluster
                        break;
                    }
                }

                // Update best cluster if this one is larger
                if (currentCluster.Count > bestClusterSize)
                {
                    // Stores clusterMax as it stood when the cluster ended. Skipped values above
                    // it are not included.
                    bestClusterSize = currentCluster.Count;
                    bestCluster = currentCluster;
                    bestClusterMax = clusterMax;
                }
            }

            // If we found a reasonable cluster, filter values outside it
            if (bestCluster.Count >= 2)
            {
                // Only filter if the cluster contains enough of the values (>= 30%) or the sample is small
                if (bestCluster.Count >= sortedDistances.Count * 0.3 || sortedDistances.Count <= 10)
                {
                    double clusterMax = bestClusterMax;
                    double clusterRange = clusterMax - bestCluster.Min();

                    // Allow values within a reasonable range of the cluster
                    // Use the larger of: 1.5x cluster max, or cluster max + the larger of 2x cluster range and 0.3x cluster max
                    double maxAllowedValue = Math.Max(
                        clusterMax * 1.5, 
                        clusterMax + Math.Max(clusterRange * 2, clusterMax * 0.3));

                    // Filter distances: keep values within reasonable range
                    var filtered = sortedDistances
                        .Where(d => d <= maxAllowedValue)
                        .ToList();

                    // Log the filtering decision
                    _logger.LogOperation("FilterOutliers", "Outlier filtering applied",
                        new Dictionary<string, object>
                        {
                            { "OriginalCount", distances.Count },
                            { "FilteredCount", filtered.Count },
                            { "OutliersRemoved", distances.Count - filtered.Count },
                            { "MainClusterSize", bestCluster.Count },
                            { "MainClusterMin", bestCluster.Min() },
                            { "MainClusterMax", bestClusterMax },
                            { "ClusterRange", clusterRange },
                            { "OutlierThreshold", maxAllowedValue }
                        });

                    // The returned list is sorted ascending. Callers use only the count, minimum
                    // and average.
                    return filtered;
                }
            }

            // If we couldn't find a good cluster, return all values (safer than over-filtering)
            return sortedDistances;
        }
    }
}
