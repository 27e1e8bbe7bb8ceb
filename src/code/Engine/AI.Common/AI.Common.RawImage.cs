using System;

namespace AI.Common
{
    /// <summary>
    /// Pixel formats of a raw image.
    /// </summary>
    public enum EnumColorType
    {
        /// <summary>
        /// One byte a pixel.
        /// </summary>
        GRAY_SCALE,
        /// <summary>
        /// Three bytes a pixel, in memory order B, G, R.
        /// </summary>
        COLOR_RGB,
        /// <summary>
        /// The same three-byte format as <see cref="COLOR_RGB"/>.
        /// </summary>
        RGB24 = COLOR_RGB,
    }

    /// <summary>
    /// Interpolation methods of <see cref="RawImage.Resize(int, int, EnumResizeMethod)"/>.
    /// </summary>
    public enum EnumResizeMethod
    {
        /// <summary>
        /// Bilinear interpolation.
        /// </summary>
        Bilinear,
    }

    /// <summary>
    /// An image whose pixels are packed row by row in a byte buffer.
    /// </summary>
    public class RawImage : IDisposable
    {
        private byte[] _dataBuffer;
        private int _width;
        private int _height;
        private readonly EnumColorType _colorType;

        /// <summary>
        /// The pixel data, Width * Height * BytesPerPixel bytes at least.
        /// </summary>
        public byte[] DataBuffer { get { return _dataBuffer; } }

        /// <summary>
        /// Gets/Sets the width; the buffer grows to hold the new size.
        /// </summary>
        public int Width { get { return _width; } set { _width = value; EnsureBufferSize(); } }

        /// <summary>
        /// Gets/Sets the height; the buffer grows to hold the new size.
        /// </summary>
        public int Height { get { return _height; } set { _height = value; EnsureBufferSize(); } }

        /// <summary>
        /// The pixel format.
        /// </summary>
        public EnumColorType ColorType { get { return _colorType; } }

        /// <summary>
        /// The number of bytes of one pixel.
        /// </summary>
        public int BytesPerPixel { get { return _colorType == EnumColorType.GRAY_SCALE ? 1 : 3; } }

        /// <summary>
        /// Constructor of RawImage.
        /// </summary>
        /// <param name="data">The pixel data.</param>
        /// <param name="width">The width.</param>
        /// <param name="height">The height.</param>
        /// <param name="colorType">The pixel format.</param>
        public RawImage(byte[] data, int width, int height, EnumColorType colorType)
        {
            _dataBuffer = data;
            _width = width;
            _height = height;
            _colorType = colorType;
        }

        /// <summary>
        /// Copies the image.
        /// </summary>
        public RawImage Clone()
        {
            return new RawImage((byte[])_dataBuffer.Clone(), _width, _height, _colorType);
        }

        /// <summary>
        /// Copies the image converted into another pixel format.
        /// </summary>
        public RawImage Clone(EnumColorType colorType)
        {
            if (colorType == _colorType)
            {
                return Clone();
            }
            int pixelCount = _width * _height;
            byte[] data = new byte[pixelCount * (colorType == EnumColorType.GRAY_SCALE ? 1 : 3)];
            for (int i = 0; i < pixelCount; i++)
            {
                if (colorType == EnumColorType.GRAY_SCALE)
                {
                    data[i] = (byte)Math.Round(0.299 * _dataBuffer[i * 3 + 2] + 0.587 * _dataBuffer[i * 3 + 1] + 0.114 * _dataBuffer[i * 3]);
                }
                else
                {
                    data[i * 3] = data[i * 3 + 1] = data[i * 3 + 2] = _dataBuffer[i];
                }
            }
            return new RawImage(data, _width, _height, colorType);
        }

        /// <summary>
        /// Sets every pixel to the given value (one byte a channel).
        /// </summary>
        public void Fill(byte[] value)
        {
            int channel = BytesPerPixel;
            for (int i = 0; i < _width * _height * channel; i++)
            {
                _dataBuffer[i] = value[i % channel];
            }
        }

