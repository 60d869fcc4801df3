using NvrViewer.Models;

namespace NvrViewer.Services;

/// <summary>Pure (WPF-free) ordering logic for the mosaic, kept isolated and unit-testable.</summary>
public static class MosaicOrdering
{
    /// <summary>
    /// Reorders the mosaic list according to the persisted channel-number order
    /// (drag&amp;drop + save). Cameras whose number is not listed (e.g. newly
    /// discovered) keep their relative position, appended at the end.
    /// </summary>
    public static List<CameraProfile> Order(
        IReadOnlyList<CameraProfile> cameras, IReadOnlyList<int> order)
    {
        // The input list is copied so it is never modified. Removing each match means repeated
        // numbers or duplicate cameras are consumed one at a time. For example, cameras [1,2,3,4]
        // with order [3,9,1] give [3,1,2,4].
        var remaining = new List<CameraProfile>(cameras);
        var ordered = new List<CameraProfile>();

        foreach (int number in order)
        {
            int idx = remaining.FindIndex(c => c.Number == number);
            if (idx >= 0)
            {
                ordered.Add(remaining[idx]);
                remaining.RemoveAt(idx);
            }
        }

        ordered.AddRange(remaining);
        return ordered;
    }
}
