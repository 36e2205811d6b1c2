/*
 * A flat card: ColorActive background, corners rounded at radius 10 and no shadow.
 */
using SkiaSharp.Views.Forms;
using Xamarin.Forms;

namespace SyraVan
{
    /// <summary>
    /// The card around content.
    /// </summary>
    public class MyFrame : Frame
    {
        public MyFrame()
        {
            BackgroundColor = Variables.ColorActive.ToFormsColor();
            CornerRadius = 10;
            HasShadow = false;
        }
    }
}
