using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Collections.Generic;

namespace Blocker.Agent
{
    /// Finds rectangular picture-like regions in a page: photos, icons, scheme panels.
    /// A cell counts as picture when its colour is not one of the page's common colours.
    internal static class Pictures
    {
        public const int Cell = 6;
        public const int MinSide = 72;
        public const int MaxPictures = 60;
        public const int SkinPercent = 3;

        /// d is locked 24-bit BGR.
        public static unsafe List<Rectangle> Find(BitmapData d)
        {
            int w = d.Width;
            int h = d.Height;
            int gw = w / Cell;
            int gh = h / Cell;
            var pictures = new List<Rectangle>();

            // When the grid is under 12 cells on either side, the whole image is returned as one
            // picture if both sides reach MinSide, and otherwise nothing is returned.
            if (gw < 12 || gh < 12)
            {
                if (w >= MinSide && h >= MinSide)
                {
                    pictures.Add(new Rectangle(0, 0, w, h));
                }
                return pictures;
            }

            byte* basePtr = (byte*)d.Scan0;
            int stride = d.Stride;

            // The key fits in a short. -1 marks a textured cell, and the later checks rely on
            // colour[i] >= 0 meaning the cell is flat.
            short[] colour = new short[gw * gh];
            var ranking = new int[4096];
            for (int gy = 0; gy < gh; gy++)
            {
                for (int gx = 0; gx < gw; gx++)
                {
                    // Each cell is sampled at pixel offsets 1, 3 and 5 on both axes, which is nine
                    // samples two pixels apart. Stepping by 2 keeps every sample inside the
                    // 6-pixel cell, and the +1 start keeps clear of the cell's first row and
                    // column.
                    byte* cell = basePtr + (long)(gy * Cell + 1) * stride + (gx * Cell + 1) * 3;
                    int b0 = *cell;
                    int g0 = cell[1];
                    int r0 = cell[2];

                    bool flat = true;
                    for (int dy = 0; dy < 3 && flat; dy++)
                    {
                        for (int dx = 0; dx < 3; dx++)
                        {
                            byte* p = cell + (long)dy * 2 * stride + dx * 6;
                            // A cell counts as flat only if all nine samples stay within 2 of the
                            // first sample on every channel.
                            if (Math.Abs(p[0] - b0) > 2 || Math.Abs(p[1] - g0) > 2 || Math.Abs(p[2] - r0) > 2)
                            {
                                flat = false;
                                break;
                            }
                        }
                    }
                    if (flat)
                    {
                        // Builds a 12-bit colour key from the top four bits of each channel, so it
                        // always falls in 0..4095 and indexes the 4096-entry tables. For example,
                        // R=200, G=100, B=50 gives 12<<8 | 6<<4 | 3 = 3171.
                        int c = (r0 >> 4) << 8 | (g0 >> 4) << 4 | (b0 >> 4);
                        colour[gy * gw + gx] = (short)c;
                        ranking[c]++;
                    }
                    else
                    {
                        colour[gy * gw + gx] = -1;
                    }
                }
            }

            var isPage = new bool[4096];
            // A colour counts as page colour when it covers at least 3% of the cells, and never
            // fewer than 8 cells. On a 100 by 50 grid that is 150 cells.
            int threshold = Math.Max((gw * gh * 3) / 100, 8);
            for (int c = 0; c < 4096; c++)
            {
                isPage[c] = ranking[c] >= threshold;
            }

            // Colours that occur ON the page frame are document background (gradients), never a picture.
            var isPageEdge = new bool[4096];
            var edge = new int[4096];
            int edgeTotal = 0;
            int dominant = 0;
            for (int gy = 0; gy < gh; gy++)
            {
                for (int gx = 0; gx < gw; gx++)
                {
                    // Only the frame two cells wide around the grid is counted here. Textured
                    // cells add to edgeTotal but not to any colour.
                    if (gx >= 2 && gy >= 2 && gx < gw - 2 && gy < gh - 2)
                    {
                        continue;
                    }
                    edgeTotal++;
                    if (colour[gy * gw + gx] >= 0)
                    {
                        edge[colour[gy * gw + gx]]++;
                    }
                }
            }
            for (int c = 0; c < 4096; c++)
            {
                // A colour is treated as page edge when it covers at least a quarter of the frame
                // cells.
                isPageEdge[c] = edge[c] * 4 >= edgeTotal;
                if (ranking[c] > ranking[dominant])
                {
                    dominant = c;
                }
            }
            // The most frequent flat colour is always treated as page edge, even when it is absent
            // from the frame.
            isPageEdge[dominant] = true;

            var candidate = new bool[gw * gh];
            for (int gy = 0; gy < gh; gy++)
            {
                for (int gx = 0; gx < gw; gx++)
                {
                    int i = gy * gw + gx;
                    if (colour[i] >= 0)
                    {
                        candidate[i] = !isPage[colour[i]];
                    }
                    else
                    {
                        // Textured cell: count it as picture unless most of its samples are page colours.
                        byte* cell = basePtr + (long)(gy * Cell + 1) * stride + (gx * Cell + 1) * 3;
                        int pageish = 0;
                        for (int dy = 0; dy < 3; dy++)
                        {
                            for (int dx = 0; dx < 3; dx++)
                            {
                                byte* p = cell + (long)dy * 2 * stride + dx * 6;
                                int c = (p[2] >> 4) << 8 | (p[1] >> 4) << 4 | (p[0] >> 4);
                                if (isPage[c])
                                {
                                    pageish++;
                                }
                            }
                        }
                        // A textured cell is a candidate when fewer than 5 of its 9 samples fall
                        // on page colours.
                        candidate[i] = pageish < 5;
                    }
                }
            }

            // Flood everything that is not page into groups: screenshots, icons, callouts.
            var stack = new Stack<int>();
            for (int start = 0; start < candidate.Length; start++)
            {
                if (!candidate[start])
                {
                    continue;
                }
                int minX = int.MaxValue;
                int minY = int.MaxValue;
                int maxX = -1;
                int maxY = -1;
                int count = 0;

                // Cells are cleared when pushed rather than when popped, so each cell is counted
                // once and enters one group only.
                candidate[start] = false;
                stack.Push(start);
                while (stack.Count > 0)
                {
                    int i = stack.Pop();
                    int x = i % gw;
                    int y = i / gw;
                    count++;
                    if (x < minX) minX = x;
                    if (x > maxX) maxX = x;
                    if (y < minY) minY = y;
                    if (y > maxY) maxY = y;

                    // Uses 8-connectivity, so cells that touch only diagonally still join one
                    // group.
                    for (int oy = -1; oy <= 1; oy++)
                    {
                        for (int ox = -1; ox <= 1; ox++)
                        {
                            int nx = x + ox;
                            int ny = y + oy;
                            if (nx < 0 || ny < 0 || nx >= gw || ny >= gh)
                            {
                                continue;
                            }
                            int ni = ny * gw + nx;
                            if (candidate[ni])
                            {
                                candidate[ni] = false;
                                stack.Push(ni);
                            }
                        }
                    }
                }

                int groupWidth = (maxX - minX + 1) * Cell;
                int groupHeight = (maxY - minY + 1) * Cell;
                // Drops groups under MinSide pixels on either side, and sparse groups that fill
                // less than a quarter of their cell bounding box.
                if (groupWidth < MinSide || groupHeight < MinSide || count * 4 < (maxX - minX + 1) * (maxY - minY + 1))
                {
                    continue;
                }
                // Adds a one-cell margin on every side, clipped to the image, before the group is
                // split along its empty lines.
                var r = Rectangle.Intersect(new Rectangle(minX * Cell - Cell, minY * Cell - Cell, groupWidth + 2 * Cell, groupHeight + 2 * Cell), new Rectangle(0, 0, w, h));
                Cut(d, r, 0, pictures);
            }

            // When two candidates cover most of one of them it is one object seen twice (for example the pane a
            // desktop app renders into and the window/toolbar chrome around it). Joining lets Grow take a margin off
            // the shared edge once instead of exporting the overlap twice.
            bool joined = true;
            while (joined)
            {
                joined = false;
                for (int i = 0; i < pictures.Count && !joined; i++)
                {
                    for (int j = i + 1; j < pictures.Count; j++)
                    {
                        var ix = Rectangle.Intersect(pictures[i], pictures[j]);
                        if (ix.Width <= 0 || ix.Height <= 0)
                        {
                            continue;
                        }
                        long small = Math.Min((long)pictures[i].Width * pictures[i].Height, (long)pictures[j].Width * pictures[j].Height);
                        // Joins two rectangles when their overlap is at least 30% of the smaller
                        // one's area.
                        if ((long)ix.Width * ix.Height * 10 < small * 3)
                        {
                            continue;
                        }
                        pictures[i] = Rectangle.Union(pictures[i], pictures[j]);
                        pictures.RemoveAt(j);
                        joined = true;
                        // Restarts the scan after every join, because RemoveAt shifts the indices
                        // and the union may now overlap rectangles that were checked earlier. The
                        // loop ends once a full pass joins nothing.
                        break;
                    }
                }
            }

            // Extend each rectangle to everything of it the group missed: soft shadows, pale flat panels on
            // page-coloured grounds. Growing is stopped by the page's own colours and by other pictures, so
            // a screenshot never swallows the text near it.
            for (int i = 0; i < pictures.Count; i++)
            {
                // The isPageEdge table is passed here, not isPage, so growth stops at frame
                // colours and at the dominant colour only. Rectangles grown earlier are already
                // enlarged when later ones check for collisions.
                pictures[i] = Grow(d, pictures[i], isPageEdge, pictures, i);
            }

            // Sorts largest area first, so the MaxPictures cap keeps the biggest regions.
            pictures.Sort((a, b) => ((long)b.Width * b.Height).CompareTo((long)a.Width * a.Height));
            if (pictures.Count > MaxPictures)
            {
                pictures.RemoveRange(MaxPictures, pictures.Count - MaxPictures);
            }
            return pictures;
        }

