namespace EVMENIX.Civil3D.Common.Handlers
{
    /// <summary>
    /// Base of the extension steps (compute the extension average, collect extension data, extend
    /// and read elevations). Derived steps supply Execute and CanRun.
    /// </summary>
    public abstract class BaseExtensionHandler : LongProcessingHandlerBase, IExtensionHandler
    {
        protected BlockLotElements _blockLotElements;
        /// <summary>
        /// Surfaces the extended ends take their elevations from; null in 2D work.
        /// </summary>
        protected SurfaceElements _projectionElements;
        protected const string _averageProcessMessage = "Computing extension average distance";
        protected const string _collectProcessMessage = "Collecting extension data";

        public BlockLotElements BlockLotElements { get => _blockLotElements; set => _blockLotElements = value; }

        protected BaseExtensionHandler(BlockLotElements blockLotElements, SurfaceElements projectionElements = null)
        {
            _blockLotElements = blockLotElements;
            _projectionElements = projectionElements;
        }

        /// <summary>
        /// cancelAndFinish tells the progress UI whether it offers a cancel control.
        /// </summary>
        public override void OnProcessingStarted(string description, int loopCount, bool cancelAndFinish = true)
            => RaiseProcessingStarted(description, loopCount, cancelAndFinish);
    }
}
