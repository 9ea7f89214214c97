namespace JalraVex.Models;

/// <summary>
/// One culling pass over a fixed list: pick or reject moves on to the next asset, rating and
/// clearing stay on the current one, and every change can be undone in reverse order. Stepping
/// past the last asset by a decision finishes the pass (CurrentAsset becomes null).
/// </summary>
public sealed class ReviewSession
{
    private readonly List<MediaAsset> _assets;
    private readonly Stack<(MediaAsset Asset, PickStatus Pick, int Rating, int Index)> _undo = new();

    public ReviewSession(List<MediaAsset> assets, int start)
    {
        _assets = assets;
        CurrentIndex = Math.Clamp(start, 0, Math.Max(0, assets.Count - 1));
    }

    public int CurrentIndex { get; private set; }
    public int Count => _assets.Count;
    public bool IsEmpty => _assets.Count == 0;
    public MediaAsset? CurrentAsset => CurrentIndex < _assets.Count ? _assets[CurrentIndex] : null;
    public int PickCount => _assets.Count(a => a.PickStatus == PickStatus.Pick);
    public int RejectCount => _assets.Count(a => a.PickStatus == PickStatus.Reject);
    public bool CanUndo => _undo.Count > 0;

    /// <summary>From the finished state, Prev returns to the last asset.</summary>
    public void Prev() => CurrentIndex = Math.Max(0, Math.Min(CurrentIndex, _assets.Count) - 1);
    public void Next() { if (CurrentIndex < _assets.Count - 1) CurrentIndex++; }

    public void Pick() => Decide(PickStatus.Pick);
    public void Reject() => Decide(PickStatus.Reject);
    public void ClearFlag() { if (Remember() is { } a) a.PickStatus = PickStatus.None; }

    public void SetRating(int stars)
    {
        if (Remember() is not { } a) return;
        a.Rating = Math.Clamp(stars, 0, 5);
        a.IsMetadataDirty = true;
    }

    /// <summary>Restores the asset's flag and rating from before the last change and goes back to it.</summary>
    public void Undo()
    {
        if (!_undo.TryPop(out var u)) return;
        u.Asset.PickStatus = u.Pick;
        if (u.Asset.Rating != u.Rating) { u.Asset.Rating = u.Rating; u.Asset.IsMetadataDirty = true; }
        CurrentIndex = u.Index;
    }

    private void Decide(PickStatus status)
    {
        if (Remember() is not { } a) return;
        a.PickStatus = status;
        CurrentIndex++;
    }

    private MediaAsset? Remember()
    {
        if (CurrentAsset is not { } a) return null;
        _undo.Push((a, a.PickStatus, a.Rating, CurrentIndex));
        return a;
    }
}
