/*
 * Pre-file-check split data is collected from one edge list: the edges that
 * PreFileCheckCollectedEdges returns are both the edges to split and the edges used to split them,
 * so they are cut against each other under PreFileCheckSplitPolicy. Cancellation is requested
 * either by the base condition or by the progress helper.
 */
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Wrappers;
using Utils.CurveUtils;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Core.PreFileCheck;

using System.Collections.Generic;
using System.Linq;

namespace EVMENIX.Civil3D.Common.Handlers
{
	public sealed class PreFileCheckCollectSplitDataHandler : CollectSplitDataHandler
	{
		public PreFileCheckCollectSplitDataHandler(BlockLotElements blockLotElements) : base(blockLotElements, false, true, true, false) { }

		protected override bool ShouldCancel => base.ShouldCancel || ProgressCancellationHelper.IsCancellationRequested();

		/// <summary>
		/// The handler runs only when the collection yields at least one edge; an empty list means
		/// there is nothing to split.
		/// </summary>
		public override bool CanRun()
		{
			return PreFileCheckCollectedEdges.All(_blockLotElements).Count > 0;
		}

		protected override List<GeometryWrapperBase> GetEdgesToSplit()
		{
			return PreFileCheckCollectedEdges.All(_blockLotElements);
		}

		protected override List<GeometryWrapperBase> GetEdgesToSplitWith()
		{
			return PreFileCheckCollectedEdges.All(_blockLotElements);
		}

		protected override EVMENIX.Civil3D.Common.Contracts.ISplitPolicy GetSplitPolicy()
		{
			return PreFileCheckSplitPolicy.Instance;
		}
	}
}
