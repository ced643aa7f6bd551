using System.Threading.Tasks;
using Android.App;
using Android.Content;

namespace LanmeTra.Helper
{
    /// <summary>
    /// A photo from the camera app: the capture intent goes out with request code 1234, and the
    /// activity hands the answer back to ProcessActivityResult.
    /// </summary>
    public static class CameraTakePic
    {
        public const int RequestCode = 1234;
        const string ActionImageCapture = "android.media.action.IMAGE_CAPTURE";
        const string ExtraOutput = "output";

        static TaskCompletionSource<bool> _pending;

        /// <summary>Asks the camera app for a photo into file; true when it took one.</summary>
        public static Task<bool> TakePic(Activity activity, string file)
        {
            _pending?.TrySetResult(false);
            _pending = new TaskCompletionSource<bool>();
            var intent = new Intent(ActionImageCapture);
            intent.PutExtra(ExtraOutput, Android.Net.Uri.FromFile(new Java.IO.File(file)));
            activity.StartActivityForResult(intent, RequestCode);
            return _pending.Task;
        }

        /// <summary>Ends the waiting request: Ok means the photo was taken.</summary>
        public static void ProcessActivityResult(Result resultCode)
        {
            var pending = _pending;
            _pending = null;
            pending?.TrySetResult(resultCode == Result.Ok);
        }
    }
}
