/*
 * Builds the palette in the two passes that Quantizer drives. The first pass drops each opaque
 * pixel down the tree, creating nodes as needed and counting pixels along the path. GetPalette
 * then folds leaves into their parents until few enough remain and numbers the survivors, and the
 * second pass walks each pixel down the same path to the leaf that now stands for it. Partly
 * transparent pixels count as opaque, and their alpha is ignored.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using PaintDotNet;

namespace PcxFileTypePlugin.Quantize
{
    // An octree of the opaque colours, each level splitting on one more bit of red, green and blue,
    // folded from the bottom up to at most maxColors leaves: their colours go to indices 0 to
    // maxColors - 1, and index maxColors is the clear entry that every pixel with alpha 0 gets.
    internal class OctreeQuantizer
        : Quantizer
    {
        private int _maxColors;
        private int _maxColorBits;
        private OctreeNode _root;
        // The nodes that have children, by level, so that the deepest can be folded first.
        private List<OctreeNode>[] _reducible;
        private int _leafCount;

        /// <summary>
        /// base(false) makes Quantizer run InitialQuantizePixel over the whole picture before
        /// GetPalette is called.
        /// </summary>
        public OctreeQuantizer(int maxColors, int maxColorBits)
            : base(false)
        {
            _maxColors = maxColors;
            _maxColorBits = maxColorBits;
            // There is one list per inner level, 0 to maxColorBits - 1, and NewNode adds each new
            // inner node to its level's list.
            _reducible = Enumerable.Range(0, maxColorBits).Select(i => new List<OctreeNode>()).ToArray();
            _root = NewNode(0);
        }

        protected override unsafe void InitialQuantizePixel(ColorBgra* pixel)
        {
            if ((*pixel).A == 0)
            {
                return;
            }

            OctreeNode node = _root;
            for (int level = 0; !node.IsLeaf; level++)
            {
                int index = ChildIndex(*pixel, level);
                node.Children[index] = node.Children[index] ?? NewNode(level + 1);
                // Inner nodes count every pixel that passes through them. After a Fold the node's
                // count therefore already equals its children's total, and AssignIndices can
                // divide the summed colours by it.
                node.PixelCount++;
                node = node.Children[index];
            }

            node.PixelCount++;
            node.Red += (*pixel).R;
            node.Green += (*pixel).G;
            node.Blue += (*pixel).B;
        }

        protected override unsafe byte QuantizePixel(ColorBgra* pixel)
        {
            if ((*pixel).A == 0)
            {
                return (byte)_maxColors;
            }

            OctreeNode node = _root;
            for (int level = 0; !node.IsLeaf; level++)
            {
                // Every node on this path exists because the same picture went through
                // InitialQuantizePixel, and a folded node is a leaf, so the walk stops there.
                node = node.Children[ChildIndex(*pixel, level)];
            }
            return (byte)node.PaletteIndex;
        }

        protected override ColorPalette GetPalette(ColorPalette original)
        {
            // Folding works one level at a time from the deepest, and a level is finished before
            // its parents are touched, which keeps Fold's children leaves. A fold over k children
            // removes k leaves and adds one, so a node with a single child lowers the count by
            // nothing.
            for (int level = _maxColorBits - 1; level >= 0 && _leafCount > _maxColors; level--)
            {
                // The least used nodes of a level are folded first.
                List<OctreeNode> nodes = _reducible[level];
                nodes.Sort((a, b) => a.PixelCount.CompareTo(b.PixelCount));
                for (int i = 0; i < nodes.Count && _leafCount > _maxColors; i++)
                {
                    Fold(nodes[i]);
                }
            }

            List<Color> colors = new List<Color>();
            AssignIndices(_root, colors);
            for (int i = 0; i < original.Entries.Length; i++)
            {
                original.Entries[i] = i < colors.Count ? colors[i] : Color.FromArgb(0, 0, 0, 0);
            }
            return original;
        }

        private static int ChildIndex(ColorBgra color, int level)
        {
            int shift = 7 - level;
            // Bit 7 - level of red, green and blue forms a 3-bit child number. For R 200, G 10, B
            // 30 at level 0, only red's top bit is set, which gives 4.
            return (((color.R >> shift) & 1) << 2) | (((color.G >> shift) & 1) << 1) | ((color.B >> shift) & 1);
        }

        private OctreeNode NewNode(int level)
        {
            OctreeNode node = new OctreeNode();
            if (level == _maxColorBits)
            {
                node.IsLeaf = true;
                _leafCount++;
            }
            else
            {
                node.Children = new OctreeNode[8];
                _reducible[level].Add(node);
            }
            return node;
        }

        // Merges a node's children, all leaves by now, into it.
        private void Fold(OctreeNode node)
        {
            foreach (OctreeNode child in node.Children.Where(c => c != null))
            {
                node.Red += child.Red;
                node.Green += child.Green;
                node.Blue += child.Blue;
                _leafCount--;
            }
            node.Children = null;
            node.IsLeaf = true;
            _leafCount++;
        }

        private static void AssignIndices(OctreeNode node, List<Color> palette)
        {
            if (node.IsLeaf && node.PixelCount > 0)
            {
                node.PaletteIndex = palette.Count;
                // Leaves are numbered depth first in child order. The colour is the truncated
                // average, so three pixels whose red sums to 601 give red 200.
                palette.Add(Color.FromArgb((int)(node.Red / node.PixelCount), (int)(node.Green / node.PixelCount), (int)(node.Blue / node.PixelCount)));
            }
            else if (!node.IsLeaf)
            {
                foreach (OctreeNode child in node.Children.Where(c => c != null))
                {
                    AssignIndices(child, palette);
                }
            }
        }

        private class OctreeNode
        {
            public bool IsLeaf;
            public int PixelCount, PaletteIndex;
            public long Red, Green, Blue;
            public OctreeNode[] Children;
        }
    }
}
