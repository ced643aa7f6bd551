/*
 * Describes one search category by key, label and icon. The two parameterised constructors also
 * derive IsPlace, IsQVWP and IsSurface by comparing the key with PoiGroup names, while the
 * parameterless one, used with object initialisers, leaves all three false. Equality depends on
 * Key alone, and ToString shows the label, falling back to the key.
 */
using LanraVia.Qmv;

namespace LanraVia.Portal
{
    public class Category
    {
        public string Key { get; set; }
        public string Hint { get; set; }
        public string Label { get; set; }
        public string Icon { get; set; }
        public bool DefaultVsisible { get; set; } // do not check in online-list
        public Category() { }
        public Category(string key, string label, string icon, bool defaultsilible = false)
        {
            Key = key;
            Label = label;
            Icon = icon;
            DefaultVsisible = defaultsilible;
            // The flags are computed once here, so setting Key later does not update them.
            IsPlace = Key == PoiGroup.Places.ToString();
            IsQVWP = Key == PoiGroup.QVWP.ToString();
            IsSurface = Key == PoiGroup.Road_Surface.ToString();
        }
        public bool IsPlace { get; private set; }
        public bool IsQVWP { get; private set; }
        public bool IsSurface { get; private set; }
        public Category(PoiGroup poigroup, string icon, bool defaultsilible = false)
        {
            Key = poigroup.ToString();
            // The label is the localised text of the enum value, while Key keeps the raw enum
            // name.
            Label = Localization.LocalizedStrings.LocalizeEnum(poigroup);
            Icon = icon;
            DefaultVsisible = defaultsilible;
            IsPlace = Key == PoiGroup.Places.ToString();
            IsQVWP = Key == PoiGroup.QVWP.ToString();
            IsSurface = Key == PoiGroup.Road_Surface.ToString();
        }
        public override string ToString()
        {
            if (!string.IsNullOrEmpty(Label))
                return Label;
            else return Key;
        }
        /// <summary>
        /// Only Key is compared, so a Category whose Key is null is equal to null and to any object
        /// that is not a Category.
        /// </summary>
        public override bool Equals(object obj)
        {
            return this.Key == (obj as Category)?.Key;
        }
    }
}
