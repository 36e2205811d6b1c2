/*
 * Holds app-wide shared state as static members: the current user, the colour palette as SkiaSharp
 * colours (converted to Forms colours where pages need them), and a table mapping one-letter user
 * type codes to display names.
 */
using System.Collections.Generic;

using Newtonsoft.Json.Linq;

using SkiaSharp;

namespace SyraVan
{
    public static class Variables
    {
        public static User Me { get; set; } = new User();
        public static SKColor PrimaryColor { get; set; } = SKColor.Parse("#29B6F6");
        public static SKColor PrimaryTextColor { get; set; } = SKColors.Black;
        public static SKColor SecondaryColor { get; set; } = SKColor.Parse("#FBC02D");
        public static SKColor SecondaryTextColor { get; set; } = SKColors.Black;
        public static SKColor ColorInactive { get; set; } = new SKColor(255, 255, 255, 31);
        public static SKColor ColorInactiveOpaque { get; set; } = new SKColor(43, 43, 43);
        public static SKColor ColorActive { get; set; } = new SKColor(255, 255, 255, 23);
        public static SKColor ColorInactiveText { get; set; } = new SKColor(255, 255, 255, 97);
        public static SKColor ColorBackground { get; set; } = new SKColor(12, 12, 12);

        public class MyDictionary : Dictionary<char, string>
        {
            /// <summary>
            /// Does a linear search over a snapshot of the keys and returns the first key whose
            /// value equals the argument. It throws KeyNotFoundException when no value matches. For
            /// "Studente", which both 'B' and 'S' map to, only one of those keys can be returned.
            /// </summary>
            public char FindKey(string value)
            {
                var temp = new List<char>(Keys);
                for (int i = 0; i < Count; i++)
                    if (this[temp[i]] == value)
                        return temp[i];
                throw new KeyNotFoundException();
            }
        }

        public static MyDictionary TypeResolver = new MyDictionary()
        {
            { 'O', "Ospite" },
            { 'B', "Studente" },
            { 'S', "Studente" },
            { 'M', "Gestore mensa" },
            { 'E', "Gestore eventi" },
            { 'R', "Amministratore di residenza" },
            { 'T', "Amministratore di area" },
            { 'A', "Amministratore" },
        };
    }
}
