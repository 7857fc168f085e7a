/*
 * Plain data holder for one line segment: its color, stroke width and the endpoints (x1, y1) and
 * (x2, y2), all set by the constructor.
 */
using System.Drawing;

namespace TalviMex.Control
{
    internal class CustomLine
    {
        public int stroke, x1, x2, y1, y2;
        public Color color;

        public CustomLine(Color color, int stroke, int x1, int y1, int x2, int y2)
        {
            this.color = color;
            this.stroke = stroke;
            this.x1 = x1;
            this.y1 = y1;
            this.x2 = x2;
            this.y2 = y2;
        }
    }
}
