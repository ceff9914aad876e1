using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Blocker.Agent;

namespace Blocker.Tests;

/// <summary>The agent's picture rules (Pictures.Find and Pictures.Probe) on pages built in memory:
/// 24-bit BGR bits in a pinned buffer, as LockBits would give them.</summary>
public class AgentPicturesTests
{
    static readonly (byte R, byte G, byte B) Skin = (220, 170, 140), Sea = (40, 120, 200), White = (246, 246, 246);

    sealed class Page(int w, int h)
    {
        public readonly int W = w, H = h, Stride = (w * 3 + 3) & ~3;
        public readonly byte[] Bits = new byte[((w * 3 + 3) & ~3) * h];

        public void Fill(int x0, int y0, int w, int h, Func<int, int, (byte R, byte G, byte B)> colour)
        {
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    var (r, g, b) = colour(x, y);
                    int i = (y0 + y) * Stride + (x0 + x) * 3;
                    (Bits[i], Bits[i + 1], Bits[i + 2]) = (b, g, r);
                }
        }

        /// <summary>A photo-like picture: its base colour with a fixed texture, which depends on the
        /// point within the picture only.</summary>
        public Rectangle Photo(int x0, int y0, int w, int h, (byte R, byte G, byte B) c)
        {
            Fill(x0, y0, w, h, (x, y) =>
            {
                int n = (int)((uint)(x * 73856093 ^ y * 19349663) % 21) - 10;
                return ((byte)(c.R + n), (byte)(c.G + n), (byte)(c.B + n));
            });
            return new Rectangle(x0, y0, w, h);
        }

        public T Locked<T>(Func<BitmapData, T> use)
        {
            var pin = GCHandle.Alloc(Bits, GCHandleType.Pinned);
            try
            {
                return use(new BitmapData
                {
                    Width = W, Height = H, Stride = Stride,
                    PixelFormat = PixelFormat.Format24bppRgb, Scan0 = pin.AddrOfPinnedObject(),
                });
            }
            finally { pin.Free(); }
        }
    }

    static Page Blank()
    {
        var p = new Page(480, 360);
        p.Fill(0, 0, p.W, p.H, (_, _) => White);
        return p;
    }

    [Fact]
    public void Find_finds_a_picture_on_a_flat_page_and_not_the_page()
    {
        Assert.Empty(Blank().Locked(Pictures.Find));

        var page = Blank();
        var photo = page.Photo(100, 80, 120, 90, Sea);
        var found = Assert.Single(page.Locked(Pictures.Find));
        Assert.True(found.Contains(photo), $"{found} holds {photo}");
        // Only a small margin of the page comes along.
        Assert.True(found.Width <= photo.Width + 24 && found.Height <= photo.Height + 24, found.ToString());
    }

    [Fact]
    public void Probe_hashes_the_same_picture_the_same_wherever_it_stands()
    {
        var a = Blank();
        a.Photo(31, 47, 150, 110, Skin);
        var b = Blank();
        b.Photo(260, 200, 150, 110, Skin);
        var c = Blank();
        c.Photo(31, 47, 150, 110, Sea);

        long Hash(Page p) => p.Locked(d => Pictures.Probe(d, Assert.Single(Pictures.Find(d))).Hash);
        Assert.Equal(Hash(a), Hash(b));
        Assert.NotEqual(Hash(a), Hash(c));
        // Read at the picture's own rectangle too.
        Assert.Equal(a.Locked(d => Pictures.Probe(d, new Rectangle(31, 47, 150, 110)).Hash),
            b.Locked(d => Pictures.Probe(d, new Rectangle(260, 200, 150, 110)).Hash));
    }

    [Fact]
    public void Probe_is_ok_when_skin_reaches_SkinPercent()
    {
        var page = Blank();
        var skin = page.Photo(20, 20, 160, 120, Skin);
        var sea = page.Photo(240, 20, 160, 120, Sea);
        // Probe samples a 32 by 24 grid; 3 % of it is 23.04 samples. A sea picture with a skin strip
        // across its first sample row (32 samples) is worth judging...
        var some = page.Photo(20, 200, 160, 128, Sea);
        page.Fill(20, 200, 160, 4, (_, _) => Skin);
        // ... and one whose strip is half as wide (16 samples) is not.
        var little = page.Photo(240, 200, 160, 128, Sea);
        page.Fill(240, 200, 80, 4, (_, _) => Skin);

        page.Locked(d =>
        {
            Assert.True(Pictures.Probe(d, skin).Ok);
            Assert.False(Pictures.Probe(d, sea).Ok);
            Assert.True(Pictures.Probe(d, some).Ok);
            Assert.False(Pictures.Probe(d, little).Ok);
            return 0;
        });
    }
}
