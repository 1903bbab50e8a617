// Plain stand-in for the CAD host's .NET API (Teigha.DatabaseServices): multiline text.
// It is no copy of the host; see README.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Teigha.Geometry;

namespace Teigha.DatabaseServices
{
    [Serializable]
    public class MText : Entity
    {
        /// <summary>The text with its format codes.</summary>
        public string Contents { get; set; }

        /// <summary>
        /// The contents without format codes: "\P" gives a line break, "\~" a space, "\\", "\{" and
        /// "\}" the character itself; braces, the codes that end with ";" (\f, \F, \H, \C, \c, \T, \Q,
        /// \W, \A, \p) and the switches \L, \l, \O, \o, \K, \k are dropped; stacked text "\Sa^b;"
        /// gives "a/b".
        /// </summary>
        public string Text
        {
            get
            {
                string c = Contents ?? "";
                StringBuilder text = new StringBuilder();
                for (int i = 0; i < c.Length; i++)
                {
                    if (c[i] == '{' || c[i] == '}') continue;
                    if (c[i] != '\\' || i + 1 == c.Length) { text.Append(c[i]); continue; }
                    char code = c[++i];
                    int end = c.IndexOf(';', i) < 0 ? c.Length : c.IndexOf(';', i);
                    if (code == 'P') text.Append("\r\n");
                    else if (code == '~') text.Append(' ');
                    else if (code == 'S') { text.Append(c.Substring(i + 1, end - i - 1).Replace('^', '/').Replace('#', '/')); i = end; }
                    else if ("fFHCcTQWAp".IndexOf(code) >= 0) i = end;
                    else if ("LlOoKk".IndexOf(code) < 0) text.Append(code);
                }
                return text.ToString();
            }
        }

        public bool BackgroundFill { get; set; }

        /// <summary>The top left corner of the text.</summary>
        public Point3d Location { get; set; }
        public double TextHeight { get; set; } = 2.5;

        /// <summary>A box down from the location: one text height per line, as wide as the longest line.</summary>
        internal override IEnumerable<Point3d> ExtentPoints()
        {
            string[] lines = Text.Split(new[] { "\r\n" }, StringSplitOptions.None);
            yield return Location;
            yield return new Point3d(Location.X + TextHeight * lines.Max(l => l.Length), Location.Y - TextHeight * lines.Length, Location.Z);
        }

        public override void TransformBy(Matrix3d transform)
        {
            double angle, scale;
            RotationAndScale(transform, out angle, out scale);
            Location = Location.TransformBy(transform);
            TextHeight *= scale;
        }
    }
}
