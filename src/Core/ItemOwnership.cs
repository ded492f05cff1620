using System.Collections.Generic;

namespace BrutalistickMP.Core;

/// Who simulates which item: a map from item id to owner.
public sealed class ItemOwnership
{
    /// <summary>
    /// Each item has exactly one owner; an id that is not present has no owner at all.
    /// </summary>
    private readonly Dictionary<uint, ulong> _owners = new();

    public IReadOnlyDictionary<uint, ulong> Owners => _owners;

    public bool TryGetOwner(uint id, out ulong owner) => _owners.TryGetValue(id, out owner);
    /// <summary>
    /// Returns false and keeps the existing owner when the id is already present; a duplicate spawn
    /// never changes ownership.
    /// </summary>
    public bool Add(uint id, ulong owner)
    {
        if (_owners.ContainsKey(id)) return false;
        _owners[id] = owner;
        return true;
    }
    public void Remove(uint id) => _owners.Remove(id);

    /// The previous owner, or null when the id is not known.
    public ulong? SetOwner(uint id, ulong owner)
    {
        // Unknown ids are not added here; use Add for new items.
        if (!_owners.TryGetValue(id, out var previous)) return null;
        _owners[id] = owner;
        return previous;
    }

    /// Items owned by one peer go to the heir; returns the ids that moved.
    public List<uint> Reassign(ulong from, ulong heir)
    {
        // Ids are collected first and written afterwards, because changing a Dictionary while
        // looping over it throws.
        var moved = new List<uint>();
        foreach (var (id, owner) in _owners)
            if (owner == from) moved.Add(id);
        foreach (var id in moved) _owners[id] = heir;
        return moved;
    }

    public void Clear() => _owners.Clear();
}
