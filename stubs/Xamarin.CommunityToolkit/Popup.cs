// Stand-in for Xamarin.CommunityToolkit's Popup and ShowPopupAsync: the popup is shown as a modal page
// holding its content, and ShowPopupAsync returns what the popup is dismissed with.
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Xamarin.CommunityToolkit.UI.Views
{
	public class Popup
	{
		readonly TaskCompletionSource<object> _result = new TaskCompletionSource<object>();

		public View Content { get; set; }

		public Size Size { get; set; }

		/// <summary>Whether tapping outside closes the popup (with a null result).</summary>
		public bool IsLightDismissEnabled { get; set; } = true;

		public LayoutOptions HorizontalOptions { get; set; }

		public LayoutOptions VerticalOptions { get; set; }

		public Task<object> Result => _result.Task;

		public event EventHandler<object> Dismissed;

		public void Dismiss(object result)
		{
			if (_result.TrySetResult(result))
				Dismissed?.Invoke(this, result);
		}
	}
}

namespace Xamarin.CommunityToolkit.Extensions
{
	using Xamarin.CommunityToolkit.UI.Views;

	public static class NavigationExtensions
	{
		/// <summary>
		/// Pushes a modal page with the popup's content, waits until the popup is dismissed, pops the
		/// page and returns the result.
		/// </summary>
		public static async Task<object> ShowPopupAsync(this INavigation navigation, Popup popup)
		{
			var page = new PopupPage(popup)
			{
				Content = new ContentView
				{
					Content = popup.Content,
					WidthRequest = popup.Size.Width > 0 ? popup.Size.Width : -1,
					HeightRequest = popup.Size.Height > 0 ? popup.Size.Height : -1,
					HorizontalOptions = popup.HorizontalOptions,
					VerticalOptions = popup.VerticalOptions
				}
			};
			await navigation.PushModalAsync(page);
			var result = await popup.Result;
			if (navigation.ModalStack.Count > 0 && navigation.ModalStack[navigation.ModalStack.Count - 1] == page)
				await navigation.PopModalAsync();
			return result;
		}

		/// <summary>
		/// Back closes the popup with null when light dismiss is allowed; otherwise only the popup's
		/// own buttons close it.
		/// </summary>
		class PopupPage : ContentPage
		{
			readonly Popup _popup;

			public PopupPage(Popup popup)
			{
				_popup = popup;
			}

			protected override bool OnBackButtonPressed()
			{
				if (_popup.IsLightDismissEnabled)
					_popup.Dismiss(null);
				return true;
			}
		}
	}
}
