// Compiled for net48 only: .NET Framework has no IReadOnlySet, and its HashSet implements none.
// This stands in for it where a HashSet is held read-only and asked Contains.
namespace System.Collections.Generic;

public sealed class IReadOnlySet<T>
{
    private readonly HashSet<T> _set;

    private IReadOnlySet(HashSet<T> set) => _set = set;

    public static implicit operator IReadOnlySet<T>(HashSet<T> set) => new(set);

    public bool Contains(T item) => _set.Contains(item);
}
