namespace Bit.Blow
{
    /// <summary>
    /// The size of a node's rendered content, in diagram units.
    /// </summary>
    public readonly record struct BlowDimensions : IEquatable<BlowDimensions>
    {
        private readonly double width;
        private readonly double height;
        public BlowDimensions(double Width, double Height) { width = Width; height = Height; }
        public double Width { get { return width; } }
        public double Height { get { return height; } }
        /// <summary>
        /// Whether no area has been measured.
        /// </summary>
        public bool IsEmpty { get { return Width <= 0 || Height <= 0; } }

        /// <summary><c>{ Width=0, Height=0 }</c>.</summary>
        public static readonly BlowDimensions Empty = new BlowDimensions(0, 0);
    }
}
