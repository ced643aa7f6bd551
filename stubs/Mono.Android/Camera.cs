// Stands in for the phone's camera app: it takes the capture intent (MediaStore.ActionImageCapture) an activity
// starts for a result, and answers it when told a picture (the console's `photo FILE.png`): the picture is written
// to the intent's output file and the activity gets OnActivityResult(requestCode, Ok); no picture cancels it.
using System;
using System.IO;
using Android.App;
using Android.Content;

namespace Android.Provider
{
    public static class MediaStore
    {
        public const string ActionImageCapture = "android.media.action.IMAGE_CAPTURE";
        public const string ExtraOutput = "output";
    }

    public class CameraApp
    {
        public static CameraApp Device { get; } = new CameraApp();

        Activity _activity;
        Intent _intent;
        int _requestCode;

        /// <summary>Opens the camera for a capture intent; false for any other intent.</summary>
        internal bool Start(Activity activity, Intent intent, int requestCode)
        {
            if (intent.Action != MediaStore.ActionImageCapture)
                return false;
            _activity = activity;
            _intent = intent;
            _requestCode = requestCode;
            Console.WriteLine("[camera] open (photo FILE.png takes that picture, photo alone cancels)");
            return true;
        }

        /// <summary>Takes the picture in file (null or empty: cancels) and closes the camera.</summary>
        public void Answer(string file)
        {
            var activity = _activity ?? throw new InvalidOperationException("the camera is not open");
            bool taken = !string.IsNullOrEmpty(file);
            if (taken && !File.Exists(file))
                throw new ArgumentException("no file " + file);
            _activity = null;
            if (taken)
            {
                var output = Android.Net.Uri.Parse(_intent.GetStringExtra(MediaStore.ExtraOutput)).Path;
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(output));
                File.Copy(file, output, true);
            }
            activity.PerformActivityResult(_requestCode, taken ? Result.Ok : Result.Canceled, null);
        }
    }
}
