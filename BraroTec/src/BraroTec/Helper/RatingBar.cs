/*
 * Three rating_ image checkboxes tagged 1 to 3 that together show a rating from 0 to 3; Rating
 * checks the first n boxes.
 */
using System;
using Xamarin.Forms;

namespace BraroTec.Helper
{
    public class RatingBar : StackLayout
    {
        ImageCheckbox chk1;
        ImageCheckbox chk2;
        ImageCheckbox chk3;
        int _rating = 0;

        public RatingBar()
        {
            Orientation = StackOrientation.Horizontal;
            Spacing = -15d;

            chk1 = new ImageCheckbox("rating_") { Tag = 1 };
            chk2 = new ImageCheckbox("rating_") { Tag = 2 };
            chk3 = new ImageCheckbox("rating_") { Tag = 3 };

            chk1.Clicked += chk_Clicked;
            chk2.Clicked += chk_Clicked;
            chk3.Clicked += chk_Clicked;

            Children.Add(chk1);
            Children.Add(chk2);
            Children.Add(chk3);
        }

        /// <summary>
        /// ImageCheckbox toggles Checked in its own Clicked handler, which was subscribed earlier,
        /// so Checked here is already the new state. It must hold a value, which the Rating setter
        /// provides. Example: at rating 3, tapping the third box unchecks it and sets Rating to 2;
        /// tapping a checked first box gives 0.
        /// </summary>
        void chk_Clicked(object sender, EventArgs e)
        {
            ImageCheckbox chk=sender as ImageCheckbox;
            if(chk.Checked.Value)
                Rating = chk.Tag;
            else
                Rating = chk.Tag-1;

        }

        public int Rating 
        {
            get
            {
                return _rating;
            }
            // There is no range check: 5 checks all three boxes, a negative value checks none, and
            // the value is stored as given.
            set
            {
                _rating = value;
                chk1.Checked = _rating >= 1;
                chk2.Checked = _rating >= 2;
                chk3.Checked = _rating >= 3;
            }
        }
    }
}
