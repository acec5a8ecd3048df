namespace EVMENIX.Civil3D.Common.Frontend
{
    /// <summary>
    /// Size of a hosted web dialog in device-independent pixels: the size it opens with and the
    /// smallest size it may be given.
    /// </summary>
    public class ModalDimensions
    {
        public ModalDimensions(int width, int height, int minWidth, int minHeight)
        {
            Width = width;
            Height = height;
            MinWidth = minWidth;
            MinHeight = minHeight;
        }

        public int Width { get; }
        public int Height { get; }
        public int MinWidth { get; }
        public int MinHeight { get; }
    }
}
