/*
 * Holds the app's shared Xamarin.Forms styles as static fields, each a single Style instance
 * reused by every control it is applied to, plus HeaderBar, which builds a new grey section header
 * on each call. Button styles set background colours, and label styles set font size, weight,
 * colour and alignment. Colours use channel values from 0 to 1, and Color.Accent follows the
 * platform accent colour.
 */
using Xamarin.Forms;
using System;

namespace BraroTec
{
	public class Styles
	{
		/// <summary>
		/// Opaque light grey button background.
		/// </summary>
		public static Style QvmButtonMainPage = new Style(typeof(Button))
		{
			Setters = 
			{
				new Setter { Property = Button.BackgroundColorProperty, Value = Color.FromRgb(0.8, 0.8,0.8)}
			}
		};

		/// <summary>
		/// Used for the start page buttons: an alpha of 0.85 lets the background image behind the
		/// grid show through, and font size 20 overrides the platform default.
		/// </summary>
		public static Style QvmButtonMainPage2 = new Style(typeof(Button))
		{
			Setters = 
			{
				new Setter { Property = Button.BackgroundColorProperty, Value = Color.FromRgba(0.86, 0.8,0.8,0.85)},
				new Setter { Property = Button.FontSizeProperty, Value = 20 }
			}
		};

		/// <summary>
		/// A darker translucent grey with square corners, since a BorderRadius of 0 removes the
		/// rounding.
		/// </summary>
		public static Style QvmButtonMapPage = new Style(typeof(Button))
		{
			Setters = 
			{
				new Setter { Property = Button.BackgroundColorProperty, Value = Color.FromRgba(0.6, 0.6, 0.6, 0.7)},
				new Setter { Property = Button.BorderRadiusProperty , Value = 0 }
			}
		};

		/// <summary>
		/// Returns a new view on each call, so the same header can appear on many pages. The text
		/// must not be null, because ToUpper is called on it. The label's own TextColor and
		/// VerticalOptions are set locally, and local values take precedence over the Center option
		/// that QvmTextLabelStyle sets. The style field is read when the method runs, after all
		/// static fields are initialised, so its place below this method does not matter.
		/// </summary>
		public static ContentView HeaderBar(string text)
		{
			return new ContentView		
			{
				HeightRequest = 22,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Padding = 2,
				BackgroundColor = Color.FromRgb(0.9, 0.9, 0.9),
				Content = 
					new Label 
					{ 
						Text = text.ToUpper(),
						TextColor = Color.Black,
						Style = QvmTextLabelStyle,
						VerticalOptions = LayoutOptions.EndAndExpand
					}
			};
		}
		
		/// <summary>
		/// Base label style at size 14, vertically centred in its container.
		/// </summary>
		public static Style QvmTextLabelStyle = new Style(typeof(Label))
		{
			Setters = 
			{
				new Setter { Property = Label.FontSizeProperty, Value = 14 },
				new Setter { Property = View.VerticalOptionsProperty, Value = LayoutOptions.Center  }
			}
		};

		public static Style QvmTextLabelStyleAccent= new Style(typeof(Label))
		{
			Setters = 
			{
				new Setter { Property = Label.FontSizeProperty, Value = 14 },
				new Setter { Property = Label.TextColorProperty, Value = Color.Accent }
			}
		};

		public static Style QvmTextNormalStyle = new Style(typeof(Label))
		{
			Setters = 
			{
				new Setter { Property = Label.FontSizeProperty, Value = 16 }
			}
		};

		/// <summary>
		/// Black text whatever the theme, for labels on the light overlays of the map.
		/// </summary>
		public static Style QvmTextNormalStyleBlack = new Style(typeof(Label))
		{
			Setters = 
			{
				new Setter { Property = Label.FontSizeProperty, Value = 16 },
				new Setter { Property = Label.TextColorProperty, Value = Color.Black }
			}
		};

		public static Style QvmTextLabelStyleBold = new Style(typeof(Label))
		{
			Setters = 
			{
				new Setter { Property = Label.FontSizeProperty, Value = 14 },
				new Setter { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold },
				new Setter { Property = View.VerticalOptionsProperty, Value = LayoutOptions.Center  }
			}
		};

		public static Style QvmTextNormalStyleBold= new Style(typeof(Label))
		{
			Setters = 
			{
				new Setter { Property = Label.FontSizeProperty, Value = 16 },
				new Setter { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold }
			}
		};

		/// <summary>
		/// Bold, centred, maroon text for warnings.
		/// </summary>
		public static Style QvmTextWarningStyle= new Style(typeof(Label))
		{
			Setters = 
			{
				new Setter { Property = Label.FontSizeProperty, Value = 16 },
				new Setter { Property = Label.TextColorProperty, Value = Color.Maroon },
				new Setter { Property = Label.HorizontalTextAlignmentProperty, Value = TextAlignment.Center },
				new Setter { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold }
			}
		};

		public static Style QvmTextNormalStyleAccent = new Style(typeof(Label))
		{
			Setters = 
			{
				new Setter { Property = Label.FontSizeProperty, Value = 16 },
				new Setter { Property = Label.TextColorProperty, Value = Color.Accent}
			}
		};
			
		/// <summary>
		/// A fixed 30-unit height request, top-aligned and horizontally centred, for page titles.
		/// </summary>
		public static Style QvmTextTitleStyle= new Style(typeof(Label))
		{
			Setters = 
			{
				new Setter { Property = Label.FontSizeProperty, Value = 18 },
				new Setter { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold },
				new Setter { Property = VisualElement.HeightRequestProperty, Value = 30 },
				new Setter { Property = View.VerticalOptionsProperty, Value = LayoutOptions.Start },
				new Setter { Property = View.HorizontalOptionsProperty, Value = LayoutOptions.Center }
			}
		};	
			
		/// <summary>
		/// Size 19 sits between the normal 16 and the large 26.
		/// </summary>
		public static Style QvmTextMediumStyle= new Style(typeof(Label))
		{
			Setters = 
			{
				new Setter { Property = Label.FontSizeProperty, Value = 19 }
			}
		};	
			
		public static Style QvmTextMediumStyleBold= new Style(typeof(Label))
		{
			Setters = 
			{
				new Setter { Property = Label.FontSizeProperty, Value = 19 },
				new Setter { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold }
			}
		};	

		public static Style QvmTextLargeStyleBold= new Style(typeof(Label))
		{
			Setters = 
			{
				new Setter { Property = Label.FontSizeProperty, Value = 26 },
				new Setter { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold }
			}
		};	
	}
}