        /// <summary>
        /// Copies a rectangle of the image into a new image.
        /// </summary>
        public RawImage CropRect(Rect rect)
        {
            byte[] data = new byte[rect.Width * rect.Height * BytesPerPixel];
            CropRect(rect, ref data);
            return new RawImage(data, rect.Width, rect.Height, _colorType);
        }

        /// <summary>
        /// Copies a rectangle of the image into a buffer, which grows if it is too small.
        /// </summary>
        public void CropRect(Rect rect, ref byte[] dstDataBuffer)
        {
            int rowBytes = rect.Width * BytesPerPixel;
            if (dstDataBuffer.Length < rowBytes * rect.Height)
            {
                Array.Resize(ref dstDataBuffer, rowBytes * rect.Height);
            }
            for (int r = 0; r < rect.Height; r++)
            {
                Buffer.BlockCopy(_dataBuffer, ((rect.Top + r) * _width + rect.Left) * BytesPerPixel, dstDataBuffer, r * rowBytes, rowBytes);
            }
        }

        /// <summary>
        /// Resizes the image into a new image.
        /// </summary>
        public RawImage Resize(int width, int height, EnumResizeMethod method)
        {
            byte[] data = new byte[width * height * BytesPerPixel];
            Resize(width, height, method, ref data);
            return new RawImage(data, width, height, _colorType);
        }

        /// <summary>
        /// Resizes the image into a buffer, which grows if it is too small.
        /// Pixel centres are aligned: source x = (x + 0.5) * srcWidth / width - 0.5, clamped to the image.
        /// </summary>
        public void Resize(int width, int height, EnumResizeMethod method, ref byte[] dstDataBuffer)
        {
            int channel = BytesPerPixel;
            if (dstDataBuffer.Length < width * height * channel)
            {
                Array.Resize(ref dstDataBuffer, width * height * channel);
            }
            for (int y = 0; y < height; y++)
            {
                float sy = Math.Min(Math.Max((y + 0.5f) * _height / height - 0.5f, 0f), _height - 1);
                int y0 = (int)sy;
                int y1 = Math.Min(y0 + 1, _height - 1);
                float fy = sy - y0;
                for (int x = 0; x < width; x++)
                {
                    float sx = Math.Min(Math.Max((x + 0.5f) * _width / width - 0.5f, 0f), _width - 1);
                    int x0 = (int)sx;
                    int x1 = Math.Min(x0 + 1, _width - 1);
                    float fx = sx - x0;
                    for (int c = 0; c < channel; c++)
                    {
                        float top = _dataBuffer[(y0 * _width + x0) * channel + c] * (1 - fx) + _dataBuffer[(y0 * _width + x1) * channel + c] * fx;
                        float bottom = _dataBuffer[(y1 * _width + x0) * channel + c] * (1 - fx) + _dataBuffer[(y1 * _width + x1) * channel + c] * fx;
                        dstDataBuffer[(y * width + x) * channel + c] = (byte)(top * (1 - fy) + bottom * fy + 0.5f);
                    }
                }
            }
        }

        /// <summary>
        /// Copies an image (of the rectangle's size) into this image at the rectangle.
        /// </summary>
        public void PasteRect(RawImage image, Rect rect)
        {
            int rowBytes = rect.Width * BytesPerPixel;
            for (int r = 0; r < rect.Height; r++)
            {
                Buffer.BlockCopy(image.DataBuffer, r * rowBytes, _dataBuffer, ((rect.Top + r) * _width + rect.Left) * BytesPerPixel, rowBytes);
            }
        }

        /// <summary>
        /// Releases the pixel data.
        /// </summary>
        public void Dispose()
        {
            _dataBuffer = null;
        }

        private void EnsureBufferSize()
        {
            int size = _width * _height * BytesPerPixel;
            if (_dataBuffer.Length < size)
            {
                Array.Resize(ref _dataBuffer, size);
            }
        }
    }
}
