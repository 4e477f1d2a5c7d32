using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using PaintDotNet;

namespace PcxFileTypePlugin.Quantize
{
    /// <summary>
    /// Builds a palette from the picture's own colours with an octree: each level splits on one
    /// more bit of red, green and blue, and the tree is folded from the bottom up until it has no
    /// more leaves than the palette may hold.
    /// </summary>
    internal class OctreeQuantizer
        : Quantizer
    {
        private Octree _octree;
        private int _maxColors;

        /// <summary>
        /// Colours go to indices 0 to maxColors - 1; index maxColors is the clear entry that every
        /// pixel with alpha 0 gets.
        /// </summary>
        public OctreeQuantizer(int maxColors, int maxColorBits)
            : base(false)
        {
            _maxColors = maxColors;
            _octree = new Octree(maxColorBits);
        }

        protected override unsafe void InitialQuantizePixel(ColorBgra* pixel)
        {
            if ((*pixel).A != 0)
            {
                _octree.AddColor(*pixel);
            }
        }

        protected override unsafe byte QuantizePixel(ColorBgra* pixel)
        {
            if ((*pixel).A == 0)
            {
                return (byte)_maxColors;
            }

            return (byte)_octree.GetPaletteIndex(*pixel);
        }

        protected override ColorPalette GetPalette(ColorPalette original)
        {
            List<Color> colors = _octree.Palettize(_maxColors);

            for (int i = 0; i < original.Entries.Length; i++)
            {
                original.Entries[i] = i < colors.Count ? colors[i] : Color.FromArgb(0, 0, 0, 0);
            }

            return original;
        }

        private class Octree
        {
            private readonly int _maxColorBits;
            private readonly OctreeNode _root;
            // The nodes that have children, by level, so that the deepest can be folded first.
            private readonly List<OctreeNode>[] _reducible;
            private int _leafCount;

            public Octree(int maxColorBits)
            {
                _maxColorBits = maxColorBits;
                _reducible = new List<OctreeNode>[maxColorBits];
                for (int i = 0; i < maxColorBits; i++)
                {
                    _reducible[i] = new List<OctreeNode>();
                }
                _root = NewNode(0);
            }

            public void AddColor(ColorBgra color)
            {
                OctreeNode node = _root;
                for (int level = 0; !node.IsLeaf; level++)
                {
                    int index = ChildIndex(color, level);
                    if (node.Children[index] == null)
                    {
                        node.Children[index] = NewNode(level + 1);
                    }
                    node.PixelCount++;
                    node = node.Children[index];
                }

                node.PixelCount++;
                node.Red += color.R;
                node.Green += color.G;
                node.Blue += color.B;
            }

            public List<Color> Palettize(int maxColors)
            {
                for (int level = _maxColorBits - 1; level >= 0 && _leafCount > maxColors; level--)
                {
                    // Nodes of one level keep their counts while that level is folded, so the
                    // least used are folded first.
                    List<OctreeNode> nodes = _reducible[level];
                    nodes.Sort((a, b) => a.PixelCount.CompareTo(b.PixelCount));
                    for (int i = 0; i < nodes.Count && _leafCount > maxColors; i++)
                    {
                        Fold(nodes[i]);
                    }
                }

                List<Color> palette = new List<Color>();
                AssignIndices(_root, palette);
                return palette;
            }

            public int GetPaletteIndex(ColorBgra color)
            {
                OctreeNode node = _root;
                for (int level = 0; !node.IsLeaf; level++)
                {
                    node = node.Children[ChildIndex(color, level)];
                }
                return node.PaletteIndex;
            }

            private int ChildIndex(ColorBgra color, int level)
            {
                int shift = 7 - level;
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

            // Merges a node's children, all leaves by now, into the node itself.
            private void Fold(OctreeNode node)
            {
                foreach (OctreeNode child in node.Children)
                {
                    if (child != null)
                    {
                        node.Red += child.Red;
                        node.Green += child.Green;
                        node.Blue += child.Blue;
                        _leafCount--;
                    }
                }
                node.Children = null;
                node.IsLeaf = true;
                _leafCount++;
            }

            private static void AssignIndices(OctreeNode node, List<Color> palette)
            {
                if (node.IsLeaf)
                {
                    if (node.PixelCount > 0)
                    {
                        node.PaletteIndex = palette.Count;
                        palette.Add(Color.FromArgb(
                            (int)(node.Red / node.PixelCount),
                            (int)(node.Green / node.PixelCount),
                            (int)(node.Blue / node.PixelCount)));
                    }
                    return;
                }

                foreach (OctreeNode child in node.Children)
                {
                    if (child != null)
                    {
                        AssignIndices(child, palette);
                    }
                }
            }
        }

        private class OctreeNode
        {
            public bool IsLeaf;
            public int PixelCount;
            public long Red;
            public long Green;
            public long Blue;
            public OctreeNode[] Children;
            public int PaletteIndex;
        }
    }
}
