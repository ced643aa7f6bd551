using System;
using System.Collections.Generic;

namespace LanraVia.Geo.RTree
{
    /// <summary>
    /// Keeps the screen boxes of labels and icons already placed in an R-tree and tells whether a
    /// new one would overlap them; a box that does not overlap is added.
    /// </summary>
    public class RTreeOverlap
    {
        public enum eCheckMode
        {
            /// <summary>Only the boxes must not overlap.</summary>
            Box,
            /// <summary>As Box, and boxes of the same key keep their centers apart by a constant
            /// (squared distance 2000 pixels², about 45 pixels).</summary>
            constanc2000,
        }

        private const int MaxEntries = 8;
        private const float SameKeyDistance2 = 2000;

        private class Entry
        {
            public float X1, Y1, X2, Y2;
            public string Key;
            public float CX, CY;
            public Node Child;
        }

        private class Node
        {
            public bool IsLeaf = true;
            public List<Entry> Entries = new List<Entry>();
        }

        private Node _root = new Node();

        /// <summary>
        /// Box of width x height centered at x/y.
        /// </summary>
        public bool IsOverlapping(float x, float y, float width, float height, string key, eCheckMode mode = eCheckMode.Box)
        {
            var box = new Entry { X1 = x - width / 2, Y1 = y - height / 2, X2 = x + width / 2, Y2 = y + height / 2, Key = key, CX = x, CY = y };

            if (Any(_root, box.X1, box.Y1, box.X2, box.Y2, null))
                return true;

            if (mode == eCheckMode.constanc2000 && !string.IsNullOrEmpty(key))
            {
                float r = (float)Math.Sqrt(SameKeyDistance2);
                if (Any(_root, x - r, y - r, x + r, y + r, e => e.Key == key && (e.CX - x) * (e.CX - x) + (e.CY - y) * (e.CY - y) < SameKeyDistance2))
                    return true;
            }

            Insert(box);
            return false;
        }

        private static bool Intersects(Entry e, float x1, float y1, float x2, float y2)
        {
            return e.X1 <= x2 && e.X2 >= x1 && e.Y1 <= y2 && e.Y2 >= y1;
        }

        private static bool Any(Node node, float x1, float y1, float x2, float y2, Func<Entry, bool> match)
        {
            foreach (var e in node.Entries)
            {
                if (!Intersects(e, x1, y1, x2, y2)) continue;
                if (node.IsLeaf ? (match == null || match(e)) : Any(e.Child, x1, y1, x2, y2, match))
                    return true;
            }
            return false;
        }

        private void Insert(Entry entry)
        {
            var split = Insert(_root, entry);
            if (split != null)
            {
                // the root was split: a new root above both halves
                var oldroot = _root;
                _root = new Node { IsLeaf = false };
                _root.Entries.Add(Cover(oldroot));
                _root.Entries.Add(Cover(split));
            }
        }

        /// <summary>
        /// Adds the entry below node; returns the new sibling when node had to be split.
        /// </summary>
        private static Node Insert(Node node, Entry entry)
        {
            if (node.IsLeaf)
            {
                node.Entries.Add(entry);
            }
            else
            {
                // the child whose box grows least
                Entry best = null;
                float bestgrowth = float.MaxValue;
                foreach (var e in node.Entries)
                {
                    float growth = Area(Math.Min(e.X1, entry.X1), Math.Min(e.Y1, entry.Y1), Math.Max(e.X2, entry.X2), Math.Max(e.Y2, entry.Y2)) - Area(e.X1, e.Y1, e.X2, e.Y2);
                    if (growth < bestgrowth)
                    {
                        bestgrowth = growth;
                        best = e;
                    }
                }
                var split = Insert(best.Child, entry);
                Recalc(best);
                if (split != null)
                    node.Entries.Add(Cover(split));
            }

            return node.Entries.Count > MaxEntries ? Split(node) : null;
        }

        /// <summary>
        /// Sorts the entries along the longer side and moves the upper half into a new node.
        /// </summary>
        private static Node Split(Node node)
        {
            var all = Cover(node);
            if (all.X2 - all.X1 >= all.Y2 - all.Y1)
                node.Entries.Sort((a, b) => (a.X1 + a.X2).CompareTo(b.X1 + b.X2));
            else
                node.Entries.Sort((a, b) => (a.Y1 + a.Y2).CompareTo(b.Y1 + b.Y2));

            int half = node.Entries.Count / 2;
            var sibling = new Node { IsLeaf = node.IsLeaf, Entries = node.Entries.GetRange(half, node.Entries.Count - half) };
            node.Entries.RemoveRange(half, node.Entries.Count - half);
            return sibling;
        }

        private static Entry Cover(Node node)
        {
            var e = new Entry { Child = node };
            Recalc(e);
            return e;
        }

        private static void Recalc(Entry e)
        {
            e.X1 = e.Y1 = float.MaxValue;
            e.X2 = e.Y2 = float.MinValue;
            foreach (var c in e.Child.Entries)
            {
                e.X1 = Math.Min(e.X1, c.X1);
                e.Y1 = Math.Min(e.Y1, c.Y1);
                e.X2 = Math.Max(e.X2, c.X2);
                e.Y2 = Math.Max(e.Y2, c.Y2);
            }
        }

        private static float Area(float x1, float y1, float x2, float y2) => (x2 - x1) * (y2 - y1);
    }
}
