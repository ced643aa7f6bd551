// Stand-in for SkiaSharp.Extended.Svg's SKSvg: loads an SVG into an SKPicture through the served Svg.Skia.
using System.IO;

namespace SkiaSharp.Extended.Svg
{
	public class SKSvg
	{
		public SKPicture Picture { get; private set; }

		public SKSize CanvasSize { get; private set; }

		public SKPicture Load(Stream stream)
		{
			var svg = new global::Svg.Skia.SKSvg();
			Picture = svg.Load(stream);
			CanvasSize = Picture != null ? Picture.CullRect.Size : SKSize.Empty;
			return Picture;
		}
	}
}
