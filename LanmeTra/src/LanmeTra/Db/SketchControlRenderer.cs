using System;
using System.IO;
using Android.App;
using Android.Content;
using BraroTec.Db;
using LanmeTra.Db;
using LanmeTra.Helper;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(SketchControlCamera), typeof(SketchControlRenderer))]

namespace LanmeTra.Db
{
    /// <summary>
    /// The Android renderer of the sketch tab: it sets itself as the page's Native, which takes the
    /// photos for the sketch's background.
    /// </summary>
    public class SketchControlRenderer : PageRenderer
    {
        public SketchControlRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Page> e)
        {
            base.OnElementChanged(e);
            if (e.NewElement is SketchControlCamera page)
                page.Native = this;
        }

        /// <summary>
        /// Takes a photo with the camera app into a file named after the mark and hands its bytes to
        /// callback; null when no photo was taken.
        /// </summary>
        public async void TakePhoto(string name, Action<byte[]> callback)
        {
            var file = Path.Combine(Context.GetExternalFilesDir("Pictures").AbsolutePath, "sketch_" + string.Concat(name.Split(Path.GetInvalidFileNameChars())) + ".jpg");
            File.Delete(file);
            bool taken = await CameraTakePic.TakePic((Activity)Context, file);
            callback(taken && File.Exists(file) ? File.ReadAllBytes(file) : null);
        }
    }
}
