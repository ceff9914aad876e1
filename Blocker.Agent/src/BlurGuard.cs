using System.Diagnostics;
using System.Drawing.Imaging;
using Blocker.Core;

namespace Blocker.Agent;

/// <summary>
/// Picture protection. It looks at the window the person is in. If that window
/// holds a picture the model judges as unsuitable, it covers that picture with
/// a panel so it cannot be seen. It never looks at the desktop, the taskbar,
/// small windows or its own windows.
/// </summary>
internal sealed class BlurGuard
{
    /// <summary>
    /// Found covers beyond this are cut to the largest ones by area, and at most two more overlays
    /// than this are ever made, so a page full of pictures cannot spawn windows without end.
    /// </summary>
    const int MaxCovers = 40;
    /// How much new picture work one look does. The rest of a busy page is
    /// checked over the next few looks.
    internal const int MaxNewPerLook = 6;

    private readonly AgentState _state;
    private readonly Control _ui;

    /// <summary>The overlays the protection draws with. A read-only view of the
    /// live list.</summary>
    internal IReadOnlyList<Overlay> Overlays => _overlays;
    private NsfwModel? _model;
    private volatile bool _stop;
    private nint _lastWindow;
    /// <summary>True while something is covered, so a match is reported once
    /// when covering starts.</summary>
    private bool _covering;
    /// <summary>Whether covers may be on the screen right now, so a tick that
    /// finds nothing has nothing to take away.</summary>
    private bool _shown;
    /// <summary>True when the last look had more pictures to check than it did,
    /// so the next one comes sooner.</summary>
    private bool _more;
    // How long one look took, so the next look waits about as long as the last
    // one, and when the current one started, so a hung one is noticed by the
    // watchdog.
    private long _lastCycleMs;
    private long _cycleStart;
    private volatile bool _inCycle;
    private readonly List<Overlay> _overlays = new();
    private readonly ScoreMemory _memory = new();
    /// <summary>Where the last look put a cover, in the coordinates of the
    /// window's visible part. A picture found again at such a spot is judged
    /// with a slightly lower threshold. A new window starts it over.</summary>
    private List<Rectangle> _covered = new();
    /// <summary>Set by the safety test: the loop takes this window in place of
    /// the window the person is in.</summary>
    internal static nint TestTarget;
    public bool ModelLoaded => _model is not null;

    public BlurGuard(AgentState state, Control ui)
    {
        _state = state;
        _ui = ui;
        string dir = Path.Combine(AppContext.BaseDirectory, "models");
        try
        {
            if (NsfwModel.Exists(dir)) _model = new NsfwModel(dir);
            else AgentLog.Write("blur: the AI model file is missing");
        }
        catch (Exception e)
        {
            AgentLog.Write("blur: the AI model could not be started: " + e.GetType().Name + ": " + e.Message);
        }
        new Thread(Loop) { IsBackground = true, Name = "BlurGuard", Priority = ThreadPriority.BelowNormal }.Start();
        new Thread(Watchdog) { IsBackground = true, Name = "BlurWatchdog" }.Start();
    }

    /// <summary>
    /// One look taking this long means the AI engine is stuck. The agent then
    /// stops on its own and is started again.
    /// </summary>
    private void Watchdog()
    {
        while (!_stop)
        {
            Thread.Sleep(5000);
            // Both fields are written by the loop thread without a lock; _inCycle is volatile, so
            // a stale start time can only make the check late, never early.
            if (_inCycle && Environment.TickCount64 - _cycleStart > 45000)
            {
                AgentLog.Write("blur: one look took more than 45 seconds (the AI engine is stuck); the agent restarts");
                // Exit code 3 ends the whole process, since a stuck model call cannot be cancelled
                // from here.
                Environment.Exit(3);
            }
        }
    }

    public void Stop()
    {
        _stop = true;
        ForceBlur.Signal.Set();
    }