        /// <summary>Pushes each edge of <paramref name="r"/> outward, up to a third of its length, for as long as the
        /// line it reaches into is nearly one colour for its whole length, provided that colour is not the page's.
        /// That is what a frame, hairline or drop shadow looks like, and what an image edge does not.</summary>
        private static Rectangle Grow(BitmapData d, Rectangle r, bool[] isPage, List<Rectangle> all, int self)
        {
            int W = d.Width;
            int H = d.Height;
            // Sides 0 and 1 are left and right and use vertical strips. Sides 2 and 3 are top and
            // bottom. Each side grows from the rectangle as the earlier sides left it.
            for (int side = 0; side < 4; side++)
            {
                bool vertical = side < 2;
                // Growth over flat lines is capped at a third of the strip's length, and never
                // less than Cell. A 90-pixel-tall rectangle can gain 30 columns on each side.
                int limit = Math.Max(Cell, (vertical ? r.Height : r.Width) / 3);
                for (int i = 0; i < limit; i++)
                {
                    var strip = Strip(r, side);
                    if (!Free(strip, W, H, self, all) || !FlatStrip(d, strip, vertical, isPage))
                    {
                        break;
                    }
                    r = Rectangle.Union(r, strip);
                }
                // Then add up to six more lines as a margin, whatever their colour.
                for (int i = 0; i < 6; i++)
                {
                    var strip = Strip(r, side);
                    if (!Free(strip, W, H, self, all))
                    {
                        break;
                    }
                    r = Rectangle.Union(r, strip);
                }
            }
            return r;
        }

