// Stands in for Mono.Android's Android.Graphics: ARGB bitmaps in memory, a canvas that draws one bitmap
// into another (nearest pixel), colours, paints and rectangles; a bitmap compresses to PNG.
using System;
using System.IO;
using SkiaSharp;

namespace Android.Graphics
{
    public struct Color
    {
        readonly int _argb;

        public Color(int argb)
        {
            _argb = argb;
        }

        public byte A => (byte)((_argb >> 24) & 0xff);
        public byte R => (byte)((_argb >> 16) & 0xff);
        public byte G => (byte)((_argb >> 8) & 0xff);
        public byte B => (byte)(_argb & 0xff);

        public int ToArgb() => _argb;

        public static implicit operator int(Color color) => color._argb;
    }

    public class Paint : Java.Lang.Object
    {
        public Color Color { get; set; }
    }

    public class Rect : Java.Lang.Object
    {
        public Rect(int left, int top, int right, int bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public int Left { get; }
        public int Top { get; }
        public int Right { get; }
        public int Bottom { get; }
        public int Width() => Right - Left;
        public int Height() => Bottom - Top;
    }

    public class Bitmap : Java.Lang.Object
    {
        readonly int[] _pixels;

        Bitmap(int width, int height)
        {
            Width = width;
            Height = height;
            _pixels = new int[width * height];
        }

        public int Width { get; }
        public int Height { get; }

        public static Bitmap CreateBitmap(int width, int height, Config config) => new Bitmap(width, height);

        /// <summary>A bitmap of the given ARGB pixels, row by row.</summary>
        public static Bitmap CreateBitmap(int[] colors, int width, int height, Config config)
        {
            var bitmap = new Bitmap(width, height);
            Array.Copy(colors, bitmap._pixels, width * height);
            return bitmap;
        }

        /// <summary>
        /// There is no bounds check here or in SetPixel: an x past the width reaches a pixel of the
        /// next row, and only an index outside the whole array throws. Android throws
        /// IllegalArgumentException for any x or y outside the bitmap.
        /// </summary>
        public int GetPixel(int x, int y) => _pixels[y * Width + x];

        public void SetPixel(int x, int y, int color) => _pixels[y * Width + x] = color;

        /// <summary>Writes the bitmap as a PNG file to stream (SkiaSharp encodes it, as Android's Skia does); PNG is the one format here.</summary>
        public bool Compress(CompressFormat format, int quality, Stream stream)
        {
            using (var bitmap = new SKBitmap(new SKImageInfo(Width, Height, SKColorType.Rgba8888, SKAlphaType.Unpremul)))
            {
                bitmap.Pixels = Array.ConvertAll(_pixels, c => (SKColor)(uint)c);
                return bitmap.Encode(stream, SKEncodedImageFormat.Png, quality);
            }
        }

        public sealed class CompressFormat
        {
            public static readonly CompressFormat Png = new CompressFormat();

            CompressFormat()
            {
            }
        }

        public sealed class Config
        {
            public static readonly Config Argb8888 = new Config();

            Config()
            {
            }
        }
    }

    public class Canvas : Java.Lang.Object
    {
        readonly Bitmap _bitmap;

        public Canvas(Bitmap bitmap)
        {
            _bitmap = bitmap;
        }

        public int Width => _bitmap.Width;

        public int Height => _bitmap.Height;

        /// <summary>Scales the src part of the bitmap into dst (nearest pixel, source-over for opaque pixels).</summary>
        public void DrawBitmap(Bitmap bitmap, Rect src, Rect dst, Paint paint)
        {
            if (src == null)
                src = new Rect(0, 0, bitmap.Width, bitmap.Height);
            for (int y = Math.Max(dst.Top, 0); y < Math.Min(dst.Bottom, _bitmap.Height); y++)
            {
                for (int x = Math.Max(dst.Left, 0); x < Math.Min(dst.Right, _bitmap.Width); x++)
                {
                    int sx = src.Left + (x - dst.Left) * src.Width() / dst.Width();
                    int sy = src.Top + (y - dst.Top) * src.Height() / dst.Height();
                    int color = bitmap.GetPixel(sx, sy);
                    // The paint is ignored. Any pixel with nonzero alpha overwrites the target, so
                    // a half-transparent pixel replaces rather than blends. Android blends each
                    // pixel source-over by its alpha and the paint's alpha.
                    if (((color >> 24) & 0xff) != 0)
                        _bitmap.SetPixel(x, y, color);
                }
            }
        }
    }
}