    private void Loop()
    {
        // Between looks it waits as long as the last look took, within 80 to
        // 350 ms. While a page still has pictures waiting, it waits 15 ms. The
        // signal cuts the wait short.
        var look = new Stopwatch();
        while (!_stop)
        {
            // Stop sets the same signal, so a waiting loop wakes at once and sees _stop.
            ForceBlur.Signal.WaitOne(_more ? 15 : (int)Math.Clamp(_lastCycleMs, 80, 350));
            if (_stop) break;
            look.Restart();
            _cycleStart = Environment.TickCount64;
            _inCycle = true;
            // Any exception ends only this look; the next look starts from the same fields.
            try { Cycle(); } catch { /* nothing here may stop the guard working */ }
            finally { _inCycle = false; }
            _lastCycleMs = look.ElapsedMilliseconds;
        }
    }

    private void Cycle()
    {
        // Cleared first, so an early return never leaves the loop on the fast 15 ms wait.
        _more = false;
        if (!_state.Enabled(Settings.AdultBlur) || ForceBlur.Trusted)
        {
            HideAll();
            return;
        }
        nint w = TestTarget != nint.Zero ? TestTarget : Native.GetForegroundWindow();
        if (w == nint.Zero || Native.IsIconic(w) || !Native.IsWindowVisible(w))
        {
            HideAll();
            return;
        }
        string cls = Native.ClassName(w);
        // The desktop and the taskbar hold icons, not pictures.
        if (cls is "Progman" or "WorkerW" or "Shell_TrayWnd" or "Shell_SecondaryTrayWnd")
        {
            HideAll();
            return;
        }
        Native.GetWindowThreadProcessId(w, out uint pid);
        // One of this agent's own windows is in front: leave the covers as they are.
        if (pid == Environment.ProcessId) return;
        // A window whose rectangle cannot be read is skipped for this look without touching the
        // covers.
        if (!Native.GetWindowRect(w, out var r)) return;
        var bounds = Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom);
        var screen = Screen.FromRectangle(bounds).Bounds;
        // Only the part on the window's own screen is shot; a window spanning monitors is cut to
        // the one that holds most of it.
        var visible = Rectangle.Intersect(bounds, screen);
        if (visible.Width < 240 || visible.Height < 200)
        {
            HideAll();
            return;
        }
        if (w != _lastWindow)
        {
            // Spots from another window mean nothing here, so the lower threshold never carries
            // over.
            _covered = new();
            _lastWindow = w;
        }
        var covers = new List<Rectangle>();
        if (ForceBlur.Active)
        {
            // Forced mode covers the whole visible part and needs no model.
            covers.Add(new Rectangle(0, 0, visible.Width, visible.Height));
        }
        else
        {
            // Without a model nothing changes, so covers from forced mode stay until HideAll.
            if (_model is null) return;
            using var shot = new Bitmap(visible.Width, visible.Height, PixelFormat.Format24bppRgb);
            using (var g = Graphics.FromImage(shot))
                g.CopyFromScreen(visible.Location, Point.Empty, visible.Size);
            var sw = Stopwatch.StartNew();
            var (found, waiting) = Analyze(_model, shot, Workers, _memory, _covered, MaxNewPerLook);
            _more = waiting > 0;
            foreach (var f in found)
                if (f.Flagged) covers.Add(f.Area);
            if (Trace.On && found.Any(f => f.Fresh))
                Trace.Log($"blur: {found.Count} picture(s), {found.Count(f => f.Fresh)} checked in {sw.ElapsedMilliseconds} ms, {covers.Count} covered");
            if (covers.Count > MaxCovers)
                covers = covers.OrderByDescending(c => (long)c.Width * c.Height).Take(MaxCovers).ToList();
        }
        _covered = covers;
        if (covers.Count > 0)
        {
            if (!_covering) AgentState.ReportBlocked();
            _covering = true;
        }
        else
        {
            _covering = false;
            // Nothing covered and nothing shown: no UI call is needed this look.
            if (!_shown) return;
        }
        // Covers are found relative to the shot; the overlays need screen coordinates.
        var onScreen = covers.Select(c => new Rectangle(visible.X + c.X, visible.Y + c.Y, c.Width, c.Height)).ToList();
        // Set before the UI call, so a HideAll on the next look still hides what this call may
        // show.
        _shown = true;
        _ui.BeginInvoke(() =>
        {
            // Runs on the UI thread later, in order, so the last Apply's answer stands: if every
            // overlay ended hidden, the next empty look skips the UI call.
            _shown = Apply(onScreen);
        });
    }

    /// <summary>Judges every picture in a shot at once, without a memory.</summary>
    internal static List<Found> Analyze(NsfwModel model, Bitmap shot, int workers) =>
        Analyze(model, shot, workers, null, null, int.MaxValue).Items;

    /// <summary>Finds the pictures in a shot and judges at most maxNew of those
    /// the memory does not know yet. Also returns how many were left for a later
    /// look.</summary>
    internal static (List<Found> Items, int Waiting) Analyze(NsfwModel model, Bitmap shot, int workers, ScoreMemory? mem, IReadOnlyList<Rectangle>? covered, int maxNew)
    {
        // The memory's look counter moves even when nothing is judged.
        mem?.NextLook();
        var hashes = new List<long>();
        var worth = new List<bool>();
        List<Rectangle> areas;
        float[] score;
        bool[] fresh, known;
        int waiting = 0;
        // The pixels stay locked while workers read them in parallel, and the finally unlocks them
        // even if a score throws.
        var data = shot.LockBits(new Rectangle(0, 0, shot.Width, shot.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
        try
        {
            areas = Pictures.Find(data);
            foreach (var a in areas)
            {
                var (hash, ok) = Pictures.Probe(data, a);
                hashes.Add(hash);
                worth.Add(ok);
            }
            score = new float[areas.Count];
            fresh = new bool[areas.Count];
            known = new bool[areas.Count];
            var todo = new List<int>();
            for (int i = 0; i < areas.Count; i++)
            {
                // A picture the probe rejects counts as known with score 0, so it is never judged
                // and never covered unless its old spot keeps it.
                if (!worth[i])
                {
                    known[i] = true;
                }
                else if (mem is not null && mem.TryGet(hashes[i], out float s))
                {
                    score[i] = s;
                    known[i] = true;
                }
                else if (todo.Count < maxNew)
                {
                    todo.Add(i);
                }
                else
                {
                    waiting++;
                }
            }
            if (todo.Count > 0)
            {
                // A long strip is judged in parts, and its score is the highest part's.
                var jobs = new List<(int Index, Rectangle Part)>();
                foreach (int i in todo)
                    foreach (var part in Parts(areas[i]))
                        jobs.Add((i, part));
                var result = new float[jobs.Count];
                Parallel.For(0, jobs.Count, new ParallelOptions { MaxDegreeOfParallelism = workers }, k =>
                {
                    result[k] = model.Score(data, jobs[k].Part);
                });
                for (int k = 0; k < jobs.Count; k++)
                    score[jobs[k].Index] = Math.Max(score[jobs[k].Index], result[k]);
                foreach (int i in todo)
                {
                    fresh[i] = known[i] = true;
                    // Only judged scores are remembered; skipped and waiting pictures get judged
                    // later.
                    mem?.Set(hashes[i], score[i]);
                }
            }
        }
        finally
        {
            shot.UnlockBits(data);
        }
        var list = new List<Found>(areas.Count);
        for (int i = 0; i < areas.Count; i++)
        {
            // A picture covered at this spot last time stays covered at a slightly
            // lower score, and one not judged yet stays as it was.
            bool wasCovered = covered is not null && covered.Any(c => SameSpot(c, areas[i]));
            // A picture not judged yet keeps its cover only if one was there, so a waiting picture
            // neither flashes open nor gets covered early. Example: a score of 0.45 stays covered
            // at a spot covered last look, but is not newly covered elsewhere.
            bool flagged = known[i] ? score[i] >= (wasCovered ? 0.41f : 0.5f) : wasCovered;
            list.Add(new Found(areas[i], score[i], flagged, fresh[i]));
        }
        return (list, waiting);
    }

    /// <summary>A wide or tall picture is split into up to four parts of a
    /// shape closer to the model's; any other picture is one part.</summary>
    private static IEnumerable<Rectangle> Parts(Rectangle a)
    {
        double ratio = (double)a.Width / a.Height;
        if (ratio > 2.4)
        {
            // Example: 1000 by 200 has ratio 5, ceil(5 / 1.6) = 4 parts of 250 wide, the last
            // taking any remainder.
            int n = Math.Min(4, (int)Math.Ceiling(ratio / 1.6));
            int w = a.Width / n;
            for (int i = 0; i < n; i++)
                yield return new Rectangle(a.X + i * w, a.Y, i == n - 1 ? a.Width - i * w : w, a.Height);
        }
        else if (ratio < 1 / 2.4)
        {
            int n = Math.Min(4, (int)Math.Ceiling(1 / ratio / 1.6));
            int h = a.Height / n;
            for (int i = 0; i < n; i++)
                yield return new Rectangle(a.X, a.Y + i * h, a.Width, i == n - 1 ? a.Height - i * h : h);
        }
        else
        {
            yield return a;
        }
    }

    /// <summary>Whether two rectangles overlap by at least half of each.</summary>
    private static bool SameSpot(Rectangle a, Rectangle b)
    {
        var inter = Rectangle.Intersect(a, b);
        if (inter.Width <= 0 || inter.Height <= 0) return false;
        long overlap = (long)inter.Width * inter.Height;
        // Both sides must be half covered, so a small box inside a large one is not the same spot.
        return overlap * 2 >= (long)a.Width * a.Height && overlap * 2 >= (long)b.Width * b.Height;
    }

    /// <summary>A copy of a shot with the flagged pictures painted over.</summary>
    internal static Bitmap RenderCovered(NsfwModel model, Bitmap shot, out List<Found> found)
    {
        found = Analyze(model, shot, Workers);
        var result = new Bitmap(shot.Width, shot.Height, PixelFormat.Format24bppRgb);
        using var g = Graphics.FromImage(result);
        g.DrawImage(shot, 0, 0, shot.Width, shot.Height);
        foreach (var d in found.Where(x => x.Flagged))
        {
            var state = g.Save();
            g.TranslateTransform(d.Area.X, d.Area.Y);
            g.SetClip(new Rectangle(0, 0, d.Area.Width, d.Area.Height));
            CoverArt.Paint(g, d.Area.Width, d.Area.Height, 1f);
            g.Restore(state);
        }
        return result;
    }

    /// <summary>Moves the overlays onto the given places, reusing the visible one
    /// that overlaps each place most, so a cover that stays put does not flicker.
    /// Returns whether any overlay is left on the screen.</summary>
    private bool Apply(List<Rectangle> covers)
    {
        foreach (var o in _overlays) o.Taken = false;
        var unplaced = new List<Rectangle>();
        foreach (var c in covers)
        {
            Overlay? best = null;
            long bestOverlap = 0;
            foreach (var o in _overlays)
            {
                // Only visible, still free overlays are reused, each for at most one cover.
                if (o.Taken || !o.Visible) continue;
                var inter = Rectangle.Intersect(o.Bounds, c);
                long overlap = inter.Width <= 0 || inter.Height <= 0 ? 0 : (long)inter.Width * inter.Height;
                if (overlap > bestOverlap)
                {
                    best = o;
                    bestOverlap = overlap;
                }
            }
            if (best is not null)
            {
                best.Taken = true;
                best.SafeFrames = 0;
                best.Place(c);
            }
            else
            {
                unplaced.Add(c);
            }
        }
        foreach (var c in unplaced)
        {
            var o = _overlays.FirstOrDefault(v => !v.Taken && !v.Visible);
            if (o is null)
            {
                // Past the limit a cover is dropped for this look and tried again on the next.
                if (_overlays.Count >= MaxCovers + 2) continue;
                o = new Overlay();
                _overlays.Add(o);
            }
            o.Taken = true;
            o.SafeFrames = 0;
            o.Place(c);
        }
        bool any = false;
        foreach (var o in _overlays)
        {
            if (!o.Visible) continue;
            // An overlay no longer needed is taken away on the second look in a row.
            if (!o.Taken && ++o.SafeFrames >= 2)
            {
                o.Hide();
                continue;
            }
            any = true;
        }
        return any;
    }

    private void HideAll()
    {
        _covered = new();
        // Clearing the window makes the next look start with empty spots even in the same window.
        _lastWindow = nint.Zero;
        _covering = false;
        // When nothing can be on screen, no UI call is queued each look.
        if (!_shown) return;
        _shown = false;
        _ui.BeginInvoke(() =>
        {
            foreach (var o in _overlays) o.Hide();
        });
    }

    /// <summary>How many picture checks run at once.</summary>
    internal static readonly int Workers = NsfwModel.AtOnce;
}