        private static Rectangle Strip(Rectangle r, int side)
        {
            switch (side)
            {
                case 0: return new Rectangle(r.X - 1, r.Y, 1, r.Height);
                case 1: return new Rectangle(r.Right, r.Y, 1, r.Height);
                case 2: return new Rectangle(r.X, r.Y - 1, r.Width, 1);
                default: return new Rectangle(r.X, r.Bottom, r.Width, 1);
            }
        }

        /// <summary>A strip may not leave the image and may not reach into another picture.</summary>
        private static bool Free(Rectangle st, int W, int H, int self, List<Rectangle> all)
        {
            // Strips that touch the image edge are refused here, so the pointer arithmetic in
            // FlatStrip stays inside the bitmap.
            if (st.X < 0 || st.Y < 0 || st.Right > W || st.Bottom > H)
            {
                return false;
            }
            for (int i = 0; i < all.Count; i++)
            {
                if (i == self)
                {
                    continue;
                }
                if (all[i].IntersectsWith(st))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>True when <paramref name="s"/> keeps the colour of its middle pixel across nearly its whole
        /// length and that colour is not one of the page's.</summary>
        private static unsafe bool FlatStrip(BitmapData d, Rectangle s, bool vertical, bool[] isPage)
        {
            byte* basePtr = (byte*)d.Scan0;
            int stride = d.Stride;
            int length = vertical ? s.Height : s.Width;
            byte* start = basePtr + (long)s.Y * stride + s.X * 3;
            // The reference colour is the strip's middle pixel, not its first one.
            byte* refPtr = vertical ? start + (long)(length / 2) * stride : start + (length / 2) * 3;
            int b0 = refPtr[0];
            int g0 = refPtr[1];
            int r0 = refPtr[2];
            int c = (r0 >> 4) << 8 | (g0 >> 4) << 4 | (b0 >> 4);
            if (isPage[c])
            {
                // A page colour is the page itself, not a margin of the picture.
                return false;
            }
            int bad = 0;
            // Up to 8% of the pixels may differ by more than 24 on a channel, and never fewer than
            // 1. A 200-pixel strip tolerates 16 such pixels.
            int limit = Math.Max(1, (length * 8) / 100);
            for (int i = 0; i < length; i++)
            {
                byte* p = vertical ? start + (long)i * stride : start + i * 3;
                if (Math.Abs(p[0] - b0) > 24 || Math.Abs(p[1] - g0) > 24 || Math.Abs(p[2] - r0) > 24)
                {
                    bad++;
                    if (bad > limit)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>Splits the rectangle at its empty rows, each band at its empty columns, and recurses on the parts.
        /// The recursion is what lets ONE blob that contains several independent tiles (an icon strip whose tiles
        /// are joined by the window chrome) come apart into its parts.</summary>
        private static void Cut(BitmapData d, Rectangle r, int depth, List<Rectangle> found)
        {
            foreach (var row in Runs(d, r, true))
            {
                var band = new Rectangle(r.X, row.From, r.Width, row.To - row.From);
                foreach (var col in Runs(d, band, false))
                {
                    var cell = new Rectangle(col.From, band.Y, col.To - col.From, band.Height);
                    // Recursion stops when a cut returns the same rectangle it was given, or at
                    // depth 4. Either way the part is recorded as found.
                    if (cell == r || depth >= 4)
                    {
                        found.Add(cell);
                    }
                    else
                    {
                        Cut(d, cell, depth + 1, found);
                    }
                }
            }
        }

        private static unsafe List<(int From, int To)> Runs(BitmapData d, Rectangle r, bool rowsNotColumns)
        {
            var runs = new List<(int From, int To)>();
            int outer = rowsNotColumns ? r.Height : r.Width;
            int start = rowsNotColumns ? r.Y : r.X;
            byte* basePtr = (byte*)d.Scan0;
            int stride = d.Stride;

            int runFrom = -1;
            int runTo = -1;
            int gap = 0;
            for (int i = 0; i < outer; i++)
            {
                bool empty = true;
                if (rowsNotColumns)
                {
                    byte* row = basePtr + (long)(r.Y + i) * stride + r.X * 3;
                    int rb = row[0];
                    int rg = row[1];
                    int rr = row[2];
                    // A line is empty when every second pixel stays within 5 of its first pixel on
                    // every channel.
                    for (int px = 2; px < r.Width; px += 2)
                    {
                        byte* p = row + px * 3;
                        if (Math.Abs(p[0] - rb) > 5 || Math.Abs(p[1] - rg) > 5 || Math.Abs(p[2] - rr) > 5)
                        {
                            empty = false;
                            break;
                        }
                    }
                }
                else
                {
                    byte* top = basePtr + (long)r.Y * stride + (r.X + i) * 3;
                    int cb = top[0];
                    int cg = top[1];
                    int cr = top[2];
                    for (int py = 2; py < r.Height; py += 2)
                    {
                        byte* p = basePtr + (long)(r.Y + py) * stride + (r.X + i) * 3;
                        if (Math.Abs(p[0] - cb) > 5 || Math.Abs(p[1] - cg) > 5 || Math.Abs(p[2] - cr) > 5)
                        {
                            empty = false;
                            break;
                        }
                    }
                }

                if (!empty)
                {
                    if (runFrom < 0)
                    {
                        runFrom = i;
                    }
                    runTo = i;
                    gap = 0;
                    continue;
                }

                if (runFrom < 0)
                {
                    continue;
                }
                gap++;
                // A single empty line does not end a run. Two empty lines in a row do, so hairline
                // gaps do not split a picture.
                if (gap < 2)
                {
                    continue;
                }
                // Runs shorter than MinSide are dropped, so a rectangle can yield no parts at all.
                if (runTo - runFrom + 1 >= MinSide)
                {
                    runs.Add((start + runFrom, start + runTo + 1));
                }
                // Resetting runFrom without gap means the next run starts counting fresh.
                runFrom = -1;
            }
            // Closes a run that reaches the far edge of the rectangle.
            if (runFrom >= 0 && runTo - runFrom + 1 >= MinSide)
            {
                runs.Add((start + runFrom, start + runTo + 1));
            }
            return runs;
        }

        /// <summary>A hash of the picture's content, the same wherever the picture stands, and Ok when
        /// at least SkinPercent percent of it looks like skin, so it is worth judging.</summary>
        public static unsafe (long Hash, bool Ok) Probe(BitmapData d, Rectangle r)
        {
            // FNV-1a over the size and a 64 by 48 grid of samples placed relative to r, so only the
            // content counts, not its place. The low two bits of each channel are left out, so faint
            // noise does not make the same picture new.
            const ulong Prime = 1099511628211UL;
            ulong h = 14695981039346656037UL;
            h = (h ^ (ulong)r.Width) * Prime;
            h = (h ^ (ulong)r.Height) * Prime;
            byte* basePtr = (byte*)d.Scan0;
            for (int gy = 0; gy < 48; gy++)
            {
                byte* row = basePtr + (long)(r.Top + (int)(((gy + 0.5) * r.Height) / 48.0)) * d.Stride;
                for (int gx = 0; gx < 64; gx++)
                {
                    byte* p = row + (r.Left + (int)(((gx + 0.5) * r.Width) / 64.0)) * 3;
                    for (int c = 0; c < 3; c++)
                    {
                        h = (h ^ (ulong)(p[c] >> 2)) * Prime;
                    }
                }
            }
            return ((long)h, SkinShare(d, r) * 100 >= SkinPercent);
        }

        /// <summary>Share of pixels, sampled on a 32 by 24 grid, that look like skin.</summary>
        public static unsafe float SkinShare(BitmapData d, Rectangle r)
        {
            int skin = 0;
            byte* basePtr = (byte*)d.Scan0;
            for (int gy = 0; gy < 24; gy++)
            {
                // Samples at cell centres ((g + 0.5) / 24 of the height), so the indices stay
                // inside r. The share is taken over 768 samples.
                byte* row = basePtr + (long)(r.Top + (int)(((gy + 0.5) * r.Height) / 24.0)) * d.Stride;
                for (int gx = 0; gx < 32; gx++)
                {
                    byte* p = row + (r.Left + (int)(((gx + 0.5) * r.Width) / 32.0)) * 3;
                    if (IsSkin(p[2], p[1], p[0]))
                    {
                        skin++;
                    }
                }
            }
            return (float)skin / (24 * 32);
        }

        public static bool IsSkin(int R, int G, int B)
        {
            // BT.601 luma in integer arithmetic. Pixels darker than 28 are never skin, which keeps
            // near-black areas out.
            int y = (299 * R + 587 * G + 114 * B) / 1000;
            if (y < 28)
            {
                return false;
            }
            // These are integer BT.601 chroma values offset by 128. Skin is accepted when Cb is
            // 76..130 and Cr is 132..180.
            int cb = 128 + (-169 * R - 331 * G + 500 * B) / 1000;
            int cr = 128 + (500 * R - 419 * G - 81 * B) / 1000;
            return cb >= 76 && cb <= 130 && cr >= 132 && cr <= 180;
        }
    }
}
