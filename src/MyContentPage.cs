using SkiaSharp.Views.Forms;
using Xamarin.Forms;

namespace SyraVan
{
    /// <summary>
    /// The page every screen derives from: the app's dark background.
    /// </summary>
    public class MyContentPage : ContentPage
    {
        public MyContentPage()
        {
            BackgroundColor = Variables.ColorBackground.ToFormsColor();
        }
    }
}
