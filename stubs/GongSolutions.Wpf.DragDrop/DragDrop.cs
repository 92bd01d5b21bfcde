// Stand-in for gong-wpf-dragdrop (GongSolutions.Wpf.DragDrop): drop handlers and the attached properties that wire
// an element's items as drag sources and drop targets.
using System.Windows;
using System.Windows.Input;
using System.Windows.Markup;

[assembly: XmlnsDefinition("urn:gong-wpf-dragdrop", "GongSolutions.Wpf.DragDrop")]

namespace GongSolutions.Wpf.DragDrop;

public interface IDropInfo
{
    /// <summary>The dragged item.</summary>
    object? Data { get; }

    /// <summary>The item under the pointer.</summary>
    object? TargetItem { get; }

    DragDropEffects Effects { get; set; }
}

public interface IDropTarget
{
    void DragOver(IDropInfo dropInfo);
    void Drop(IDropInfo dropInfo);
}

public class DropInfo : IDropInfo
{
    public DropInfo(object? data, object? targetItem)
    {
        Data = data;
        TargetItem = targetItem;
    }

    public object? Data { get; }

    public object? TargetItem { get; }

    // Kept as an int so the type loads where WPF is absent (only reading or writing Effects needs WPF).
    private int _effects;

    public DragDropEffects Effects
    {
        get => (DragDropEffects)_effects;
        set => _effects = (int)value;
    }
}

/// <summary>
/// IsDragSource: pressing on an item (an element's DataContext) and moving starts a drag of that item.
/// IsDropTarget: dragging over or dropping on an item asks the DropHandler, with the item under the pointer as target.
/// </summary>
public static class DragDrop
{
    private const string Format = "GongSolutions.Wpf.DragDrop.Item";
    private static Point _start;
    private static object? _pressed;

    public static readonly DependencyProperty IsDragSourceProperty = DependencyProperty.RegisterAttached(
        "IsDragSource", typeof(bool), typeof(DragDrop), new PropertyMetadata(false, OnIsDragSourceChanged));

    public static readonly DependencyProperty IsDropTargetProperty = DependencyProperty.RegisterAttached(
        "IsDropTarget", typeof(bool), typeof(DragDrop), new PropertyMetadata(false, OnIsDropTargetChanged));

    public static readonly DependencyProperty DropHandlerProperty = DependencyProperty.RegisterAttached(
        "DropHandler", typeof(IDropTarget), typeof(DragDrop), new PropertyMetadata(null));

    public static bool GetIsDragSource(UIElement element) => (bool)element.GetValue(IsDragSourceProperty);

    public static void SetIsDragSource(UIElement element, bool value) => element.SetValue(IsDragSourceProperty, value);

    public static bool GetIsDropTarget(UIElement element) => (bool)element.GetValue(IsDropTargetProperty);

    public static void SetIsDropTarget(UIElement element, bool value) => element.SetValue(IsDropTargetProperty, value);

    public static IDropTarget? GetDropHandler(UIElement element) => (IDropTarget?)element.GetValue(DropHandlerProperty);

    public static void SetDropHandler(UIElement element, IDropTarget? value) => element.SetValue(DropHandlerProperty, value);

    private static void OnIsDragSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not UIElement element) return;
        element.PreviewMouseLeftButtonDown -= OnMouseDown;
        element.PreviewMouseMove -= OnMouseMove;
        if (e.NewValue is not true) return;
        element.PreviewMouseLeftButtonDown += OnMouseDown;
        element.PreviewMouseMove += OnMouseMove;
    }

    private static void OnIsDropTargetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not UIElement element) return;
        element.DragOver -= OnDragOver;
        element.Drop -= OnDrop;
        element.AllowDrop = e.NewValue is true;
        if (e.NewValue is not true) return;
        element.DragOver += OnDragOver;
        element.Drop += OnDrop;
    }

    private static object? ItemAt(object source) => (source as FrameworkElement)?.DataContext ?? (source as FrameworkContentElement)?.DataContext;

    private static void OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        _start = e.GetPosition(null);
        _pressed = ItemAt(e.OriginalSource);
    }

    private static void OnMouseMove(object sender, MouseEventArgs e)
    {
        if (_pressed is null || e.LeftButton != MouseButtonState.Pressed) return;
        var moved = e.GetPosition(null) - _start;
        if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        var item = _pressed;
        _pressed = null;
        System.Windows.DragDrop.DoDragDrop((DependencyObject)sender, new DataObject(Format, item), DragDropEffects.Move | DragDropEffects.Copy);
    }

    private static void OnDragOver(object sender, DragEventArgs e) => Handle(sender, e, (handler, info) => handler.DragOver(info));

    private static void OnDrop(object sender, DragEventArgs e) => Handle(sender, e, (handler, info) => handler.Drop(info));

    private static void Handle(object sender, DragEventArgs e, Action<IDropTarget, IDropInfo> call)
    {
        // With no DropHandler set, or with data that this class did not start dragging, the event
        // is left unhandled. gong-wpf-dragdrop instead falls back to its default drop handler when
        // no DropHandler is set.
        if (sender is not UIElement element || GetDropHandler(element) is not { } handler || !e.Data.GetDataPresent(Format)) return;
        var info = new DropInfo(e.Data.GetData(Format), ItemAt(e.OriginalSource));
        call(handler, info);
        e.Effects = info.Effects;
        e.Handled = true;
    }
}
