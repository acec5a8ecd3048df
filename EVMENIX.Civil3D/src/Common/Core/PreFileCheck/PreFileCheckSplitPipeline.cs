using System;
using System.Collections.Generic;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Handlers;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Wrappers;
using Utils.CurveUtils;

namespace EVMENIX.Civil3D.Common.Core.PreFileCheck
{
    /// <summary>
    /// Runs the collect phase and then the construct phase of the curve split for the pre file
    /// check, returning the sub-edges the sweep uses.
    /// </summary>
    internal static class PreFileCheckSplitPipeline
    {
        // Split pieces are not added to the drawing database.
        private const bool AddToDb = false;

        /// <summary>
        /// Collects split data and constructs the sub-edges for the pre file check sweep.
        /// <para>
        /// <paramref name="profiler"/> receives the split pipeline's instrumentation;
        /// null skips it without changing the result.
        /// </para>
        /// </summary>
        public static IReadOnlyList<GeometryWrapperBase> BuildSubEdges(BlockLotElements elements, WorkflowProfiler profiler = null)
        {
            var collectHandler = new PreFileCheckCollectSplitDataHandler(elements);

            // Reset before collection so this run's report holds only its own instrumentation.
            Splitter.ResetInstrumentation();
            // The profiler is hooked into Splitter's static sink only while collection runs; the
            // sink is shared, so it must be cleared afterwards.
            Splitter.LiveMarkSink = profiler == null
                ? null
                : (Action<string>)profiler.Mark;
            try
            {
                using (StartOperation(profiler, "SplitCollect"))
                {
                    collectHandler.ExecuteAction();
                }
            }
            finally
            {
                // Detach the profiler even when the collect phase throws.
                Splitter.LiveMarkSink = null;
            }
            // This reads the instrumentation gathered during collection, after the sink has
            // already been detached.
            profiler?.Mark(Splitter.DescribeInstrumentation());

            // A cancel between the two phases returns an empty list, so the caller cannot tell it
            // apart from a drawing with no sub-edges.
            if (ProgressCancellationHelper.IsCancellationRequested())
            {
                return new List<GeometryWrapperBase>();
            }

            var constructHandler = new PreFileCheckConstructSubEdgesHandler(elements)
            {
                SplitInfos = collectHandler.SplitInfos
            };

            using (StartOperation(profiler, "SplitConstruct"))
            {
                constructHandler.ExecuteAction();
            }

            // Never returns null.
            return constructHandler.SubEdges ?? new List<GeometryWrapperBase>();
        }

        private static IDisposable StartOperation(WorkflowProfiler profiler, string name)
        {
            return profiler == null
                ? NullScope.Instance
                : profiler.StartOperation(name);
        }

        /// <summary>
        /// A do-nothing disposable, so the using blocks work the same way with or without a
        /// profiler.
        /// </summary>
        private sealed class NullScope : IDisposable
        {
            public static readonly NullScope Instance = new NullScope();
            public void Dispose()
            {
            }
        }

    }
}
