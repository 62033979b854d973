/*
 * Holds a width and a height as integers. In this code they are set only through the constructor,
 * because the setters are private.
 */
using System.Diagnostics.CodeAnalysis;

namespace ObbeRo.includes.units
{
    internal struct PrintSize
    {   
        public int Width { get; private set; }
        public int Height { get; private set; }


        public PrintSize(int width, int height)
        {
            this.Width = width;
            this.Height = height;
        }
    }
}
