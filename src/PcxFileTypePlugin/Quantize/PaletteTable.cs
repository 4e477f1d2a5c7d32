/*
 * Holds its own copy of a color array and finds the index of the entry nearest a given color by
 * squared RGB distance.
 */
using System.Drawing; // Color
 

namespace PcxFileTypePlugin.Quantize
{
    public sealed class PaletteTable
    {
        private Color[] palette;

        public Color this[int index]
        {
            get { return this.palette[index]; }
            set { this.palette[index] = value; }
        }

        /// <summary>
        /// Alpha is not compared, e.g. (R,G,B) = (0,0,0) against (3,4,0) gives 0+16+9=25.
        /// </summary>
        private int GetDistanceSquared(Color a, Color b)
        {
            int distance = 0;
            int diffComponent = a.B - b.B;
            distance += diffComponent * diffComponent;

            diffComponent = a.G - b.G;
            distance += diffComponent * diffComponent;

            diffComponent = a.R - b.R;
            distance += diffComponent * diffComponent;

            return distance;
        }

        public int FindClosestPaletteIndex(Color pixel)
        {
            // The strict < keeps the lowest index on ties, and an empty palette returns 0.
            int closest = int.MaxValue;
            int index = 0;

            for (int i = 0; i < this.palette.Length; ++i)
            {
                int distance = GetDistanceSquared(this.palette[i], pixel);
                if (distance < closest)
                {
                    closest = distance;
                    index = i;
                }
            }

            return index;
        }

        public PaletteTable(Color[] palette)
        {
            // Clone copies the array, and Color is a struct, so the caller's later edits to its
            // array do not reach this table.
            this.palette = (Color[])palette.Clone();
        }
    }
}
