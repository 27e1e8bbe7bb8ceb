namespace AI.Common
{
    /// <summary>
    /// A rectangle in pixels: Right = Left + Width, Bottom = Top + Height.
    /// </summary>
    public struct Rect
    {
        private readonly int _left;
        private readonly int _top;
        private readonly int _width;
        private readonly int _height;

        public int Left { get { return _left; } }
        public int Top { get { return _top; } }
        public int Width { get { return _width; } }
        public int Height { get { return _height; } }
        public int Right { get { return _left + _width; } }
        public int Bottom { get { return _top + _height; } }

        /// <summary>
        /// Constructor of Rect.
        /// </summary>
        public Rect(int left, int top, int width, int height)
        {
            _left = left;
            _top = top;
            _width = width;
            _height = height;
        }

        /// <summary>
        /// Whether the rectangle has no area.
        /// </summary>
        public bool IsEmpty()
        {
            return _width <= 0 || _height <= 0;
        }
    }
}
