using EVMENIX.Civil3D.Common.Types;

namespace EVMENIX.Civil3D.Common.Handlers
{
    /// <summary>
    /// Base of the feature line steps (get, create, add PI points, delete, sync elevations).
    /// Derived steps supply Execute, CanRun and their process type.
    /// </summary>
    public abstract class BaseFeatureLineHandler : LongProcessingHandlerBase, IFeatureLineHandler
    {
        protected BlockLotElements _blockLotElements;

        public abstract FeatureLineProcessType FeatureLineProcessType { get; }
        public BlockLotElements BlockLotElements { get => _blockLotElements; set => _blockLotElements = value; }

        protected BaseFeatureLineHandler(BlockLotElements blockLotElements)
        {
            _blockLotElements = blockLotElements;
        }

        public override void OnProcessingStarted(string description, int loopCount, bool canStop = true)
            => RaiseProcessingStarted(description, loopCount, canStop);
    }
}
