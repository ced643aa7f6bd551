/*
 * Connects the LanraVia mark style system to SkiaSharp and adds viewport helpers for drawing.
 * InitStyleFactory hands the loading and recolouring methods here to a MarkStyleFactory, which
 * stays null until that call. LoadBitmap decodes raster data from a stream or byte array and can
 * rescale it, and ChangeMapMarkColors tints the pixels of a mark in place. The CurrentView
 * extensions convert projected coordinates to pixel positions and clip polylines to the visible
 * projected area with ClipperLib.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LanraVia;
using LanraVia.Db;
using LanraVia.Db.Style;
using LanraVia.Files;
using SkiaSharp;

namespace Brinorel.MapEngine.Skia
{
    /// <summary>
    /// Unsere Funktionen zu Skia
    /// </summary>
    public static class SkiaHelper
    {
        /// <summary>
        /// Anbindung an Skia, die Klasse erstellt in diesem Projekt die passenden Methoden zum Laden und zum Re-Coloring
        /// </summary>
        public static MarkStyleFactory<SKBitmap> StyleFactory { get; private set; }

        /// <summary>
        /// Must run before StyleFactory is read. The factory gets LoadBitmap, ChangeColors,
        /// MergeIconOnImage and RenderStylePreview as its callbacks, plus the app data root folder.
        /// </summary>
        public static void InitStyleFactory()
        {
            StyleFactory = new MarkStyleFactory<SKBitmap>(LoadBitmap, ChangeColors, MergeIconOnImage, RenderStylePreview, null, null, PlatformDependant.AppDataRootFolder);
        }

        /// <summary>
        /// Lädt ein Bitmap aus einem Stream oder aus Bytes und skaliert es auf die angegebene Grösse
        /// </summary>
        /// <param name="source"></param>
        /// <param name="name"></param>
        /// <param name="size"></param>
        /// <returns></returns>
        public static SKBitmap LoadBitmap(object source, string name, int size = 0)
        {
            try
            {
                SKBitmap bitmap = null;
                // Streams are decoded only when the name does not end in svg. An svg name leaves
                // bitmap null, so the method returns null.
                if (source is Stream)
                {
                    if (!name.EndsWithCaseInvariant("svg"))
                    {
                        using (var image = SKImage.FromEncodedData((Stream)source)) bitmap = SKBitmap.FromImage(image);
                    }
                }

                if (source is byte[])
                {
                    // Clearing the name makes data recognised as an image decode as raster even if
                    // its name ends in svg. The bytes then go through the stream branch by
                    // recursion, which also applies the scaling.
                    if (HelperX.IsImage(source as byte[])) { name = ""; }
                    using (var s = new MemoryStream(source as byte[]))
                    {
                        bitmap = LoadBitmap(s, name, size);
                    }
                }
                // The check compares height with size, but the ratio comes from width, so the
                // result is size pixels wide. A 100x50 bitmap with size 20 gives ratio 0.2 and a
                // 20x10 bitmap, while 64x32 with size 32 is left alone because its height already
                // equals 32.
                if (size > 0 && bitmap != null && bitmap.Height != size)
                {
                    var ratio = (size / (float)bitmap.Width);
                    var newbitmap = new SKBitmap((int)(bitmap.Width * ratio), (int)(bitmap.Height * ratio), bitmap.ColorType, bitmap.AlphaType);
                    if (bitmap.ScalePixels(newbitmap, SKFilterQuality.High))
                    {
                        // The original is disposed only after a successful scale, so the caller
                        // ends up with exactly one bitmap.
                        bitmap.Dispose();
                        bitmap = newbitmap;
                    }
                    else
                    {
                        // If scaling fails, the unscaled original is returned.
                        newbitmap.Dispose();
                    }
                }
                return bitmap;
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        public static SKBitmap ChangeColors(SKBitmap image, int color_forground, int? color_background)
        {
            var result = SkiaHelper.ChangeMapMarkColors(image, color_forground, color_background);
            return result;
        }

        public static SKBitmap MergeIconOnImage(SKBitmap image, SKBitmap icon)
        {
            return image;
        }

        public static SKBitmap RenderStylePreview(IMarkStyle style, int size)
        {
            return null;
        }

        public static SKBitmap ChangeMapMarkColors(SKBitmap image, int color_forground, int? color_background)
        {
            // With no foreground and no background there is nothing to change, so the same bitmap
            // is returned untouched.
            if (color_forground == 0 && color_background == null) return image;
            // The Color2Argb results are indexed below as blue 0, green 1, red 2 and alpha 3.
            var cf = HelperX.Color2Argb(color_forground);

            // A missing background is passed as 0; background pixels are written below only when
            // the resulting alpha byte is non-zero.
            var cb = HelperX.Color2Argb(color_background ?? 0);
            // Pixels returns an array, so the changes are written back through the setter at the
            // end. The bitmap is modified in place and also returned.
            var pixels = image.Pixels;
            for (int x = 0; x < image.Width; x++)
            {
                for (int y = 0; y < image.Height; y++)
                {
                    var idx = image.Width * y + x;
                    var pixel = pixels[idx];
                    if (pixel.Alpha != 0)
                    {
                        // Visible pixels have the foreground colour bits OR-ed into each channel
                        // and take the foreground alpha; a red of 0x80 with a foreground red of
                        // 0x0F becomes 0x8F.
                        pixels[idx] = new SKColor((byte)(pixel.Red | cf[2]), (byte)(pixel.Green | cf[1]), (byte)(pixel.Blue | cf[0]), cf[3]);
                    }
                    else if (cb[3] != 0)
                    {
                        // Fully transparent pixels are filled with the background colour when it
                        // has non-zero alpha.
                        pixels[idx] = new SKColor(cb[2], cb[1], cb[0], cb[3]);
                    }
                }
            }
            image.Pixels = pixels;
            return image;
        }
        public static SKPoint ProjToXY(this CurrentView viewport, SKPoint point)
        {
            // Converts one projected point to viewport pixel coordinates, narrowing the double
            // result to float.
            viewport.ProjectedToPixelDouble(point.X, point.Y, out var x, out var y);
            return new SKPoint((float)x, (float)y);
        }

        public static SKPoint[] ProjToXY(this CurrentView viewport, SKPoint[] points)
        {
            var result = new SKPoint[points.Length];
            for (int i = 0; i < points.Length; i++)
            {
                viewport.ProjectedToPixelDouble(points[i].X, points[i].Y, out var x, out var y);
                result[i] = new SKPoint((float)x, (float)y);
            }
            return result;
        }

        public static SKPoint[] Clip(this CurrentView viewport, SKPoint[] points)
        {
            // The clip rectangle is the visible area in projected coordinates, so the input points
            // must be projected values, not pixel values. The rectangle is closed by repeating its
            // first corner.
            var left = viewport.CurrentAreaProjected.West;
            var top = viewport.CurrentAreaProjected.North;
            var right = viewport.CurrentAreaProjected.East;
            var bottom = viewport.CurrentAreaProjected.South;

            var clip = new List<ClipperLib.IntPoint>();
            clip.Add(new ClipperLib.IntPoint(left, bottom, 0));
            clip.Add(new ClipperLib.IntPoint(right, bottom, 0));
            clip.Add(new ClipperLib.IntPoint(right, top, 0));
            clip.Add(new ClipperLib.IntPoint(left, top, 0));
            clip.Add(new ClipperLib.IntPoint(left, bottom, 0));

            var subj = new List<ClipperLib.IntPoint>();
            for (int i = 0; i < points.Length; i++)
            {
                // Coordinates are truncated to integers for ClipperLib, so 12.9 becomes 12. The
                // subject is added as an open path, so it is cut as a polyline rather than filled
                // as a polygon.
                subj.Add(new ClipperLib.IntPoint((int)points[i].X, (int)points[i].Y, 0));
            }

            var clipper = new ClipperLib.Clipper();
            clipper.AddPath(clip, ClipperLib.PolyType.ptClip, true);
            clipper.AddPath(subj, ClipperLib.PolyType.ptSubject, false);

            var tree = new ClipperLib.PolyTree();
            if (clipper.Execute(ClipperLib.ClipType.ctIntersection, tree))
            {
                // When the line leaves and re-enters the area, the intersection has several
                // pieces, and the unclipped original points are returned instead of joining
                // separate pieces.
                if (tree.ChildCount > 1) return points;
                var results = new List<SKPoint>();
                foreach (var node in tree.Childs)
                {
                    foreach (var r in node.Contour)
                    {
                        results.Add(new SKPoint(r.X, r.Y));
                    }
                }
                return results.ToArray();
            }
            // A failed Execute yields an empty array.
            return new SKPoint[] { };
        }
    }
}
