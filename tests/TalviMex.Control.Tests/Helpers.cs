using System.Collections.Generic;
using System.IO;
using System.Linq;
using TalviMex.Manager;
using Bitmap = Android.Graphics.Bitmap;

// GlobalProfile.Plugins and the engine's function list are shared, and tests change them, so
// test classes run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace TalviMex.Control.Tests
{
    static class Helpers
    {
        // Postfix terms from tokens "text" (operand) or "text,args,kind" (kind: o operator, f function, b bracket).
        public static Term[] T(string postfix)
        {
            return postfix.Split(' ').Select(s =>
            {
                string[] p = s.Split(',');
                if (p.Length == 1)
                    return new Term(s, TermType.Operand, 0);
                TermType type = p[2] == "o" ? TermType.Operator : p[2] == "f" ? TermType.Function : TermType.Bracket;
                return new Term(p[0], type, int.Parse(p[1]));
            }).ToArray();
        }

        public static string Texts(IEnumerable<Term> terms) => string.Join(" ", terms.Select(t => t.Text));

        public static Worksheet NewSheet() => new Worksheet(new Android.Content.Context(), new SessionProfile());

        public static List<RegionBase> Walk(RegionsEnumerator e)
        {
            var list = new List<RegionBase>();
            while (e.MoveNext())
                list.Add(e.Current);
            return list;
        }

        // What the bitmap holds, read back through its PNG.
        public static System.Drawing.Bitmap Image(Bitmap bitmap)
        {
            var stream = new MemoryStream();
            bitmap.Compress(Bitmap.CompressFormat.Png, 100, stream);
            stream.Position = 0;
            return new System.Drawing.Bitmap(stream);
        }

        // The number of pixels that are not white.
        public static int Inked(Bitmap bitmap)
        {
            using (var image = Image(bitmap))
            {
                int count = 0;
                for (int x = 0; x < image.Width; x++)
                    for (int y = 0; y < image.Height; y++)
                        if (image.GetPixel(x, y).ToArgb() != System.Drawing.Color.White.ToArgb())
                            count++;
                return count;
            }
        }
    }
}
