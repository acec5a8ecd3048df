/*
 * Sub-edges for the pre-file check are built the same way as split data: the edges from
 * PreFileCheckCollectedEdges serve as both the edges to split and the splitters. Cancellation
 * combines the base condition with the progress helper's request.
 */
using EVMENIX.Civil3D.Common.Managers;
using System.Collections.Generic;
using EVMENIX.Civil3D.Common.Wrappers;
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Core.PreFileCheck;
using System.Linq;

namespace EVMENIX.Civil3D.Common.Handlers
{
	public sealed class PreFileCheckConstructSubEdgesHandler : ConstructSubEdgesHandler
	{
		public PreFileCheckConstructSubEdgesHandler(BlockLotElements blockLotElements) : base(blockLotElements, false, true, true, false) { }

		protected override bool ShouldCancel => base.ShouldCancel || ProgressCancellationHelper.IsCancellationRequested();

		/// <summary>
		/// The handler is skipped when the collection is empty.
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
	}
}
