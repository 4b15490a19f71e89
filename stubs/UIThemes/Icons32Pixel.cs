// Stand-in for the maker's icon library (UIThemes): the device icons are missing art, so each is a blank 32x32 placeholder.
using System.Drawing;

namespace UIThemes
{
    public static class Icons32Pixel
    {
        public static Bitmap DeviceMX110 => new Bitmap(32, 32);
        public static Bitmap DeviceMX110Gray => new Bitmap(32, 32);
        public static Bitmap SensorOn => new Bitmap(32, 32);
        public static Bitmap SensorOff => new Bitmap(32, 32);
        public static Bitmap ScreenOn => new Bitmap(32, 32);
        public static Bitmap ScreenOff => new Bitmap(32, 32);
    }
}
