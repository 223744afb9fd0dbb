/*
 * Holds the fixed set of colour themes for styling the windows; each colour is parsed from an HTML
 * hex string with ColorTranslator.FromHtml. Theme.All holds six themes, and a style number is used
 * as an index into it. Caption and CaptionText are derived by matching the theme's Name, so
 * renaming an entry in All changes those colours too.
 */
using System.Drawing;

namespace BeltaRel
{
    internal sealed class Theme
    {
        public readonly string Name;
        public readonly Color Accent, Background, Surface, Text, Border;
        /// <summary>
        /// The constructor is private, so the entries in All are the only themes.
        /// </summary>
        private Theme(string name, string accent, string background, string surface, string text, string border)
        {
            Name = name;
            Accent = ColorTranslator.FromHtml(accent);
            Background = ColorTranslator.FromHtml(background);
            Surface = ColorTranslator.FromHtml(surface);
            Text = ColorTranslator.FromHtml(text);
            Border = ColorTranslator.FromHtml(border);
        }
        /// <summary>
        /// Names without their own branch, such as "깔끔한", get a white caption.
        /// </summary>
        public Color Caption
        {
            get
            {
                if (Name == "블랙 심플") return ColorTranslator.FromHtml("#121214");
                if (Name == "테크") return ColorTranslator.FromHtml("#143D79");
                if (Name == "귀여운") return Accent;
                if (Name == "오피스") return ColorTranslator.FromHtml("#E5E7EB");
                if (Name == "베이직") return ColorTranslator.FromHtml("#F3EEDf");
                return Color.White;
            }
        }
        public Color CaptionText
        {
            // The three themes with dark or accent captions use white caption text; all others
            // reuse the theme's Text colour.
            get { return Name == "블랙 심플" || Name == "테크" || Name == "귀여운" ? Color.White : Text; }
        }
        /// <summary>
        /// Returning Name lets list controls display the theme directly.
        /// </summary>
        public override string ToString() { return Name; }
        public static readonly Theme[] All = new Theme[]
        {
            new Theme("오피스", "#66717F", "#F0F1F3", "#FFFFFF", "#303842", "#CDD5DF"),
            new Theme("귀여운", "#BF477D", "#FFF2F7", "#FFFBFD", "#66364D", "#EBC4D6"),
            new Theme("테크", "#164EA1", "#E8EFFA", "#F8FBFF", "#123365", "#BCCFE9"),
            new Theme("베이직", "#827454", "#FAF7EF", "#FFFFFF", "#494438", "#D7DADD"),
            new Theme("깔끔한", "#416BA4", "#FFFFFF", "#FFFFFF", "#273342", "#DDE1E6"),
            new Theme("블랙 심플", "#2463EB", "#F0F1F3", "#FFFFFF", "#232C3C", "#121214")
        };
    }
}
