// Stands in for SkiaSharp.Views.Forms' touch events: one finger's action at a point of the canvas, in pixels.
using System;

namespace SkiaSharp.Views.Forms
{
	public enum SKTouchAction
	{
		Pressed,
		Moved,
		Released,
		Cancelled,
	}

	public class SKTouchEventArgs : EventArgs
	{
		public SKTouchEventArgs(long id, SKTouchAction type, SKPoint location)
		{
			Id = id;
			ActionType = type;
			Location = location;
		}

		public long Id { get; }

		public SKTouchAction ActionType { get; }

		public SKPoint Location { get; }

		/// <summary>
		/// Set by a handler that wants the following actions of this touch.
		/// </summary>
		public bool Handled { get; set; }
	}
}
