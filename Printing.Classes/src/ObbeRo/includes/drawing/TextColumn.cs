/*
 * Holds one column of text: its font, a framed flag and a right-alignment flag. The constructor
 * sets them all and nothing else can change them; both flags default to false.
 */
using System.Drawing;

namespace ObbeRo.includes.drawing
{
    internal class TextColumn
    {
        public Font Font { get; private set; }
        public string Text { get; private set; }

        public bool InFrame { get; private set; }
        public bool AlignRight { get; private set; }

        public TextColumn(Font font, string text, bool inFrame = false, bool alignRight = false)
        {
            Font = font;
            Text = text;
            InFrame = inFrame;
            AlignRight = alignRight;
        }
    }
}
