/*
 * Converts SVG data into square raster images and provides colour filters and pixel edits for
 * SkiaSharp bitmaps. The SVG entry points, from a file path or a byte array, open a stream and
 * pass it to SvgToPngBytes, which renders the picture fitted and centred on a transparent square
 * and returns the encoded bytes. SvgToBitmap decodes those bytes back into an SKBitmap. Every
 * conversion catches exceptions and returns null instead. The paint factories each return a new
 * SKPaint whose colour filter recolours whatever is drawn with it, and the two SaveTemp overloads
 * write images to a fixed folder as PNG for debugging.
 */
using LanraVia;
using SkiaSharp;
using SkiaSharp.Extended.Svg;
using System;
using System.IO;

namespace Brinorel.MapEngine.Skia
{
    internal class SkiaConversions
    {
        public static byte[] SvgToBytes(string svgfile, int size)
        {
            try
            {
                using (var stream = File.OpenRead(svgfile))
                {
                    return SvgToPngBytes(stream, size);
                }
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        public static SKBitmap SvgToBitmap(byte[] svgfile, float size, float factor)
        {
            // A size of 0 falls back to 20 before the factor is applied. The product is truncated,
            // so size 20 with factor 1.5 gives a 30 pixel square.
            if (size == 0) size = 20;
            try
            {
                using (var stream = new MemoryStream(svgfile))
                {
                    return SKBitmap.Decode(SvgToPngBytes(stream, (int)(size * factor)));
                }
            }
            catch 
            {
                return null;
            }
        }

        public static byte[] SvgToBytes(byte[] svgfile, float size, float factor)
        {
            // Uses the same default size and scaling as SvgToBitmap, but returns the encoded bytes
            // without decoding them.
            if (size == 0) size = 20;
            try
            {
                using (var stream = new MemoryStream(svgfile))
                {
                    return SvgToPngBytes(stream, (int)(size * factor));
                }
            }
            catch
            {
                return null;
            }
        }

        public static byte[] SvgToPngBytes(Stream svgfilestream, int size)
        {
            try
            {
                var svg = new SKSvg();
                svg.Load(svgfilestream);
                using (var svg_surface = SKSurface.Create(new SKImageInfo(size, size)))
                {
                    using (var canvas = svg_surface.Canvas)
                    {
                        // The surface starts transparent, so the area outside the fitted picture
                        // stays see-through.
                        canvas.Clear(SKColors.Transparent);
                        // Scaling by the smaller ratio keeps the aspect ratio and fits the whole
                        // picture. For size 40 and a 20x10 canvas, scalex is 2 and scaley is 4, so
                        // scale 2 gives a 40x20 drawing shifted down by (40 - 20) / 2 = 10 to
                        // centre it.
                        var scalex = size / svg.CanvasSize.Width;
                        var scaley = size / svg.CanvasSize.Height;
                        var scale = Math.Min(scalex, scaley);
                        var matrix = SKMatrix.CreateScale(scale, scale);
                        matrix.TransX = (size - svg.CanvasSize.Width * scale) / 2;
                        matrix.TransY = (size - svg.CanvasSize.Height * scale) / 2;
                        canvas.DrawPicture(svg.Picture, in matrix);
                        canvas.Flush();

                        return svg_surface.Snapshot().Encode().ToArray();
                    }
                }
            }
            catch (Exception){ return null; }
        }

        public static SKPaint ReplaceColor()
        {
            var paint = new SKPaint();
            byte[] r = new byte[256];
            byte[] g = new byte[256];
            byte[] b = new byte[256];
            for (int i = 0; i < 256; i++)
            {
                g[i] = 0;
            }
            // Every entry of the three tables is zero, so red, green and blue of each drawn pixel
            // map to 0, while the null alpha table leaves alpha as it is.
            paint.ColorFilter = SKColorFilter.CreateTable(null, r, g, b);
            return paint;
        }
            

        /// <summary>
        /// Edits the bitmap in place, reading four bytes per pixel as blue, green, red, alpha and
        /// walking the buffer as rows of exactly Width pixels. Any pixel whose green exceeds both
        /// red and blue is set to fully transparent black.
        /// </summary>
        public static unsafe void ReplacePixelsRemoveAllGreen(SKBitmap bitmap)
        {
            IntPtr pixels = bitmap.GetPixels();
            byte* pb = (byte*)pixels.ToPointer();
            for (int i = 0; i < bitmap.Height; i++)
            {
                for (int j = 0; j < bitmap.Width; j++)
                {
                    var b = *pb;
                    var g = *(pb + 1);
                    var r = *(pb + 2);
                    var alpha = *(pb + 3);
                    if (g > b && g > r)
                    {
                        *(pb) = 0;
                        *(pb + 1) = 0;
                        *(pb + 2) = 0;
                        *(pb + 3) = 0;
                    }
                    pb += 4;
                }
            }
        }

        public static SKPaint ReplaceColorsGreyshade()
        {
            var paint = new SKPaint();

            // Each of the three colour rows computes 0.21 red + 0.72 green + 0.07 blue, so all
            // channels get the same value and the result is grey. The last row keeps alpha
            // unchanged.
            paint.ColorFilter = SKColorFilter.CreateColorMatrix(new float[] {

                0.21f, 0.72f, 0.07f, 0, 0,
                0.21f, 0.72f, 0.07f, 0, 0,
                0.21f, 0.72f, 0.07f, 0, 0,
                0.00f, 0.00f, 0.00f, 1, 0
            });
            return paint;
        }

        public static SKPaint ReplaceColorsRemoveGreen()
        {
            var paint = new SKPaint();

            // Colour channels pass through unchanged, but alpha becomes red + blue. A pure green
            // pixel therefore gets alpha 0 and disappears, while pixels with enough red or blue
            // stay visible.
            paint.ColorFilter = SKColorFilter.CreateColorMatrix(new float[] {
                1, 0.00f, 0.00f, 0, 0,
                0.00f, 1.00f, 0.00f, 0, 0,
                0.00f, 0.00f, 1.00f, 0, 0,
                1.00f, 0.00f, 1.00f, 0, 0
            });
            return paint;
        }


        public static SKPaint ReplaceColorsPastell()
        {
            var paint = new SKPaint();

            // Each channel keeps 75 percent of itself plus 25 percent of each other channel,
            // pulling the colours toward each other; pure red 255,0,0 becomes 191,64,64.
            paint.ColorFilter = SKColorFilter.CreateColorMatrix(new float[] {
                0.75f, 0.25f, 0.25f, 0, 0,
                0.25f, 0.75f, 0.25f, 0, 0,
                0.25f, 0.25f, 0.75f, 0, 0,
                0.00f, 0.00f, 0.00f, 1, 0
            });
            return paint;
        }

        /// <summary>
        /// Für Debug des gerenderten Bildes, Speicher mal Datei
        /// </summary>
        /// <param name="bitmap"></param>
        public static void SaveTemp(SKBitmap bitmap)
        {
            try
            {
                // The file name comes from the object's hash code, so repeated calls for the same
                // bitmap write to the same file. Any error is swallowed.
                var name = bitmap.GetHashCode().ToString();
                var tempfile = $"c:\\Users\\user\\AppData\\Local\\Packages\\ExampleVendor.ExampleMobileApp_0000000000000\\LocalState\\temp\\{name}.png";
                using (var image = SKImage.FromBitmap(bitmap))
                {
                    using (var data = image.Encode(SKEncodedImageFormat.Png, 100))
                    {
                        using (var stream = File.OpenWrite(tempfile)) data.SaveTo(stream);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public static void SaveTemp(SKSurface surface)
        {
            try
            {
                // Works like the bitmap overload, but snapshots the surface first and encodes with
                // quality 80.
                var name = surface.GetHashCode().ToString();
                using (var image = surface.Snapshot())
                {
                    using (var data = image.Encode(SKEncodedImageFormat.Png, 80))
                    {
                        using (var stream = File.OpenWrite($"c:\\Users\\user\\AppData\\Local\\Packages\\ExampleVendor.ExampleMobileApp_0000000000000\\LocalState\\temp\\{name}.png")) data.SaveTo(stream);
                    }
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
