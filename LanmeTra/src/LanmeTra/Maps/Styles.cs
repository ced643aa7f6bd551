/*
 * Computes map marker sizes from base pixel constants scaled by user settings and display density,
 * and builds waypoint symbol bitmaps from drawable resources. GetWpSymbol loads a symbol through
 * SymbolFromFile, can recolor its pixels, scales it into a square bitmap of the requested size and
 * caches the result under a key built from all its inputs. Repeated requests with the same inputs
 * return the same Bitmap instance.
 */
using Android.Graphics;


using BraroTec;


using System;
using System.Collections.Generic;
using System.Web;

using Xamarin.Essentials;
using Xamarin.Forms;

using SKPaint = SkiaSharp.SKPaint;

namespace LanmeTra.Maps {
    class Styles {

        const float SYMBOL_SIZE_PIXEL = 26;
        const float LINE_WIDTH_PIXEL = 4;
        const float FONT_SIZE_PIXEL = 16;

        /// <summary>
        /// A percent of 0 means 100; for example 50 percent with scale factor 1 and density 2 gives
        /// 26 * 50 / 100 * 1 * 2 = 26 pixels.
        /// </summary>
        public static float SymbolSize(int size_percent) {
            if (size_percent == 0) size_percent = 100;
            return SYMBOL_SIZE_PIXEL * size_percent / 100 * App.Settings.MarkScaleFactorF * App.HelperOS.DisplayDensity;
        }
        public static float LineWidth(int size_percent) {
            if (size_percent == 0) size_percent = 100;
            // Scaled by percent and the mark scale factor, but not multiplied by display density
            // as SymbolSize and FontSize are.
            return LINE_WIDTH_PIXEL * size_percent / 100 * App.Settings.MarkScaleFactorF;
        }

        public static float FontSize() {
            return FONT_SIZE_PIXEL * App.Settings.MarkScaleFactorF * App.HelperOS.DisplayDensity;
        }

        // ***************************************************************************************************

        static Dictionary<string, Android.Graphics.Bitmap> _imageCache = new Dictionary<string, Android.Graphics.Bitmap>();
        
        /// <summary>
        /// Resource names are lowercased, and a name with no drawable falls back to the g16a_square
        /// drawable.
        /// </summary>
        internal static Android.Graphics.Bitmap SymbolFromFile(string sym_name) {
            Android.Graphics.Bitmap bmp = null;
            bmp = HelperAndroid.BitmapFromDrawable(sym_name.ToLower());
            if (bmp == null) bmp = HelperAndroid.BitmapFromDrawable("g16a_square");// fallback
            return bmp;
        }

        public static Android.Graphics.Bitmap GetWpSymbol(string filename, float size, int color_fore = 0, int color_back = 0) {
            try {
                // The key is plain concatenation; for example "flag" at size 26 with both colors 0
                // gives "flag2600".
                string nameOf = filename + size.ToString() + color_fore.ToString() + color_back.ToString();
                if (_imageCache.ContainsKey(nameOf)) {
                    return _imageCache[nameOf];
                }
                Android.Graphics.Bitmap bmp0 = SymbolFromFile(filename);
                if (bmp0 == null) {
                    return null;
                }
                int left = 0;
                int bitmapHeight = (int)size;
                int bitmapWidth = (int)size;

                Android.Graphics.Bitmap bmp1;

                Android.Graphics.Paint paint1 = new Android.Graphics.Paint();

                Android.Graphics.Bitmap newBitmap;

                // With both colors 0 the source bitmap is used as is. Otherwise each pixel with
                // nonzero alpha is bitwise ORed with the foreground ARGB value. Each fully
                // transparent pixel gets the background color if that color has nonzero alpha, and
                // otherwise stays transparent in the new bitmap.
                if (color_fore == 0 && color_back == 0) bmp1 = bmp0;
                else {
                    paint1.Color = new Android.Graphics.Color(color_fore);

                    bmp1 = Android.Graphics.Bitmap.CreateBitmap(bmp0.Width, bmp0.Height, Android.Graphics.Bitmap.Config.Argb8888);

                    Android.Graphics.Color backcolor = new Android.Graphics.Color(color_back);
                    var withBackcolor = backcolor.A != 0;

                    for (int h = 0; h < bmp1.Height; h++) {
                        for (int w = 0; w < bmp1.Width; w++) {
                            int col = bmp0.GetPixel(w, h);
                            var actColor = new Android.Graphics.Color(col);
                            if (actColor.A != 0) bmp1.SetPixel(w, h, new Android.Graphics.Color(col | color_fore));
                            else if (withBackcolor) bmp1.SetPixel(w, h, backcolor);
                        }
                    }
                }

                newBitmap = Android.Graphics.Bitmap.CreateBitmap(bitmapWidth, bitmapHeight, Android.Graphics.Bitmap.Config.Argb8888);

                Android.Graphics.Canvas canvas = new Android.Graphics.Canvas(newBitmap);
                // Scales the whole source bitmap into the size by size square; left is 0, so there
                // is no horizontal offset.
                canvas.DrawBitmap(bmp1, new Android.Graphics.Rect(0, 0, bmp1.Width, bmp1.Height), new Android.Graphics.Rect(left, 0, (int)size + left, (int)size), paint1);
                try {
                    _imageCache.Add(nameOf, newBitmap);
                }
                catch (Exception) {
                    throw;
                }
                return newBitmap;
            }
            catch (Exception) {
            }
            // Any exception while loading, recoloring or drawing ends here and returns null, as
            // does a missing source bitmap.
            return null;
        }
    }
}
