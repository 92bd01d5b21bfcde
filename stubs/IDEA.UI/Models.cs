// Stand-in for the maker's bindable UI models (IDEA.UI.Wpf.Models): filtered/sorted collections, choice lists and toolbar items.
using System.ComponentModel;
using System.Windows.Input;
using Prism.Mvvm;

namespace IDEA.UI.Wpf.Models;

/// <summary>A list with a selection, a filter and sort keys; <see cref="View"/> is what a list control shows.</summary>
public class CollectionBinder<T> : BindableBase
{
    private readonly List<(string Property, ListSortDirection Direction)> _sorts = new();
    private List<T> _items = new();
    private Predicate<T>? _filter;
    private IReadOnlyList<T> _view = Array.Empty<T>();
    private T _selectedItem;

    public IReadOnlyList<T> Items => _items;

    public IReadOnlyList<T> View
    {
        get => _view;
        private set => SetProperty(ref _view, value);
    }

    public T SelectedItem
    {
        get => _selectedItem;
        set => SetProperty(ref _selectedItem, value);
    }

    /// <summary>Replaces the items, selects <paramref name="selectedItem"/> and, when given, sets the filter.</summary>
    public void LoadCollection(IEnumerable<T> items, T? selectedItem, Predicate<T>? filter)
    {
        _items = items.ToList();
        if (filter is not null) _filter = filter;
        SelectedItem = selectedItem!;
        Refresh();
    }

    public void SetFilterHandler(Predicate<T>? filter)
    {
        _filter = filter;
        Refresh();
    }

    public void AddSortDescription(SortDescription sortDescription) =>
        AddSortDescription(sortDescription.PropertyName, sortDescription.Direction);

    public void AddSortDescription(string propertyName, ListSortDirection direction)
    {
        _sorts.Add((propertyName, direction));
        Refresh();
    }

    /// <summary>Applies the filter and sort keys again (e.g. after the filter's inputs changed).</summary>
    public void Refresh()
    {
        IEnumerable<T> view = _items.Where(i => _filter?.Invoke(i) ?? true);
        IOrderedEnumerable<T>? ordered = null;
        foreach (var (property, direction) in _sorts)
        {
            Func<T, object?> key = i => i?.GetType().GetProperty(property)?.GetValue(i);
            var descending = direction == ListSortDirection.Descending;
            ordered = ordered is null
                ? (descending ? view.OrderByDescending(key, Comparer<object?>.Default) : view.OrderBy(key, Comparer<object?>.Default))
                : (descending ? ordered.ThenByDescending(key, Comparer<object?>.Default) : ordered.ThenBy(key, Comparer<object?>.Default));
        }
        View = (ordered ?? view).ToList();
    }
}

/// <summary>A value with the text shown for it.</summary>
public class ObjectWrapperModel
{
    public ObjectWrapperModel(string displayName, object value)
    {
        DisplayName = displayName;
        Value = value;
    }

    public string DisplayName { get; }
    public object Value { get; }

    public override string ToString() => DisplayName;
}

/// <summary>A choice among wrapped values; selecting one hands its value to the callback.</summary>
public class CollectionWrapperBinder<T> : BindableBase
{
    private readonly Action<T> _onSelectionChanged;
    private ObjectWrapperModel? _selectedItem;

    public CollectionWrapperBinder(IEnumerable<ObjectWrapperModel> options, T selected, Action<T> onSelectionChanged)
    {
        Items = options.ToList();
        _onSelectionChanged = onSelectionChanged;
        _selectedItem = Items.FirstOrDefault(o => Equals(o.Value, selected));
    }

    public IReadOnlyList<ObjectWrapperModel> Items { get; }

    public ObjectWrapperModel? SelectedItem
    {
        get => _selectedItem;
        set
        {
            if (SetProperty(ref _selectedItem, value) && value?.Value is T chosen)
                _onSelectionChanged?.Invoke(chosen);
        }
    }
}

/// <summary>An extra toolbar button.</summary>
public class ToolbarItemModel : BindableBase
{
    private string _title = "";
    private string? _icon;

    public string Title
    {
        get => _title;
        set => SetProperty(ref _title, value);
    }

    /// <summary>Icon kind name shown on the button.</summary>
    public string? Icon
    {
        get => _icon;
        set => SetProperty(ref _icon, value);
    }

    public ICommand? Command { get; set; }
    public object? CommandParameter { get; set; }
}
