/*
 * Plots the curves of the selected track or route as an XY diagram on a tab page, or those of the
 * parent track or route when a single track point or route waypoint is selected. It also draws two
 * marker lines on the diagram, one for the map cursor and one for the current GPS location.
 * InitView creates the drawing control and subscribes to events, and Show builds the first curves.
 * Each size change calls Refresh, which rebuilds the curves in BuildCurves and then Render puts
 * the curve paths, axis backgrounds, labels, grid and marker lines into a SceneElementsCollection
 * for the drawing control. The map cursor and location handlers hit-test the mark's track and
 * render again, and the Close command removes both handlers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using LanraVia.Db;
using LanraVia.Geo;
using LanraVia.Maps;
using LanraVia.Qmv;
using LanraVia.Xy;
using BraroTec.Maps;
using LanraVia.Db.Style;
using Xamarin.Forms;
using Xamarin.Essentials;
using Brinorel.MapEngine;
using Brinorel.MapEngine.Skia;
using LanraVia;

namespace BraroTec.Db
{
	public class XyDiagramControl_new: ContentPage, ITabbedPageControl
	{

		/// <summary>
		/// When true, selecting a single point moves the diagram cursor to that point's position
		/// during BuildCurves.
		/// </summary>
		private bool _linkListPointCursor=true;
		private bool _linkMapCursor=true;   

		private TheDrawingControl _xyGraph= null;
		private Selection _selection;
		List<Curve> _curves;
		CurvePointInfo _cursor;
		CurvePointInfo _location;
		IMarkEx _markex;
		Diagram _diagram;
		XAxisMode _xMode = XAxisMode.Distance;
		bool _yStart0;
		YAxisMode _yMode = YAxisMode.Elevation;
		bool _noOptions;
		bool _pointsMode=false;
		UID _pointsParentUid;
		/// <summary>
		/// Static, so it is shared by every instance; it maps a mark name to whether its curve was
		/// visible, so a rebuild keeps hidden curves hidden.
		/// </summary>
		static Dictionary<string, bool> _prevVisible;
		/// <summary>
		/// Scales the width handed to Diagram; cursor and location UiX values are stored divided by
		/// it and multiplied back in AddPointinfo.
		/// </summary>
		float _zoom = 1;
		float _offsetX;
		/// <summary>
		/// Left axis strip width and bottom axis strip height in pixels; Render recomputes both
		/// from the display density.
		/// </summary>
		int _widthY=50;
		int _heightX=30;
		int _heightGraph;
		int _widthGraph;

		SingleStyle axisbackground = new SingleStyle() { Color = HelperX.Rgb2Color(235, 235, 235), Flagstyle = 1, Draworder = 9 };
		SingleStyle gridlinestyle= new SingleStyle() { Color = HelperX.Rgb2Color(205, 205, 205), Dashes=new float[]{8,8}, Size=1, Factor=0.5f, Flagstyle=0, Draworder = 8 };
		SingleStyle cursorstyle=new SingleStyle() { Color = HelperX.Rgb2Color(178, 0, 255), Flagstyle = 0, Draworder = 4 };
		SingleStyle locationstyle=new SingleStyle() { Color = HelperX.Rgb2Color(255, 0, 0), Flagstyle = 0 , Draworder = 4};
		SingleStyle labelfontcenter = new SingleStyle() { Color = HelperX.Rgb2Color(0, 0, 0), Size = 10, Flagstyle = 5, Draworder =10 };
		SingleStyle labelfontleft = new SingleStyle() { Color = HelperX.Rgb2Color(0, 0, 0), Size = 10, Flagstyle = 5, Draworder = 10,  TextAlign=1 }; // left
		SingleStyle labelfontright = new SingleStyle() { Color = HelperX.Rgb2Color(0, 0, 0), Size = 10, Flagstyle = 5, Draworder = 10, TextAlign=2 }; // right
		SingleStyle cursorfont = new SingleStyle() { Color = HelperX.Rgb2Color(178, 0, 255), Color2 = HelperX.Rgb2Color(255, 255, 255), Size = 10, Flagstyle = 5, Draworder = 10 };
		SingleStyle locationfont = new SingleStyle() { Color = HelperX.Rgb2Color(255, 0, 0), Color2 = HelperX.Rgb2Color(255, 255, 255), Size = 10, Flagstyle = 5, Draworder = 10 };

		SceneElementsCollection _scene;

		public XyDiagramControl_new(int pos)
		{
			Title = "XY";
			IconImageSource = HelperXF.ImageSourceFromResource(IconName);
			_cursor = new CurvePointInfo();
			_location = new CurvePointInfo();
		}

		public IMarkEx Markex { get => _markex; set => _markex = value; }

		public string IconName { get; } = "xydiagram";

		/// <summary>
		/// The Content null check creates the drawing control and the event subscriptions on the
		/// first call only; later calls only run Show.
		/// </summary>
		public void InitView()
		{
			if(Content==null)
			{
				_xyGraph = new TheDrawingControl(MapPage.TaskSlider._panContainer);
				Content = _xyGraph.UIControl;
				this.Content.SizeChanged += Content_SizeChanged;

				MapCursor.OnCursorChanged += MapCursor_OnCursorChanged;
				App.GpsListener.MyLocation.OnNewLocation += MyLocation_OnNewLocation;
			}
			Show();
		}

		private void Content_SizeChanged(object sender, EventArgs e)
		{
			Refresh();
		}

		private void MyLocation_OnNewLocation(Coordinate newlocation)
		{
			// Needs curves and a diagram from an earlier Render; until then location updates are
			// ignored.
			if (_curves?.FirstOrDefault() == null || _diagram == null)
				return;

			// The search tolerance is 60 screen pixels turned into metres by the map resolution,
			// then into degrees, so the hit radius follows the map zoom; at 2 m per pixel it is
			// 120 m.
			double sarea = Calculations.MeterOnSphereToDegree(MapPage.MapControl.ResolutionMeterPixel * 60);
			int pos = Markex.Track.HitLine(newlocation, sarea);
			// HitLine returns -1 when no track position is close enough; the old location marker
			// is then kept.
			if (pos != -1)
			{
				_location = _diagram.GetCurvePointInfoIndex(_curves.FirstOrDefault(), pos);
				// The diagram was built with the zoomed width, so dividing by _zoom stores an
				// unzoomed x that AddPointinfo scales back.
				_location.UiX /= _zoom;
				Render();
			}
		}

		void MapCursor_OnCursorChanged(Coordinate location, double cursor_width_degree)
		{
			if (_curves?.FirstOrDefault() == null || _diagram == null)
				return;

			double sarea = Calculations.MeterOnSphereToDegree(MapPage.MapControl.ResolutionMeterPixel*60);
			int pos=Markex.Track.HitLine(location, sarea);
			if (pos != -1)
			{
				_cursor = _diagram.GetCurvePointInfoIndex(_curves.FirstOrDefault(), pos);
				_cursor.UiX /= _zoom;
				Render();
			}
		}

		public void Show()
		{
			// Builds curves only for a mark that has track points; it does not render, which is
			// left to the SizeChanged handler.
			if (Markex == null )
				return;
			if (Markex.Track.Count > 0)
			{
				_curves = Curve.CreateCurves(new Selection(Markex), _xMode, _yMode, _yStart0);
			}
		}

		public bool Save()
		{
			var control = this.Content;
			return true;

		}

		public void Help()
		{
		}

		public event OnDirtyDelegate OnDirty;

		public async Task<bool> DoCommand(eTabbedPageCommand cmd)
		{
			// Showinmap is handled only for a valid cursor; otherwise it falls through and returns
			// false.
			if (cmd == eTabbedPageCommand.Showinmap)
			{
				if (_cursor.Ok)
				{
					MapPage.ShowMark(Markex, _cursor.Coordinate);
					return true;
				}
			}
			if (cmd == eTabbedPageCommand.Close)
			{
				// Removes the handlers added in InitView so the closed page stops reacting to
				// cursor and GPS events.
				MapCursor.OnCursorChanged -= MapCursor_OnCursorChanged;
				App.GpsListener.MyLocation.OnNewLocation -= MyLocation_OnNewLocation;
				return true;
			}
			return false;
		}

		void ShowCursorInList(PointF eloc)
		{
		}

		void ShowCursorInMap(bool center)
		{
		}

		public void Refresh()
		{
			BuildCurves();
			Render();
		}

		void BuildCurves()
		{
			try
			{
				_selection = new Selection(Markex);
				_noOptions = false;
				Selection sel;
				// For a single point, the curves come from the parent track or route. If that
				// parent is the same as last time, the method returns early and the curves stay as
				// they are, so picking another point on the same track only moves the cursor.
				if (_selection.Datatype == EnumsConsts.eDatatypes.RouteWP || _selection.Datatype == EnumsConsts.eDatatypes.Trackpoint)
				{
					_pointsMode = true;
					sel = _selection.Parent;

					UID trackUid = sel.UidFirstItem;
					if (_linkListPointCursor)
						if (_diagram != null)
						{
							_cursor = _diagram.GetCurvePointInfoIndex(_curves[0], (_selection.MarkFirstItem as IMarkPoint).Pos);
							_cursor.UiX /= _zoom;
						}
					if (trackUid.IsEqual(_pointsParentUid))
						return;

					_pointsParentUid = trackUid;

				}
				else
				{
					_pointsMode = false;
					sel = _selection;
				}
				// Saves each named curve's visibility before the list is replaced.
				if (_curves != null)
				{
					_prevVisible = new Dictionary<string, bool>();
					foreach (var c in _curves)
						if (c.Mark.Name != null)
							_prevVisible[c.Mark.Name] = c.Visible;
				}
				_curves = new List<Curve>();
				var sel2 = sel;

				// Resets every selected mark to its default style before new curves are created.
				foreach (var im in sel2)
				{
					(im.Mark as IMarkStyle).SetDefaultStyle(false);
				}
				var imex = sel2.MarkExFirstItem as IMarkWithPointsEx;
				// A mark carrying its own XY data overrides the axis modes, the start-at-zero flag
				// and the options menu with its stored settings. Any other selection gets curves
				// only when it holds tracks or routes; otherwise the list stays empty and Render
				// draws nothing.
				if (imex?.MoreData?.XYData != null)
				{

					var set = imex.MoreData.XYSettings;
					_yMode = set.YAxisMode;
					_xMode = set.XAxisMode;
					_yStart0 = set.Y0;
					_noOptions = !set.Showmenu;
					var cs = Curve.CreateCurves(imex);
					_curves.AddRange(cs);
				}
				else
				{
					if (sel2.IsTracks || sel2.IsRoutes)
						_curves = Curve.CreateCurves(sel2, _xMode, _yMode, _yStart0);
				}
				foreach (var crv in _curves)
				{
					// Stored visibility is restored only when there is more than one curve.
					if (_curves.Count > 1 && _prevVisible != null && crv.Mark.Name != null && _prevVisible.TryGetValue(crv.Mark.Name, out bool visible))
						crv.Visible = visible;
				}
			}
			catch (Exception)
			{
			}

		}

		void Render()
		{
			if (_curves == null || _curves.Count == 0)
				return;
			// Converts the control size to pixels. With density 2 and a 400 x 300 control, _widthY
			// is 100, _heightX 60, _heightGraph 540 and _widthGraph 700.
			double density = DeviceDisplay.MainDisplayInfo.Density;

			_widthY =(int) (50*density);
			_heightX = (int)(30 * density);
			_heightGraph  = (int)(_xyGraph.UIControl.Height*density)-_heightX;
			_widthGraph = (int)(_xyGraph.UIControl.Width * density) - _widthY;

			// Caps the plot height at the plot width.
			if (_heightGraph > _widthGraph)
				_heightGraph = _widthGraph;

			_diagram = new Diagram(_widthY, _widthGraph * _zoom, _heightGraph, _heightX);


			_scene = new SceneElementsCollection();
			// Cursor, location, background, labels and grid are added once, scaled by the first
			// curve. Every curve's segments are computed, but only visible curves are drawn.
			bool firstcurve = false;
			foreach (Curve c in _curves)
			{
				Segments segments = _diagram.GetCurveSegments(c);
				var fillelev = c.ModeY==YAxisMode.Elevation;
				if(c.Visible)
					DrawSegments(c.Mark, segments, _scene, _widthY, fillelev);
				
				if (!firstcurve)
				{
					firstcurve = true;
					this.AddPointinfo(_cursor, cursorstyle, cursorfont);
					this.AddPointinfo(_location, locationstyle, locationfont);

					this.AddBackground();
					int count = 0;
					var labelsx=_diagram.GetLabelsX(c, density);
					foreach (var lx in labelsx)
					{
						// X labels sit 15 px below the plot; a description label goes a further 17
						// px down at the left edge of the plot.
						int y = 15+_heightGraph;
						float x = (float)lx.UIPos + _widthY + _offsetX;
						if(lx.IsDescription)
						{
							y+= 17;
							x = _widthY;
						}
						// Labels scrolled left of the y axis strip are skipped, and the first two
						// labels shown use the left-aligned font.
						if (x >= _widthY)
						{
							count++;
							var font = count <= 2 ? labelfontleft : labelfontcenter;
							_scene.AddElement(labelfontcenter.Draworder, x, y, font, lx.Label, 0);
						}
					}
					var labelsy = _diagram.GetLabelsY(c, density);
					foreach (var ly in labelsy)
					{
						// Diagram y grows upward from the plot bottom, so screen y is _heightGraph
						// minus UIPos. The last label moves 10 px down, and labels at or above the
						// font size from the top are skipped.
						float y = _heightGraph-(float)ly.UIPos+3;
						if (ly.IsDescription)
						{
							y -= 15;
							_scene.AddElement(labelfontcenter.Draworder, 2, y, labelfontleft, ly.Label, 0);
						}
						else
						{
							if (ly == labelsy.Last())
							{
								y += 10;
							}
							if (y > labelfontcenter.Size)
								_scene.AddElement(labelfontcenter.Draworder, _widthY-5, y, labelfontright, ly.Label, 0);
						}
					}
					// Each non-description label adds one two-point grid line: vertical lines for
					// x labels, horizontal lines across the plot for y labels. x2pos holds x
					// values, xpos holds y values and xcount holds each line's start index; slots
					// for description labels stay zero at the end.
					int lenl = labelsx.Count + labelsy.Count;
					float[] x2pos= new float[lenl*2];
					float[] xpos = new float[lenl * 2];
					int[] xcount = new int[lenl];
					int j = 0;
					int k = 0;
					foreach (var lx in labelsx)
					{
						if (!lx.IsDescription)
						{
							float x = ((float)lx.UIPos + _widthY + _offsetX);
							x2pos[j] = x;
							xpos[j] = 0;
							x2pos[j+ 1] = x;
							xpos[j+ 1] = _heightGraph;
							xcount[k] = j;
							k++;
							j += 2;
						}
					}
					foreach (var ly in labelsy)
					{
						if (!ly.IsDescription)
						{
							float x = (_heightGraph - (float)ly.UIPos);
							x2pos[j] = _widthY;
							xpos[j] = x;
							x2pos[j + 1] = _widthY+ _widthGraph;
							xpos[j + 1] = x;
							xcount[k] = j;
							k++;
							j += 2;
						}
					}
					_scene.AddElement(gridlinestyle.Draworder, x2pos, xpos, gridlinestyle, null, xcount, true, 0.0);
				}
			}
			_xyGraph.Draw(_scene);
		}

		private void DrawSegments(IMark mark, Segments segments, SceneElementsCollection scene, int widthy, bool fillelev)
		{
			// Segments are flattened into one x and one y list, with a start and end index pair
			// for each segment. Segments of 3 and 2 points give the pairs {0,2,3,4}. A single
			// segment passes null instead of index pairs.
			int[] pathindecies = new int[segments.Count * 2];
			List<float> xl = new List<float>();
			List<float> yl = new List<float>();
			int drow = 2;
			int p = 0;
			int k = -1;
			foreach (var seg in segments)
			{
				// start
				pathindecies[++k] = p;
				for (int j = 0; j < seg.Count; j++)
				{
					// Here the coordinate's Longitude and Latitude hold diagram pixels, not
					// geographic values.
					xl.Add((float)seg[j].Coordinate.Longitude + widthy);
					yl.Add(_heightGraph - (float)seg[j].Coordinate.Latitude);
				}
				// end
				pathindecies[++k] = p + seg.Count - 1;
				p += seg.Count;
			}
			float [] x = xl.ToArray();
			float [] y = yl.ToArray();
			if (segments.Count == 1)
				pathindecies = null;
			// For elevation curves, the path is closed along the plot bottom from the last x back
			// to the first x, then up to the first point, which fills the area under the curve.
			if(fillelev && xl.Count>0)
			{
				var q=new List<float>(xl);
				var w = new List<float>(yl);
				q.Add(xl.Last());
				q.Add(xl.First());
				q.Add(xl.First());
				w.Add(_heightGraph);
				w.Add(_heightGraph);
				w.Add(yl.First());
				SingleStyle ss = new SingleStyle() { Color = HelperX.Rgb2Color(213, 234, 182), Flagstyle = 1, Draworder = 9 };
				scene.AddElement(drow, q.ToArray(), w.ToArray(), ss, null, null, true, 0.0);
			}
			// Outline goes at order 2, inner line at 3 and the name label at 4, so the label lies
			// on top.
			if (mark.RenderOuterColor())
			{
				var stoout = mark.ToOutlineLineStyle();
				scene.AddElement(drow, x, y, stoout, null, pathindecies, false, 0.0);
			}
			// The name label is drawn only while style flag 2 is not set.
			if (((IMarkStyle)mark).Flagstyle.IsFlagNotSet(2))
			{
				var stout = mark.ToLineLabelStyle();
				scene.AddElement(drow+2, x, y, stout, mark.Name, pathindecies, false, 0.0);
			}
			var stin = mark.ToInnerLineStyle();
			scene.AddElement(drow+1, x, y, stin, null, pathindecies, false, 0.0);
		}

		/// <summary>
		/// For a valid point, draws a vertical line at the zoomed, shifted UiX with the point's
		/// text at mid height, plus a horizontal line at UiY across the plot.
		/// </summary>
		void AddPointinfo(CurvePointInfo point, SingleStyle style, SingleStyle font)
		{
			if (point.Ok)
			{
				var x= new float[] { (float)point.UiX * _zoom, (float)point.UiX * _zoom };
				var y = new float[] { 0, _heightGraph };
				x.Offset(_offsetX + _widthY);
				int font2pos = (int) _heightGraph / 2;
				_scene.AddElement(style.Draworder, x, y, style, null, null, true,0);
				_scene.AddElement(font.Draworder, x[0], font2pos, font, point.ToString(), 0);
				var x2 = new float[] { _widthY, _widthGraph+ _widthY };
				var y2 = new float[] { _heightGraph- (float)point.UiY, _heightGraph-(float)point.UiY };
				_scene.AddElement(style.Draworder, x2, y2, style, null, null, true,0);
			}
		}

		void AddBackground()
		{
			// Left strip background as a closed rectangle, 0 to _widthY wide and as high as the
			// plot.
			var x = new float[] { 0,_widthY, _widthY, 0, 0 };
			var y = new float[] { 0, 0, _heightGraph, _heightGraph, 0 };
			_scene.AddElement(axisbackground.Draworder, x, y, axisbackground, null, null, true, 0);

			var x1 = new float[] { 0, _widthGraph + _widthY, _widthGraph + _widthY, 0, 0 };
			var y1 = new float[] { 0, 0, _heightX, _heightX, 0 };
			// The bottom strip spans the full width and is shifted down to start at the plot
			// bottom.
			y1.Offset(_heightGraph);
			_scene.AddElement(axisbackground.Draworder,x1, y1, axisbackground, null, null,true, 0);
		}

	}
}
