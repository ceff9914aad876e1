namespace Blocker.Agent;

/// <summary>One picture of a shot: where it is (in the shot's pixels), its score, whether it
/// gets a cover, and whether the model judged it in this look rather than the memory.</summary>
internal sealed record Found(Rectangle Area, float Score, bool Flagged, bool Fresh);
