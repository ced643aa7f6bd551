/*
 * Lays out an icon button and an optional text label in one horizontal row, passing the button's
 * clicks and the enabled state through the row.
 */
using System;
using Xamarin.Forms;

namespace BraroTec.Helper {
  
  public class ImageTextButton : StackLayout {
    ImageButtonEx button;
    Label label1;
    public ImageTextButton(string text, string icon) : base() {
      Orientation = StackOrientation.Horizontal;
      HorizontalOptions = LayoutOptions.StartAndExpand;
      BackgroundColor = Color.Transparent;
      button = new ImageButtonEx(icon, null, 40, false) { VerticalOptions = LayoutOptions.Center };
      // Re-raises with this as sender, so subscribers see the row rather than the inner button.
      button.Clicked += (s, e) => Clicked?.Invoke(this, e);
      Children.Add(button);
      if (!string.IsNullOrEmpty(text)) {
        label1 = new Label { Text = text, Style = Styles.QvmTextLabelStyle, VerticalOptions = LayoutOptions.Center };
        // The expanding spacer pushes the label to the row's far end.
        Children.Add(new BoxView { HorizontalOptions = LayoutOptions.FillAndExpand });
        Children.Add(label1);
      }
    }
    public event EventHandler Clicked;
    /// <summary>
    /// Hides the base IsEnabled, so a StackLayout-typed reference bypasses this setter.
    /// </summary>
    public new bool IsEnabled {
      get {
        return button.IsEnabled;
      } set {
        button.IsEnabled = value;
        if (label1 != null)
          label1.IsEnabled = value;
      }
    }
  }
}
