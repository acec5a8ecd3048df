/*
 * Turns an adjacency map of nodes and edges into paths, then into continuous central lines.
 * GetAllPaths starts a traversal at each unvisited edge of every naked node.
 * GetContinuousCentralLines then traces spines over each path's interior edges with SpineUtils and
 * grows them with naked-ended edges. It hands the naked edges left over to ProcessNakedEdges. One
 * visited-edge set spans all paths in a call, so an edge placed in one line is skipped as a start
 * for later ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Wrappers;

namespace EVMENIX.Civil3D.Common.Utils
{
    public class PathUtils
    {
        public static List<PathWrapper> GetAllPaths(Dictionary<NodeWrapper, List<EdgeWrapperBase>> adjacencyList)
        {
            var allPaths = new List<PathWrapper>();
            // Shared by every TraversePath call below, so an edge recorded during one traversal is
            // not used to start another path.
            var visitedEdges = new HashSet<EdgeWrapperBase>();

            foreach (var nodeEdges in adjacencyList.Where(nE => nE.Key.IsNaked)) // Only consider naked ends
            {
                var node = nodeEdges.Key;

                foreach (var edge in nodeEdges.Value)
                {
                    if (!visitedEdges.Contains(edge))
                    {
                        var path = new PathWrapper();
                        path.TraversePath(adjacencyList, node, visitedEdges);

                        // Paths holding one element or none are dropped.
                        if (path.Path.Count > 1)
                            allPaths.Add(path);
                    }
                }
            }

            return allPaths;
        }

        public List<List<EdgeWrapperBase>> GetContinuousCentralLines(List<PathWrapper> paths)
        {
            List<List<EdgeWrapperBase>> continuousLines = new List<List<EdgeWrapperBase>>();
            HashSet<EdgeWrapperBase> visitedEdges = new HashSet<EdgeWrapperBase>();

            using TransactionContext context = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, "GetContinuousCentralLines");

            // The transaction opened above stays open through this loop because
            // SpineUtils.ExtendAtNode reads candidate curves from the document's top transaction.
            foreach (var p in paths)
            {
                var path = p.Path;

                // Interior edges have no naked end and starting edges have at least one, so every
                // edge of the path falls in exactly one of the two lists.
                var nonNakedEdges = path.Where(edge => !edge.StartNode.IsNaked && !edge.EndNode.IsNaked).ToList();

                var startingEdges = path.Where(edge => edge.StartNode.IsNaked || edge.EndNode.IsNaked).ToList();

                if (nonNakedEdges.Any())
                {
                    var spineNodes = (new List<EdgeWrapperBase>(), (NodeWrapper)null, (NodeWrapper)null);
                    foreach (var centreEdge in nonNakedEdges)
                    {
                        if (visitedEdges.Contains(centreEdge)) continue; // Avoid reprocessing visited edges

                        // Traces only among interior edges. The tuple carries the spine plus the
                        // nodes where its backward and forward traces stopped, which
                        // ExtendSpineWithNakedEdges grows from.
                        spineNodes = SpineUtils.TraceSpineWithoutAngles(centreEdge, nonNakedEdges, visitedEdges);

                        if (spineNodes.Item1.Count >= 1)
                        {
                            SpineUtils.ExtendSpineWithNakedEdges(spineNodes!, path, visitedEdges);
                            continuousLines.Add(spineNodes.Item1); // Store spine
                            // Drops the edges now held by this spine from the naked start edges.
                            startingEdges = startingEdges.Except(spineNodes.Item1).ToList();
                        }

                        foreach (var e in spineNodes.Item1)
                        {
                            visitedEdges.Add(e);
                        }
                    }

                    // Traces the naked edges that no spine extension attached.
                    ProcessNakedEdges(continuousLines, visitedEdges, path, startingEdges);
                }
                else
                {
                    // With no interior edge, every edge here has at least one naked end, so this
                    // keeps only edges with exactly one naked end and leaves out edges naked at
                    // both ends.
                    List<EdgeWrapperBase> edgesToProcess = path.Where(edge => !edge.StartNode.IsNaked || !edge.EndNode.IsNaked).ToList();
                    ProcessNakedEdges(continuousLines, visitedEdges, path, edgesToProcess);
                }
            }

            context.Complete();
            return continuousLines;
        }

        /// <summary>
        /// Traces a spine from each still-unvisited starting edge and merges it into the newest
        /// earlier spine that shares a node. A trace of a single edge is discarded and its edge
        /// stays unvisited, so a later starting edge can still pick it up.
        /// </summary>
        private void ProcessNakedEdges(List<List<EdgeWrapperBase>> continuousLines, HashSet<EdgeWrapperBase> visitedEdges, List<EdgeWrapperBase> path, List<EdgeWrapperBase> startingEdges)
        {
            List<List<EdgeWrapperBase>> nakedSpine = new List<List<EdgeWrapperBase>>();

            foreach (var startEdge in startingEdges)
            {
                if (visitedEdges.Contains(startEdge)) continue;

                var spine = SpineUtils.TraceSpineUsingHalfEdges(startEdge, path, visitedEdges);

                if (spine.Count > 1)
                {
                    // Check if there's an existing spine that can be merged
                    var mergedWithExisting = false;
                    for (int i = nakedSpine.Count - 1; i >= 0; i--)
                    {
                        if (SpineUtils.CanMergeSpines(nakedSpine[i], spine))
                        {
                            // MergeSpines keeps nakedSpine[i]'s edges first and appends only the
                            // new spine's edges not already present.
                            nakedSpine[i] = SpineUtils.MergeSpines(nakedSpine[i], spine);
                            mergedWithExisting = true;
                            break;
                        }
                    }

                    // If couldn't merge with any existing spine, add as new one
                    if (!mergedWithExisting)
                    {
                        nakedSpine.Add(spine);
                    }

                    foreach (var edge in spine)
                    {
                        visitedEdges.Add(edge);
                    }
                }
            }

            continuousLines.AddRange(nakedSpine);
        }
    }
}
