/*
 * Places and draws text labels for map elements on a canvas. Render first gives each polyline
 * label the centre and angle of its first segment that is long enough and far enough from the
 * screen edges, and gives each point label its pixel position. It then drops elements whose
 * Draworder is not positive, optionally keeps only one copy per label name, and draws the rest.
 * Unrotated labels whose box overlaps in an RTreeOverlap are skipped.
 */
using LanraVia.Db;
using LanraVia.Geo;
using LanraVia.Geo.RTree;
using SkiaSharp;
using System.Collections.Generic;
using System.Linq;

namespace Brinorel.MapEngine.Skia
{
    /// <summary>
    /// Klasse zum rendern von Beschriftungen (Polyline / Punkt Texte / Symbole)
    /// findet zuerst raus wo, dann welche in welcher Richtung
    /// dann kommt die Kollision
    /// </summary>
    public class VectorStyleLabelRenderer
    {
        /// <summary>
        /// When true, duplicate-name suppression and the overlap test are skipped, and every
        /// remaining label is drawn.
        /// </summary>
        bool _dontUseTree;

        public VectorStyleLabelRenderer(bool dontusertree)
        {
            _dontUseTree = dontusertree;
        }

        //für Polylinien Suchen
        //von jedem zu jedem Punkt, gibt es noch den Platz, dann diesen Text verwenden
        bool Fits(SKPoint p1, SKPoint p2, float needpixels, CurrentView viewport, out double angle, out SKPoint centerpoint, out double length)
        {
            angle = 0;
            centerpoint = new SKPoint();
            var factor = 1;
            // With factor 1, the segment length is compared directly with the measured text width.
            length = Calculations.CalcDistDegreeQuick(p1.X, p1.Y, p2.X, p2.Y)*factor;
            if (length < needpixels) return false;
            angle = Calculations.CalAngleCourse(p1.X, p1.Y, p2.X, p2.Y);
            // Folding the course into -90..90 keeps text from reading upside down; 135 becomes
            // -45.
            if (angle < -90) angle += 180;
            if (angle > 90) angle -= 180;
            centerpoint = new SKPoint() { X = (p1.X + p2.X) / 2, Y = (p1.Y + p2.Y) / 2 };
            // The centre must lie at least the text width away from each viewport edge. For text
            // 50 wide on an 800 pixel wide view, X must be between 50 and 750.
            if (centerpoint.X < needpixels || centerpoint.X > viewport.Width - needpixels || centerpoint.Y < needpixels || centerpoint.Y > viewport.Height - needpixels) return false;
            return true;
        }

        /// <summary>
        /// Rendern der Texte
        /// </summary>
        /// <param name="canvas"></param>
        /// <param name="textelements"></param>
        /// <param name="fontfactor"></param>
        /// <param name="viewrotation"></param>
        /// <param name="viewport"></param>
        public void Render(SKCanvas canvas, List<SceneElementSK> textelements, float fontfactor, float viewrotation, CurrentView viewport)
        {
            foreach (var item in textelements)
            {
                if (string.IsNullOrEmpty(item.Label)) continue;
                var s = SkiaRenderer.GetPaint(item.Style, 0, fontfactor).MeasureText(item.Label);

                if (item.Style.IsPolylineText)
                {
                    var screnpointsall = item.Points[0];
                    var screnpoints = viewport.ProjToXY(screnpointsall);
                    for (int i = 0; i < screnpoints.Length - 1; i++)
                    {
                        if (Fits(screnpoints[i], screnpoints[i + 1], s, viewport, out var angle, out var center, out var linelength))
                        {
                            item.Point2 = center;
                            item.Angle = angle;
                            // Longer segments get larger draw orders, so among labels with the
                            // same name the one on the longest fitting segment sorts first. When
                            // no segment fits, Draworder is left at 0 and the label is dropped
                            // below.
                            item.Draworder = (int)(linelength * 100000);
                            break;
                        }
                        item.Draworder = 0;
                    }
                }
                else if (item.Style.IsLabel)
                {
                    // Point labels never set Draworder here, so they are drawn only if it was
                    // already positive.
                    var p = viewport.ProjToXY(item.Point1);

                    if (viewrotation != 0)
                    {
                        var m = SKMatrix.CreateRotationDegrees(viewrotation, p.X, p.Y);
                        item.Point2 = m.MapPoint(p);
                    }
                    else
                    {
                        item.Point2 = p;
                    }
                }

            }

            // Sorting by label groups equal names together, with the highest draw order first in
            // each group.
            var result = textelements.Where(e => e.Draworder > 0).OrderBy(e => e.Label).ThenByDescending(e => e.Draworder).ToList();

            if (!_dontUseTree)
            {
                //ensure only one copy is visible of each name
                var currentname = "";
                var currentcount = 0;
                var maxcount = 1;
                foreach (var item in result)
                {
                    if (!item.Style.AllowMultipleLabelCopies)
                    {
                        if (currentname != item.Label)
                        {
                            currentname = item.Label;
                            currentcount = 0;
                        }
                        // With maxcount 1, only the first of each run of equal names survives,
                        // unless its style allows multiple copies. Later copies get a null label
                        // and are excluded before drawing.
                        if (++currentcount > maxcount) item.Label = null;
                    }
                }
            }
            var tree = new RTreeOverlap();
            foreach (var text in result.Where(e => e.Label != null).OrderBy(e => e.Label))
            {
                var angle = text.Angle;
                // Rotated labels are drawn without any overlap test. The canvas is turned by the
                // label angle minus the view rotation around the anchor, then restored.
                if (text.Angle != 0)
                {
                    using (new SKAutoCanvasRestore(canvas))
                    {
                        canvas.RotateDegrees((float)text.Angle - viewrotation, text.Point2.X, text.Point2.Y);
                        SkiaRenderer.DrawText(canvas, text, fontfactor);
                    }
                    continue;
                }
                var draw = this._dontUseTree;
                if (!draw)
                {
                    SkiaRenderer.GetPaintAndSize(text, fontfactor, out var paint, out var width, out var height);
                    // The test box is padded by 4 pixels in width and 2 in height around the
                    // measured text.
                    draw = !tree.IsOverlapping(text.Point2.X, text.Point2.Y, width + 4, height + 2, "");
                }
                if (draw)
                {
                    using (new SKAutoCanvasRestore(canvas))
                    {
                        // The canvas is counter-rotated by the view rotation around the anchor.
                        // The automatic restore keeps one label's rotation from affecting the
                        // next.
                        canvas.RotateDegrees(-viewrotation, text.Point2.X, text.Point2.Y);
                        SkiaRenderer.DrawText(canvas, text, fontfactor);
                    }
                }
            }
        }
    }
}
