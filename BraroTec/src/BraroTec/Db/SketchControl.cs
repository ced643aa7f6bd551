/*
 * Provides the sketch tab for a waypoint or route waypoint, where the user draws freehand lines in
 * a framed image and can take a photo to use as the background. Show loads the mark's stored
 * sketch bytes into the renderer's background and tints the colour button. Save writes the
 * renderer's background back to the mark. Pan gestures reported by the renderer build line
 * elements point by point, using the colour in App.Settings.SketchColor and a width of 10. Photos
 * go through the platform object in Native, which is assigned after construction.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using LanraVia;
using LanraVia.Db;
using LanraVia.Sketch;
using LanraVia.Localization;
using BraroTec.Helper;
using Point = LanraVia.Sketch.Point;

namespace BraroTec.Db {
  /// <summary>
  /// We need two classes because of the camera where the native is set AFTER
  /// the constructor is called, but needs to be set in the constructor
  /// </summary>
  public class SketchControlCamera : ContentPage {
    /// <summary>
    /// Read at run time through dynamic, so the assigned object must offer a TakePhoto method that
    /// takes a name and a byte-array callback.
    /// </summary>
    public object Native { get; set; }
  }

  public class SketchControl : SketchControlCamera, ITabbedPageControl {
    private SketchImage _image;
    private Button btnColor1;
    private Sketch _sketch;
    private Point _p0;
    private SketchElement _sketchElement;
    public IMarkEx Markex { get; set; }
    private bool Dirty { get; set; }
    private float _width = 10f;

    public SketchControl() {
      Title = AppResources.SketchTitle;
      Icon = (FileImageSource)HelperXF.IconFileName("sketch");
    }

    public void InitView() {
      // Controls are built only on the first call, and Show runs just then; later calls leave the
      // existing view alone.
      if (Content == null) {
        Grid panel = new Grid();
        panel.Padding = 6;
        panel.RowSpacing = 15;
        panel.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
        panel.RowDefinitions.Add(new RowDefinition() { });
        panel.ColumnDefinitions.Add(new ColumnDefinition());
        btnColor1 = new Button { Text = "  " + AppResources.ParameterColor + "  " };
        btnColor1.HorizontalOptions = LayoutOptions.Start;
        btnColor1.Clicked += btnColor1_Clicked;
        Button btnClear = new Button {
          Text = "  " + AppResources.AppBarDeleteButtonText + "  ", HorizontalOptions = LayoutOptions.Start
        };
        btnClear.Clicked += btnClear_Clicked;
        Button btnPhoto = new Button {
          Text = " Photo",
          Image = (FileImageSource)HelperXF.IconFileName("photo"),
          WidthRequest = 150
        };
        btnPhoto.Clicked += btnPhoto_Clicked;
        _image = new SketchImage { NeedPan = true };
        Frame picframe = new Frame { OutlineColor = Color.Gray, Padding = 15, Content = _image };
        StackLayout stk = new StackLayout() { Orientation = StackOrientation.Vertical, Spacing = 15 };
        stk.Children.Add(btnColor1);
        stk.Children.Add(btnClear);
        stk.Children.Add(btnPhoto);
        panel.Children.Add(stk, 0, 0);
        panel.Children.Add(picframe, 0, 1);
        Content = panel;
        // Pan handling and the empty sketch are attached only when the image already has a
        // renderer.
        if (_image.Renderer != null) {
          _image.Renderer.OnPanned += Renderer_OnPanned;
          _image.Renderer.Sketch = new Sketch();
        }
        Show();
      }
    }

    private void Renderer_OnPanned(double x, double y, bool begin) {
      // A new line element starts at the first touch and is added to the sketch at once, so later
      // points extend it in place.
      if (begin) {
        _p0 = new Point(x, y);
        _sketchElement = new SketchElement() { Color = App.Settings.SketchColor, Size = _width, Type = eSketchType.Line };
        _sketchElement.Points.Add(new Point(x, y));
        _image.Renderer.Sketch.Add(_sketchElement);
      } else {
        // A point is kept only when its horizontal plus vertical distance from the last kept point
        // exceeds half the width; with width 10, moving from (0,0) to (3,1) gives 4 and is
        // skipped, while (4,2) gives 6 and becomes the new reference.
        if (Math.Abs(x - _p0.X) + Math.Abs(y - _p0.Y) > _width / 2) {
          _sketchElement.Points.Add(new Point(x, y));
          _image.Renderer.Refresh();
          _p0.X = x;
          _p0.Y = y;
        }
      }
    }

    protected override void OnSizeAllocated(double width, double height) {
      base.OnSizeAllocated(width, height);
      if (_image != null) {
        // Until the image has a height, it asks for a square as large as the page's longer side,
        // e.g. 700 by 700 for a 400 by 700 page.
        if (_image.Height == 0) {
          _image.HeightRequest = Math.Max(width, height);
          _image.WidthRequest = Math.Max(width, height);
        }
      }
    }

    /// <summary>
    /// The idea is that we take a photo of the nature point and put in the background
    /// </summary>
    void btnPhoto_Clicked(object sender, EventArgs e) {
      Action<byte[]> callback = image => {
        // The flag is set before the camera opens and cleared in the callback, including when no
        // image comes back.
        MarkInfoPage.AnotherPageIsOpen = false;
        if (image != null) {
          _image.Renderer.BackgroundImage = image;
          var data = _image.Renderer.BackgroundImage;
          _image.Renderer.BackgroundImage = data;
        }
        return;
      };
      MarkInfoPage.AnotherPageIsOpen = true;
      dynamic native = Native;
      // The mark's name is passed along with the callback, which puts the returned bytes into the
      // renderer's background.
      native.TakePhoto(this.Markex.Mark.Name, callback);
    }

    async void btnClear_Clicked(object sender, EventArgs e) {
      bool answer = await HelperXF.CurrentPage.DisplayAlert("", AppResources.SketchDelete, AppResources.DialogYes, AppResources.DialogCancel);
      if (answer) {
        // The drawing is cleared only after the user confirms.
        _image.Renderer.Clear();
      }
    }

    async void btnColor1_Clicked(object sender, EventArgs e) {
      var retcol = await ColorGridPicker.Pick("Select " + btnColor1.Text, App.Settings.SketchColor, 1);
      // Picking the current colour again changes neither the setting nor the button.
      if (retcol != App.Settings.SketchColor) {
        App.Settings.SketchColor = retcol;
        // Only the button color is refreshed; the current background stays as it is.
        btnColor1.BackgroundColor = Color.FromUint((uint)App.Settings.SketchColor);
      }
    }

    /// <summary>
    /// The Markex needs to have a decoded datatype, otherwise no point is returned
    /// usually this is not the case!
    /// </summary>
    byte[] SketchBytes {
      get {
        // Only waypoints and route waypoints carry a sketch; other datatypes read as null and
        // ignore writes.
        if (Markex.Datatype == EnumsConsts.eDatatypes.Waypoint) {
          return (Markex.Mark as Waypoint).Sketch;
        } else if (Markex.Datatype == EnumsConsts.eDatatypes.RouteWP) {
          return (Markex.Mark as RouteWaypoint).Sketch;
        }
        return null;
      }
      set {
        if (Markex.Datatype == EnumsConsts.eDatatypes.Waypoint) {
          (Markex.Mark as Waypoint).Sketch = value;
        } else if (Markex.Datatype == EnumsConsts.eDatatypes.RouteWP) {
          (Markex.Mark as RouteWaypoint).Sketch = value;
        }
      }
    }

    /// <summary>
    /// Refresh view, called if we switch over to this tab.
    /// </summary>
    public void Show() {
      // Without a renderer the stored bytes are not loaded, but the colour button is tinted either
      // way.
      if (_image.Renderer != null) {
        _image.Renderer.BackgroundImage = SketchBytes;
      }
      btnColor1.BackgroundColor = Color.FromUint((uint)App.Settings.SketchColor);
    }

    /// <summary>
    /// Called if we leave this tab
    /// </summary>
    public bool Save() {
      if (Content != null) {
        // Skipped if the tab was never built; otherwise the renderer's background bytes are
        // written to the mark through SketchBytes.
        SketchBytes = _image.Renderer.BackgroundImage;
      }
      return true;
    }

    public void Help() {
    }

    /// <summary>
    /// No tab commands are handled here, so this always reports false.
    /// </summary>
    public async Task<bool> DoCommand(eTabbedPageCommand cmd) {
      return false;
    }
  }
}
