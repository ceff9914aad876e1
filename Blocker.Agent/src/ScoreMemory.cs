namespace Blocker.Agent;

/// <summary>
/// The scores of pictures already judged, by the hash of their content, so a picture that stays
/// on the screen or comes back is not judged again. A picture not seen for a while is forgotten.
/// Used by the picture protection's loop thread only.
/// </summary>
internal sealed class ScoreMemory
{
    /// <summary>How many looks a picture may go unseen before it is forgotten: about one to
    /// three minutes at 80 to 350 ms a look.</summary>
    private const int ForgetAfter = 600;
    private readonly Dictionary<long, (float Score, long Seen)> _scores = new();
    private long _look;

    public void NextLook()
    {
        _look++;
        // Swept every 100 looks rather than on each one.
        if (_look % 100 != 0) return;
        foreach (var (hash, e) in _scores)
            if (_look - e.Seen > ForgetAfter) _scores.Remove(hash);
    }

    public bool TryGet(long hash, out float score)
    {
        if (_scores.TryGetValue(hash, out var e))
        {
            // Being asked for means the picture is on the screen now.
            _scores[hash] = (e.Score, _look);
            score = e.Score;
            return true;
        }
        score = 0;
        return false;
    }

    public void Set(long hash, float score) => _scores[hash] = (score, _look);
}
