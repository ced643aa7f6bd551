// Stand-in for Xamarin.Essentials' TextToSpeech and Share: there is no speaker and no share sheet here,
// so they print what they would say or share.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
	public static class TextToSpeech
	{
		public static Task SpeakAsync(string text, CancellationToken cancelToken = default)
		{
			Console.WriteLine("[speak] " + text);
			return Task.CompletedTask;
		}
	}

	public class ShareFile
	{
		public ShareFile(string fullPath)
		{
			FullPath = fullPath;
		}

		public string FullPath { get; }
	}

	public class ShareFileRequest
	{
		public string Title { get; set; }

		public ShareFile File { get; set; }
	}

	public static class Share
	{
		public static Task RequestAsync(ShareFileRequest request)
		{
			Console.WriteLine($"[share] {request.Title}: {request.File?.FullPath}");
			return Task.CompletedTask;
		}
	}
}
