// Stand-in for Prism's AddRange on collections (declared in System.Collections.ObjectModel, as callers expect).
namespace System.Collections.ObjectModel;

public static class CollectionExtensions
{
    /// <summary>Adds the items one by one, so an ObservableCollection reports each addition.</summary>
    public static Collection<T> AddRange<T>(this Collection<T> collection, IEnumerable<T> items)
    {
        ArgumentNullException.ThrowIfNull(collection);
        foreach (var item in items) collection.Add(item);
        return collection;
    }
}
