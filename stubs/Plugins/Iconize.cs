// Stand-in for Xam.Plugin.Iconize (not served by the registry): modules are registered and
// IconButton is a plain Button whose text is the icon key; drawing the glyphs is the renderer's
// work and is not rebuilt.
using System.Collections.Generic;
using Xamarin.Forms;

namespace Plugin.Iconize
{
    public static class Iconize
    {
        public static List<object> Modules { get; } = new List<object>();

        public static void With(object module) => Modules.Add(module);
    }

    public class IconButton : Button
    {
    }
}

namespace Plugin.Iconize.Fonts
{
    public class FontAwesomeSolidModule
    {
    }
}
