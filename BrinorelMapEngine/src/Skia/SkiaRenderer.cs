/*
 * Records a map scene of styled elements into an SKPicture once and plays it back onto a target
 * canvas, reusing that picture while the viewport width stays the same. Draw sorts the elements by
 * draw order and draws tiles, lines, outlined areas and filled areas at once. It holds back
 * polyline text and labels for two label-renderer passes, then draws POI icons in a last pass so
 * they sit on top, skipping any icon whose box overlaps one already placed. Init sets size factors
 * as instance state that every draw helper reads, so it must run before them. Bitmaps and paints
 * come from static caches keyed by style key, and SceneElementsCollection builds the elements from
 * raw coordinate arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanraVia;
using LanraVia.Db;
using LanraVia.Db.Style;
using LanraVia.Geo.RTree;
using LanraVia.Helper;
using LanraVia.Qmv;
using SkiaSharp;
using SkiaSharp.Extended.Svg;

namespace Brinorel.MapEngine.Skia
{

    public class SkiaRenderer
    {
        /// <summary>
        /// Built fresh for each recording. DrawPoi uses it to reject icons whose box overlaps one
        /// drawn earlier in the same recording.
        /// </summary>
        private RTreeOverlap _rtreeOverlap { get; set; }
        private SKColor _backColor;
        /// <summary>
        /// Set at the start of every Draw call. The projection calls in the draw helpers read it,
        /// so helpers only give correct screen positions while Draw is running.
        /// </summary>
        private CurrentView _viewport;

        /// <summary>
        /// Multipliers on style sizes for strokes, text, icons and tiles. They stay 1 until Init is
        /// called with other values.
        /// </summary>
        private float _lineSizeFactor = 1f;
        private float _textSizeFactor = 1f;
        private float _iconSizeFactor = 1f;
        private float _tileScaleFactor = 1f;

        /// <summary>
        /// Passed to each VectorStyleLabelRenderer that Draw creates.
        /// </summary>
        public bool DontUseTree { get; set; } = false;

        public SkiaRenderer()
        {
            // With no settings and scale 1, all four factors become 1.
            Init(null, 1d);
        }

        /// <summary>
        /// Derives the four size factors as the settings factor times scale. For example,
        /// LineFactor 1.5 at scale 2 gives a line factor of 3. A scale of 0 is replaced by 1 so
        /// that sizes cannot collapse to zero. The tile factor ignores the settings and only
        /// follows scale.
        /// </summary>
        private void Init(VecmapSettings vecmapsettings, double scale)
        {
            if (scale == 0)
            {
                scale = 1;
            }
            if (vecmapsettings == null)
            {
                var fixfactor = 1;
                _lineSizeFactor = (float)(fixfactor * scale);
                _textSizeFactor = (float)(fixfactor * scale);
                _iconSizeFactor = (float)(fixfactor * scale);
                _tileScaleFactor = (float)(fixfactor * scale);

            }
            else
            {

                _lineSizeFactor = (float)(vecmapsettings.LineFactor * scale);
                _textSizeFactor = (float)(vecmapsettings.FontFactor * scale);
                _iconSizeFactor = (float)(vecmapsettings.IconFactor * scale);
                _tileScaleFactor = (float)(1d * scale);
            }
        }


        /// <summary>
        /// Set to an empty string when a recording starts, and to the exception message when a
        /// recording fails.
        /// </summary>
        public string Status { get; private set; }

        /// <summary>
        /// Returns false for a null or empty scene, or when recording throws, and in that last case
        /// it draws nothing. Otherwise it plays the stored picture onto the canvas with the current
        /// viewport and returns true.
        /// </summary>
        public bool Draw(SKCanvas _canvas, CurrentView viewport, RenderResult renderresult)
        {
            _viewport = viewport;

            if (renderresult?.Scene?.Elements == null) return false;


            if (renderresult.Scene.Elements.Count == 0)
            {
                return false;
            }

            var mt = new MeasureElapsedTime();
            System.Threading.CancellationToken ctoken = System.Threading.CancellationToken.None;

            // A new recording is made only when there is no picture, no saved viewport, or the
            // width ratio is not exactly 1. For example, widths 800 and 1600 give 0.5 and trigger
            // a new recording. Pan, rotation or height changes alone reuse the old picture.
            if (renderresult.Recording == null || renderresult.ViewportAtRecording == null || renderresult.ViewportAtRecording.Width / _viewport.Width != 1)
            {
                using (var _recorder = new SKPictureRecorder())
                using (var renderingCanvas = _recorder.BeginRecording(new SKRect(0, 0, (float)viewport.Width, (float)viewport.Height)))
                {
                    // Scale is divided by the device scale. Scale 2 on a device scale of 2 gives
                    // 1, so the factors equal the plain settings factors.
                    Init(renderresult.VecmapSettings, renderresult.Scale / viewport.DeviceScale);
                    Status = "";
                    try
                    {

                        // A fresh tree per recording keeps overlap results from one recording out
                        // of the next.
                        _rtreeOverlap = new RTreeOverlap();

                        // OrderBy is lazy and stable, so each of the two loops below sorts again,
                        // and elements with equal Draworder keep their insertion order.
                        var elements_ordered = renderresult.Scene.Elements.OrderBy((e) => e.Draworder);


                        var elements_labels = new List<SceneElementSK>();
                        var elements_polylinetext = new List<SceneElementSK>();

                        foreach (var element in elements_ordered)
                        {
                            // The token is CancellationToken.None, so no cancellation can be
                            // requested through it.
                            if (ctoken.CheckCancelRequested("scene.rendercontent elements")) break;
                            // Type tests come before any Style access because tile elements built
                            // by SceneElementsCollection have no Style, and reading Style first
                            // would throw on them.
                            if (element is SceneElementDrawing)
                            {
                                DrawDrawingEntity(renderingCanvas, (element as SceneElementDrawing));
                            }
                            else if (element is SceneElementTile)
                            {
                                DrawImageTile(renderingCanvas, (element as SceneElementTile));
                            }
                            else if (element.Style.IsLine || element.Style.IsOutlinedArea)
                            {
                                // A clip view is passed only when the result needs clipping or the
                                // style is dashed. With null the line is drawn unclipped, which is
                                // also the only way cubic smoothing is applied.
                                DrawLine(renderingCanvas, element, renderresult.NeedClip || element.Style.IsDashed ? renderresult.CurrentView : null);
                            }
                            else if (element.Style.IsFilledArea)
                            {
                                DrawArea(renderingCanvas, element);
                            }
                            else if (element.Style.IsPolylineText)
                            {
                                // Held back so that text is drawn over all geometry from this
                                // loop.
                                elements_polylinetext.Add(element);
                            }
                            else if (element.Style.IsLabel)
                            {
                                elements_labels.Add(element);
                            }
                        }


                        if (elements_polylinetext.Count > 0)
                        {
                            // Polyline text is rendered first and labels second, so labels end up
                            // above street names.
                            var labelrenderer = new VectorStyleLabelRenderer(DontUseTree);
                            labelrenderer.Render(renderingCanvas, elements_polylinetext, _textSizeFactor, (float)viewport.Rotation, _viewport);
                        }


                        if (elements_labels.Count > 0)
                        {
                            var labelrenderer = new VectorStyleLabelRenderer(DontUseTree);
                            labelrenderer.Render(renderingCanvas, elements_labels, _textSizeFactor, (float)viewport.Rotation, _viewport);
                        }


                        // The second pass draws POIs last, above text. The null check skips tile
                        // and other style-less elements.
                        foreach (var element in elements_ordered)
                        {
                            if (ctoken.CheckCancelRequested("scene.rendercontent poi")) break;
                            if (element.Style != null && element.Style.IsPoi)
                            {
                                DrawPoi(renderingCanvas, element, (float)_viewport.Rotation);
                            }
                        }

                        // The picture and a clone of the viewport are stored on the result, and
                        // the test above uses them to decide on reuse next time.
                        renderresult.Recording = _recorder.EndRecording();
                        renderresult.ViewportAtRecording = viewport.Clone();



                    }
                    catch (Exception ex)
                    {
                        // Returns before playback, so nothing is drawn on this call and no new
                        // recording is stored.
                        Status = ex.Message;
                        return false;
                    }
                    finally
                    {
                    }
                }
            }
            if (renderresult.Recording != null)
            {
                // Locking the result object serializes playback against any other code that locks
                // the same instance.
                lock (renderresult)
                    renderresult.DrawPicture(_canvas, _viewport);



            }
            return true;
        }

        /// <summary>
        /// Has an empty body, so SceneElementDrawing elements produce no output.
        /// </summary>
        private void DrawDrawingEntity(SKCanvas canvas, SceneElementDrawing element)
        {
        }

        /// <summary>
        /// Returns false when no bitmap can be made or the icon overlaps an earlier one. The icon
        /// factor is clamped to at least 1 so icons never shrink below their base size. The icon is
        /// centred on the projected Point1, shifted down by DyIcon times the icon factor.
        /// </summary>
        private bool DrawPoi(SKCanvas canvas, SceneElementSK element, float viewrotation)
        {

            var sKBitmap = SkiaRenderer.GetBitmap(element.Style, Math.Max(1, _iconSizeFactor));
            if (sKBitmap == null) return false;


            var p1 = SkiaHelper.ProjToXY(_viewport, element.Point1);
            p1.Y += element.Style.DyIcon * _iconSizeFactor;


            if (_rtreeOverlap.IsOverlapping(p1.X, p1.Y, sKBitmap.Width, sKBitmap.Height, element.Style.Key, RTreeOverlap.eCheckMode.constanc2000))
            {
                // skip overlap
                return false;
            }
            // An explicit element angle wins. Otherwise the icon is turned against the view
            // rotation, so a view rotation of 30 gives an angle of -30.
            var angle = element.Angle != 0 ? element.Angle : -viewrotation;
            // Skips rotation for 0 and -360, for example a view rotation of exactly 360.
            if (angle != 0 && angle != -360)
            {
                // Disposing SKAutoCanvasRestore restores the canvas matrix, so the rotation does
                // not leak into later drawing.
                using (var ss = new SKAutoCanvasRestore(canvas))
                {
                    canvas.RotateDegrees((float)angle, p1.X, p1.Y);
                    canvas.DrawBitmap(sKBitmap, p1.X - sKBitmap.Width / 2, p1.Y - sKBitmap.Height / 2, BitmapPaint);
                }
            }
            else
            {
                canvas.DrawBitmap(sKBitmap, p1.X - sKBitmap.Width / 2, p1.Y - sKBitmap.Height / 2, BitmapPaint);
            }

            return true;

        }

        /// <summary>
        /// Points[0][0] and Points[0][1] are the two corners stored by the tile overload of
        /// AddElement. They are projected to screen space and used as the destination rectangle.
        /// </summary>
        private void DrawImageTile(SKCanvas canvas, SceneElementTile element)
        {
            // We need to know where to draw it
            var ba = SkiaHelper.ProjToXY(_viewport, element.Points[0][0]);
            var bb = SkiaHelper.ProjToXY(_viewport, element.Points[0][1]);

            var rect = new SKRect(ba.X, ba.Y, bb.X, bb.Y);

            using (var paint = new SKPaint())
            {
                paint.FilterQuality = SKFilterQuality.Medium;
                if (element.RemoveGreen)
                {
                    // Changes the element's own bitmap in place, and runs again on each recording
                    // of this tile.
                    SkiaConversions.ReplacePixelsRemoveAllGreen(element.Bitmap);
                }
                canvas.DrawBitmap(element.Bitmap, rect, paint);
            }
        }


        /// <summary>
        /// Styles with an image source draw repeated images instead of a stroke. Both
        /// ImageOnLineMiddle and the default branch use DrawImageAlongLine, so only ImageOnPoint
        /// changes the output.
        /// </summary>
        private void DrawLine(SKCanvas canvas, SceneElementSK element, CurrentView clipping)
        {

            if (!String.IsNullOrEmpty(element.Style.ImageSrc))
            {
                if (element.Style.ImageOnLineMiddle)
                {
                    DrawImageAlongLine(canvas, element);
                }
                else if (element.Style.ImageOnPoint)
                {
                    DrawImageOnPoints(canvas, element);
                }
                else
                {
                    DrawImageAlongLine(canvas, element);
                }

                return;

            }

            var smooth = element.Style.Cubic;

            using (var path = new SKPath())
            {
                foreach (var points in element.Points)
                {
                    if (clipping != null)
                    {
                        // Each part is clipped to the view first, and a part clipped to nothing
                        // adds no contour. AddPoly closes the contour only for outlined areas.
                        var clippedpoints = SkiaHelper.Clip(clipping, points);
                        if (clippedpoints.Length > 0)
                        {
                            var p = SkiaHelper.ProjToXY(_viewport, clippedpoints);
                            path.AddPoly(p, element.Style.IsOutlinedArea);
                        }
                    }
                    else
                    {

                        var p = SkiaHelper.ProjToXY(_viewport, points);

                        // Smoothing treats p[0] as the start and each following triple as the two
                        // control points and end point of a cubic. With 7 points it draws cubics
                        // over 1–3 and 4–6. With 6 points it draws one cubic over 1–3 and then
                        // straight lines to 4 and 5. Smoothed contours are not closed.
                        if (smooth)
                        {
                            var angl = 0;
                            for (int i = 1; i < p.Length; i += 3)
                            {
                                if (i == 1)
                                    path.MoveTo(p[0]);

                                if (i < p.Length - 2)
                                {
                                    path.CubicTo(p[i], p[i + 1], p[i + 2]);
                                    angl = i + 2;
                                }

                            }
                            for (int i = angl + 1; i < p.Length; i++)
                            {
                                path.LineTo(p[i]);
                            }
                        }
                        else
                        {
                            path.AddPoly(p, element.Style.IsOutlinedArea);
                        }


                    }
                }
                // The paint is shared from the cache, and GetPaint rewrites its stroke width and
                // dash effect with the line factor on every call.
                var paint = GetPaint(element.Style, _lineSizeFactor, _iconSizeFactor);
                canvas.DrawPath(path, paint);
            }
        }

        struct ImageDrawData
        {
            public int draworder;
            public SKPoint p1;
            public SKPoint p2;
            public SKPoint pm;

            public SKPoint point;
        }



        /// <summary>
        /// Draws the image at the middle of every segment longer than mindist. If none qualifies,
        /// it uses the longest segment seen, provided it is longer than the bitmap width.
        /// </summary>
        private void DrawImageAlongLine_0(SKCanvas canvas, SceneElementSK element)
        {

            var bitmap = GetBitmap(element.Style, Math.Max(1, _lineSizeFactor / 2));
            // For a 16x16 bitmap, mindist is 64 pixels.
            var mindist = ((bitmap.Width + bitmap.Height)) * 2;

            var found = false;

            SKPoint firstp1 = SKPoint.Empty;
            SKPoint firstp2 = SKPoint.Empty;
            SKPoint firstpm = SKPoint.Empty;
            float firstdist = 0;

            Action<SKPoint, SKPoint, SKPoint> Drawimage = new Action<SKPoint, SKPoint, SKPoint>((p1, p2, pm) =>
            {
                // pm is the segment vector, so p1 plus half of it is the segment midpoint.
                var pmid = p1 + new SKPoint(pm.X / 2, pm.Y / 2);

                var angle = (float)LanraVia.Geo.Calculations.CalAngleCourse(p1.X, p1.Y, p2.X, p2.Y);
                using (var ss = new SKAutoCanvasRestore(canvas))
                {
                    canvas.RotateDegrees(angle, pmid.X, pmid.Y);
                    canvas.DrawBitmap(bitmap, pmid.X - bitmap.Width / 2, pmid.Y - bitmap.Height / 2, BitmapPaint);
                }
            });

            foreach (var points in element.Points)
            {
                var p = SkiaHelper.ProjToXY(_viewport, points);

                for (int i = 0; i < p.Length - 1; i++)
                {
                    var p1 = p[i];
                    var p2 = p[i + 1];
                    var pm = p2 - p1;

                    var dist = pm.Length;
                    if (dist > mindist)
                    {
                        found = true;
                        Drawimage(p1, p2, pm);
                    }
                    else if (!found && dist > firstdist)
                    {
                        firstdist = dist;
                        firstp1 = p1;
                        firstp2 = p2;
                        firstpm = pm;
                    }
                }
            }
            if (!found && firstdist > bitmap.Width)
            {
                Drawimage(firstp1, firstp2, firstpm);
            }
        }

        /// <summary>
        /// Walks each projected polyline keeping an anchor vertex. When a vertex is more than
        /// mindist from the anchor, it draws the image at the middle of the segment ending there,
        /// rotated to that segment's course, and that vertex becomes the new anchor. For a 16x16
        /// bitmap (mindist 64) and x positions 0, 30, 70, 100, it draws at x 50 and then stops,
        /// because the loop never reaches the last vertex.
        /// </summary>
        private void DrawImageAlongLine(SKCanvas canvas, SceneElementSK element)
        {
            var bitmap = GetBitmap(element.Style, Math.Max(1, _lineSizeFactor / 2));
            if (bitmap == null) return;
            var mindist = ((bitmap.Width + bitmap.Height)) * 2;

            Action<SKPoint, SKPoint> Drawimage = new Action<SKPoint, SKPoint>((p1, p2) =>
            {
                var pm = p2 - p1;
                var pmid = p1 + new SKPoint(pm.X / 2, pm.Y / 2);

                var angle = (float)LanraVia.Geo.Calculations.CalAngleCourse(p1.X, p1.Y, p2.X, p2.Y);
                using (var ss = new SKAutoCanvasRestore(canvas))
                {
                    canvas.RotateDegrees(angle, pmid.X, pmid.Y);
                    canvas.DrawBitmap(bitmap, pmid.X - bitmap.Width / 2, pmid.Y - bitmap.Height / 2, BitmapPaint);
                }
            });

            foreach (var points in element.Points)
            {
                var p = SkiaHelper.ProjToXY(_viewport, points);

                var p1index = 0;

                for (int i = 1; i < p.Length - 1; i++)
                {
                    var len = (p[i] - p[p1index]).Length;

                    if (len > mindist)
                    {
                        p1index = i;
                        Drawimage(p[i - 1], p[i]);
                    }
                }
            }
        }

        /// <summary>
        /// Draws the image unrotated on the first vertex of each part, then on every vertex more
        /// than mindist from the last drawn one. The integer average (w+h)/2 gives 16 for a 16x16
        /// bitmap.
        /// </summary>
        private void DrawImageOnPoints(SKCanvas canvas, SceneElementSK element)
        {
            var bitmap = GetBitmap(element.Style, Math.Max(1, _lineSizeFactor / 2));
            if (bitmap == null) return;
            var mindist = (((bitmap.Width + bitmap.Height) / 2));

            Action<SKPoint> Drawimage = new Action<SKPoint>((p1) =>
            {
                canvas.DrawBitmap(bitmap, p1.X - bitmap.Width / 2, p1.Y - bitmap.Height / 2, BitmapPaint);
            });

            foreach (var points in element.Points)
            {
                var p = SkiaHelper.ProjToXY(_viewport, points);

                var p1index = 0;
                Drawimage(p[0]);

                for (int i = 1; i < p.Length; i++)
                {
                    var len = (p[i] - p[p1index]).Length;

                    if (len > mindist)
                    {
                        p1index = i;
                        Drawimage(p[i]);
                    }
                }
            }
        }

        /// <summary>
        /// Each part is added as a closed contour, and EvenOdd filling makes inner rings, built
        /// from outerinneridx, cut holes in the outer ring. The icon factor is passed as the line
        /// factor, so stroke width and pattern scale follow the icon size.
        /// </summary>
        private void DrawArea(SKCanvas canvas, SceneElementSK element)
        {
            using (var path = new SKPath())
            {
                foreach (var points in element.Points)
                {
                    var p = SkiaHelper.ProjToXY(_viewport, points);
                    path.AddPoly(p, true);
                }
                var paint = GetPaint(element.Style, _iconSizeFactor, _iconSizeFactor);
                path.FillType = SKPathFillType.EvenOdd;
                canvas.DrawPath(path, paint);
            }
        }

        /// <summary>
        /// SKColor(uint) reads the integer as 0xAARRGGBB, so the int's bit pattern maps straight
        /// onto alpha, red, green and blue.
        /// </summary>
        private static SKColor GetColor(int color)
        {
            return (new SKColor((uint)color));
        }

        /// <summary>
        /// Static and shared by all renderers, keyed only by style key, with no eviction and no
        /// lock in the code shown.
        /// </summary>
        private static Dictionary<string, SKBitmap> BitmapCache;
        /// <summary>
        /// The first call for a style key fixes the bitmap size, and later calls with another
        /// factor get the cached bitmap at that first size. A Size of 0 is replaced by SYMBOL100
        /// and written back into the style itself.
        /// </summary>
        internal static SKBitmap GetBitmap(SingleStyle style, float factor)
        {
            if (BitmapCache == null) BitmapCache = new Dictionary<string, SKBitmap>();


            if (style.Size == 0)
            {
                style.Size = LanraVia.Db.Style.StyleExtensions.SYMBOL100;
            }
            if (BitmapCache.TryGetValue(style.Key, out var bitmap)) return bitmap;

            try
            {
                {
                    // For example, Size 20, style Factor 1 and factor 2 give a 40-pixel target.
                    var size = ((float)(style.Size * style.Factor * factor));
                    if (style.ImageSrc.IsSvgFile())
                    {
                        bitmap = SkiaConversions.SvgToBitmap(style.Image, size, 1);
                    }
                    else
                    {
                        var custom = (style.ImageSrc == "g16a_square");
                        if (style.Image == null)
                        {
                            // Without image bytes, the image source is treated as a symbol name
                            // and rendered through StyleFactory in the style's colours.
                            var symbolsize = StyleExtensions.SymbolPixelToStyleSize(size);
                            var symb = new MarkStyle
                            {
                                Symbol = style.ImageSrc,
                                Color1 = style.Color,
                                Color2 = style.Color2.GetValueOrDefault(),
                                Size1 = symbolsize,
                            };
                            bitmap = SkiaHelper.StyleFactory.GetBitmap(symb, 0, "");
                        }
                        else
                        {
                            bitmap = SKBitmap.Decode(style.Image);
                        }
                        // Resize
                        if ((int)size != bitmap.Width)
                        {
                            var factor2 = size / bitmap.Width;

                            var scaled = new SKBitmap((int)(bitmap.Width * factor2), (int)(bitmap.Height * factor2), bitmap.ColorType, bitmap.AlphaType);
                            if (bitmap.ScalePixels(scaled, SKFilterQuality.High))
                            {
                                bitmap.Dispose();
                                bitmap = scaled;
                            }
                            else
                            {
                                scaled.Dispose();
                            }
                        }
                    }
                    // Null results are not cached, so the next call tries again.
                    if (bitmap == null)
                    {
                        return null;
                    }

                    BitmapCache.Add(style.Key, bitmap);
                    return bitmap;
                }
            }
            catch (Exception ex)
            {
            }
            // Reached only after an exception, returning whatever bitmap was made before it,
            // without caching it.
            return bitmap;
        }

        /// <summary>
        /// Paints are shared across all callers. GetPaint, GetPaintAndSize and DrawText change the
        /// cached instances' stroke width, text size, colour and style.
        /// </summary>
        private static Dictionary<string, SKPaint> PaintCache;
        private static SingleStyle _defaultStyle = new SingleStyle
        {
            Color = LanraVia.HelperX.Rgb2Color(0, 0, 0),
            Size = 20,
            Flagstyle = 5,
        };

        /// <summary>
        /// Loaded once on first text use, from the file if present and otherwise by family name.
        /// </summary>
        static SKTypeface ArialTypeface;

        /// <summary>
        /// Builds a paint once per style key under a lock, then reapplies stroke width and dashes
        /// on each call when linefactor is nonzero. Size 2, Factor 1 and linefactor 1.5 give a
        /// stroke width of 3. Text callers pass 0, which leaves those settings unchanged.
        /// </summary>
        internal static SKPaint GetPaint(SingleStyle style, float linefactor, float iconfactor)
        {
            if (PaintCache == null) PaintCache = new Dictionary<string, SKPaint>();

            lock (PaintCache)
            {
                if (!PaintCache.ContainsKey(style.Key))
                {
                    var paint = new SKPaint
                    {
                        IsAntialias = true,
                        FilterQuality = SKFilterQuality.High,
                    };

                    // Pattern fills tile the style bitmap in both directions, scaled by
                    // linefactor. Because the paint is cached, the scale from the first call stays
                    // in place.
                    if (style.IsFilledArea && style.Image != null)
                    {
                        var bitmap = GetBitmap(style, iconfactor);
                        var m = SKMatrix.CreateScale(linefactor, linefactor);
                        paint.Shader = SKShader.CreateBitmap(bitmap, SKShaderTileMode.Repeat, SKShaderTileMode.Repeat, m);
                    }
                    else
                    {
                        paint.Color = GetColor(style.Color);
                        // The numeric line-cap value is cast directly to SKStrokeCap (Butt 0,
                        // Round 1, Square 2).
                        paint.StrokeCap = (SKStrokeCap)style.Linecap;
                        paint.StrokeJoin = SKStrokeJoin.Bevel;
                        paint.Style = style.IsFilledArea ? SKPaintStyle.Fill : SKPaintStyle.Stroke;

                    }
                    if (style.IsPolylineText || style.IsLabel)
                    {
                        if (ArialTypeface == null)
                        {

                            ArialTypeface = SKTypeface.FromFile("Arial Unicode.ttf");
                            if (ArialTypeface == null)
                            {
                                ArialTypeface = SKTypeface.FromFamilyName("Arial");
                            }

                            paint.TextSize = 10;
                            var xx = paint.MeasureText("abd");
                        }
                        if (style.Bold)
                        {
                            // A bold face of the same family is created for each new bold paint
                            // and kept with that cached paint.
                            paint.Typeface = SKTypeface.FromFamilyName(ArialTypeface.FamilyName, SKFontStyle.Bold);
                        }
                        else
                        {
                            paint.Typeface = ArialTypeface;
                        }
                        if (style.IsPolylineText)
                        {
                            paint.HintingLevel = SKPaintHinting.Full;
                        }

                    }

                    PaintCache.Add(style.Key, paint);


                }
                var paintreturn = PaintCache[style.Key];
                if (linefactor != 0)
                {
                    paintreturn.StrokeWidth = (float)(style.Size * style.Factor * linefactor);
                    // Dash intervals come from the style scaled by linefactor, with a phase of 20.
                    // A new path effect is created on every call.
                    paintreturn.PathEffect = style.Dashes != null ? SKPathEffect.CreateDash(style.DashesFloat(linefactor), 20) : null;

                }
                return paintreturn;

            }
        }

        /// <summary>
        /// Passes 0 factors so the cached stroke settings are kept, then sets the text size. Size
        /// 12, Factor 1 and fontfactor 1 give a text size of 16. Height is the text size, and width
        /// is measured over the whole label, including any line breaks.
        /// </summary>
        internal static void GetPaintAndSize(SceneElementSK element, float fontfactor, out SKPaint paint, out float width, out float height)
        {
            paint = GetPaint(element.Style, 0, 0);
            paint.TextSize = (float)(element.Style.Size * element.Style.Factor * fontfactor) * (1.3333334f);

            width = paint.MeasureText(element.Label);
            height = paint.TextSize;

        }
        /// <summary>
        /// Anchors the text at Point2 plus Dx. TextAlign 1 starts there, 2 ends there, 0 centres on
        /// it, and any other value starts there. A 60-pixel-wide label with TextAlign 0 shifts left
        /// by 30. The baseline moves down by Dy plus h/2.5, so h 16 adds 6.4.
        /// </summary>
        internal static void DrawText(SKCanvas canvas, SceneElementSK element, float fontfactor)
        {
            GetPaintAndSize(element, fontfactor, out SKPaint paint, out float w, out float h);
            var dy = element.Style.Dy + (h / 2.5f);
            float plusx = (element.Style.TextAlign == 1 ? 0 :
                element.Style.TextAlign == 2 ? w :
                element.Style.TextAlign == 0 ? w / 2 : 0);

            var P0 = new SKPoint(element.Point2.X - plusx + element.Style.Dx, element.Point2.Y + dy);

            var labelrect = new SKRect(P0.X - 1, P0.Y - h, P0.X + w + 2, P0.Y + 3);
            canvas.LocalClipBounds.Contains(labelrect);


            // Multi-line labels are split on line breaks with empty lines dropped, and each line
            // goes 1.1 times the text height below the one before.
            var lines = (element.Label.Contains("\n"))
                ? element.Label.Split(new string[] { "\n", System.Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)
                : new string[] { element.Label };


            foreach (var line in lines)
            {
                // When Color2 is set, a 4-pixel stroke in Color2 is drawn first as a halo, and the
                // fill on top leaves the shared paint in Fill style.
                if (element.Style.Color2 != null)
                {
                    paint.StrokeWidth = 4f;
                    paint.Style = SKPaintStyle.Stroke;
                    paint.Color = SkiaRenderer.GetColor((int)element.Style.Color2);
                    canvas.DrawText(line, P0, paint);
                }
                paint.Style = SKPaintStyle.Fill;
                paint.Color = SkiaRenderer.GetColor(element.Style.Color);
                canvas.DrawText(line, P0, paint);
                P0.Y += h * 1.10f;
            }

        }

        /// <summary>
        /// One static paint used for every icon and image drawn on a line.
        /// </summary>
        private static SKPaint BitmapPaint { get; } = new SKPaint { IsAntialias = true, FilterQuality = SKFilterQuality.High };


        /// <summary>
        /// Downscales the image to half size, so 1024x768 becomes 512x384, and saves it as PNG
        /// through the bitmap overload.
        /// </summary>
        public static void TempSave(SKImage image)
        {
            using (var mapbitmap = new SKBitmap(image.Width / 2, image.Height / 2, false))
            {
                SKBitmap.FromImage(image).ScalePixels(mapbitmap, SKFilterQuality.High);
                TempSave(mapbitmap);
            }
        }

        /// <summary>
        /// Writes a PNG into the app data root, with the bitmap's hash code in the file name.
        /// </summary>
        public static void TempSave(SKBitmap bitmap)
        {
            string pp;
            string pps = LanraVia.PlatformDependant.AppDataRootFolder;
            pp = System.IO.Path.Combine(pps, "skbitmap_" + bitmap.GetHashCode().ToString() + ".png");
            using (var filesteam = new SKFileWStream(pp))
            {
                bitmap.Encode(filesteam, SKEncodedImageFormat.Png, 100);
            }
        }

    }


    /// <summary>
    /// One drawable scene item. Points holds the projected parts or rings, Point1 anchors POIs and
    /// is set for labels, and DrawText positions text from Point2.
    /// </summary>
    public class SceneElementSK
    {
        public SingleStyle Style { get; set; }

        // First available render Point
        public SKPoint Point1 { get; set; }
        // Second available render Point
        public SKPoint Point2 { get; set; }
        public List<SKPoint[]> Points { get; set; }

        public double Angle { get; set; }

        /// <summary>
        /// Counts 1 when Points is null, as for POIs and labels.
        /// </summary>
        public int CountPoints => Points?.Sum(p => p.Length) ?? 1;
        public int Draworder { get; set; }

        public string Label { get; set; }
    }


    /// <summary>
    /// A raster tile whose two Points are the corners of its destination rectangle, with no Style
    /// set by the tile factory.
    /// </summary>
    public class SceneElementTile : SceneElementSK
    {
        public SKBitmap Bitmap { get; set; }
        public bool RemoveGreen { get; set; }

    }

    /// <summary>
    /// Carries a second style and an entity type beside the base style.
    /// </summary>
    public class SceneElementDrawing : SceneElementSK
    {
        public SingleStyle Style2 { get; set; }

        public DrawingEntityType EntityType { get; set; }
    }

    /// <summary>
    /// Orders elements by ascending Draworder, with equal orders comparing as 0.
    /// </summary>
    class ElementComparer : IComparer<SceneElementSK>
    {
        public int Compare(SceneElementSK x, SceneElementSK y)
        {
            if (x.Draworder > y.Draworder)
            {
                return 1;
            }
            if (x.Draworder < y.Draworder)
            {
                return -1;
            }
            return 0;
        }
    }

    /// <summary>
    /// Accumulates scene elements from map data in a concurrent list, which Draw later reads
    /// through RenderResult.Scene.
    /// </summary>
    public class SceneElementsCollection
    {
        public LanraVia.ConcurrentList<SceneElementSK> Elements { get; set; } = new LanraVia.ConcurrentList<SceneElementSK>();
        public string Status { get; private set; }


        public SceneElementsCollection()
        {
        }

        /// <summary>
        /// Appends references from another list, and ignores null.
        /// </summary>
        public void Join(LanraVia.ConcurrentList<SceneElementSK> elements)
        {
            if (elements != null)
            {
                foreach (var element in elements)
                {
                    this.Elements.Add(element);
                }
            }
        }


        /// <summary>
        /// Truncates toward zero, so 3.7 becomes 3 and -2.5 becomes -2.
        /// </summary>
        SKPoint ToTilePoint(float x, float y)
        {
            return new SKPoint((int)x, (int)y);
        }


        /// <summary>
        /// Builds one point part from parallel arrays, so y must be at least as long as x.
        /// </summary>
        public void AddElement(int draworder, float[] x, float[] y, SingleStyle style1, SingleStyle style2, DrawingEntityType entitytype)
        {
            var element = new SceneElementDrawing
            {
                Draworder = draworder,
                Style = style1,
                Style2 = style2,
                EntityType = entitytype,
                Points = new List<SKPoint[]>(),
            };

            var pts = new SKPoint[x.Length];

            for (int i = 0; i < x.Length; i++)
            {
                pts[i] = ToTilePoint(x[i], y[i]);
            }
            element.Points.Add(pts);
            this.Elements.Add(element);
        }
        /// <summary>
        /// Parameters come in the order left, top, bottom, right, and the corners are stored as
        /// (left, top) and (right, bottom). The image bytes are decoded here, once.
        /// </summary>
        public void AddElement(int draworder, float left, float top, float bottom, float right, byte[] image, bool removegreen = false)
        {
            var p_a = ToTilePoint(left, top);
            var p_b = ToTilePoint(right, bottom);

            var element = new SceneElementTile
            {
                Draworder = draworder,
                Points = new List<SKPoint[]>() { new[] {
					p_a,
					p_b,
				} },
                Bitmap = SKBitmap.Decode(image),
                RemoveGreen = removegreen,
            };

            this.Elements.Add(element);
        }


        /// <summary>
        /// Wraps a single coordinate in arrays for the array overload, with no ring indices.
        /// </summary>
        public void AddElement(int draworder, float x, float y, SingleStyle style, string label, double angle = 0)
        {
            var xa = new[] { x };
            var ya = new[] { y };
            AddElement(draworder, xa, ya, style, label, null, false, angle);

        }

        /// <summary>
        /// Labels and polyline text with an empty label are dropped. Line, area and polyline-text
        /// styles get point parts. Labels get Point1 from ComputeLabelPoint, and POIs get the first
        /// coordinate only if they have an image. Styles that match none of these are still added,
        /// without points.
        /// </summary>
        public void AddElement(int draworder, float[] x, float[] y, SingleStyle style, string label, int[] outerinneridx = null, bool _not_used_ = false, double angle = 0)
        {

            if (style.IsPolylineText || style.IsLabel)
            {
                if (string.IsNullOrEmpty(label))
                {
                    return;
                }
            }
            var element = new SceneElementSK
            {
                Draworder = draworder,
                Style = style,
                Label = label,
                Angle = angle,
            };

            if (style.IsLine || style.IsFilledArea || style.IsOutlinedArea || style.IsPolylineText)
            {
                element.Points = new List<SKPoint[]>();
                if (outerinneridx == null)
                {
                    var pts = new SKPoint[x.Length];

                    for (int i = 0; i < x.Length; i++)
                    {
                        pts[i] = ToTilePoint(x[i], y[i]);
                    }
                    element.Points.Add(pts);
                }
                else
                {
                    // Consecutive entries in outerinneridx mark part bounds. For [0, 4, 9] the
                    // parts are indices 0–3 and 4–8. Area rings with two or fewer points are left
                    // out.
                    for (int o = 1; o < outerinneridx.Length; o++)
                    {
                        List<SKPoint> pts = new List<SKPoint>();
                        for (int p = outerinneridx[o - 1]; p < outerinneridx[o]; p++)
                        {
                            pts.Add(ToTilePoint(x[p], y[p]));
                        }
                        if (style.IsFilledArea || style.IsOutlinedArea)
                        {
                            if (pts.Count > 2)
                            {
                                element.Points.Add(pts.ToArray());
                            }
                        }
                        else
                        {
                            element.Points.Add(pts.ToArray());
                        }
                    }
                }
            }
            else if (style.IsLabel)
            {
                if (!String.IsNullOrEmpty(element.Label))
                {
                    ComputeLabelPoint(x, y, false, out float xx3, out float yy3);
                    element.Point1 = ToTilePoint(xx3, yy3);
                }
                else
                {
                    return;
                }

            }
            else if (style.IsPoi)
            {
                // A POI without any image source, bytes or data is not added.
                if (element.Style.Image != null || element.Style.ImageData != null || !String.IsNullOrEmpty(element.Style.ImageSrc))
                {
                    element.Point1 = ToTilePoint(x[0], y[0]);
                }
                else
                {
                    return;
                }

            }
            Elements.Add(element);
        }

        /// <summary>
        /// For a closed ring, where the first point equals the last, or when forced, it returns the
        /// centre of the bounding box, so a square from 0 to 10 gives (5, 5). Otherwise it returns
        /// the middle vertex, so x [0, 10, 20, 30] gives index 2 and x 20.
        /// </summary>
        private static void ComputeLabelPoint(float[] x, float[] y, bool forcearea, out float cx, out float cy)
        {
            var firstx = x[0];
            var lastx = x[x.Length - 1];
            var firsty = y[0];
            var lasty = y[y.Length - 1];

            if (forcearea || (firstx == lastx && firsty == lasty))
            {
                cx = (x.Min() + x.Max()) / 2;
                cy = (y.Min() + y.Max()) / 2;
            }
            else
            {
                var c = x.Length / 2;
                cx = x[c];
                cy = y[c];
            }

        }

    }
    internal static class ComplexDrawingExtensions
    {
        // Overkill Example - slow down things being drawn by a humanly imperceptible delay anyway.
        static readonly Random hackerTimer = new Random();
        /// <summary>
        /// Sleeps the calling thread for a random 0 to 249 milliseconds and draws nothing on the
        /// canvas.
        /// </summary>
        public static void DrawComplexThing(this SKCanvas canvas)
        {
            System.Threading.Thread.Sleep(hackerTimer.Next(250));
        }
    }
}
