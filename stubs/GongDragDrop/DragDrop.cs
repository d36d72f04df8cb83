// Stands in for gong-wpf-dragdrop: drags items within an ItemsControl onto its IDropTarget.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

[assembly: System.Windows.Markup.XmlnsDefinition("urn:gong-wpf-dragdrop", "GongSolutions.Wpf.DragDrop")]

namespace GongSolutions.Wpf.DragDrop
{
    public interface IDropTarget
    {
        void DragOver(IDropInfo dropInfo);
        void Drop(IDropInfo dropInfo);
    }

    public interface IDropInfo
    {
        object Data { get; }
        object TargetItem { get; }
        int InsertIndex { get; }
        Type DropTargetAdorner { get; set; }
        DragDropEffects Effects { get; set; }
    }

    public static class DropTargetAdorners
    {
        public static Type Insert => typeof(DropTargetInsertionAdorner);
    }

    // Draws the line across an item container where the dragged item would be inserted.
    class DropTargetInsertionAdorner : Adorner
    {
        readonly double _y;

        public DropTargetInsertionAdorner(UIElement item, double y) : base(item) { _y = y; IsHitTestVisible = false; }

        protected override void OnRender(DrawingContext dc) =>
            dc.DrawLine(new Pen(Brushes.Gray, 2), new Point(0, _y), new Point(ActualWidth, _y));
    }

    class DropInfo : IDropInfo
    {
        public object Data { get; set; }
        public object TargetItem { get; set; }
        public int InsertIndex { get; set; }
        public Type DropTargetAdorner { get; set; }
        public DragDropEffects Effects { get; set; }
    }

    public static class DragDrop
    {
        const string Format = "GongSolutions.Wpf.DragDrop";
        static object _dragItem;
        static Point _dragStart;
        static DropTargetInsertionAdorner _adorner;

        public static readonly DependencyProperty IsDragSourceProperty = DependencyProperty.RegisterAttached(
            "IsDragSource", typeof(bool), typeof(DragDrop), new PropertyMetadata(false));
        public static readonly DependencyProperty IsDropTargetProperty = DependencyProperty.RegisterAttached(
            "IsDropTarget", typeof(bool), typeof(DragDrop), new PropertyMetadata(false, (d, e) => ((UIElement)d).AllowDrop = (bool)e.NewValue));
        public static readonly DependencyProperty DropHandlerProperty = DependencyProperty.RegisterAttached(
            "DropHandler", typeof(IDropTarget), typeof(DragDrop));

        public static bool GetIsDragSource(UIElement o) => (bool)o.GetValue(IsDragSourceProperty);
        public static void SetIsDragSource(UIElement o, bool v) => o.SetValue(IsDragSourceProperty, v);
        public static bool GetIsDropTarget(UIElement o) => (bool)o.GetValue(IsDropTargetProperty);
        public static void SetIsDropTarget(UIElement o, bool v) => o.SetValue(IsDropTargetProperty, v);
        public static IDropTarget GetDropHandler(UIElement o) => (IDropTarget)o.GetValue(DropHandlerProperty);
        public static void SetDropHandler(UIElement o, IDropTarget v) => o.SetValue(DropHandlerProperty, v);

        // Class handlers on every ItemsControl, acting only where the properties are set.
        static DragDrop()
        {
            // Works only on ItemsControl elements, through class handlers; gong-wpf-dragdrop
            // instead attaches its handlers to whichever element the attached properties are set
            // on.
            void On(RoutedEvent e, Delegate handler) => EventManager.RegisterClassHandler(typeof(ItemsControl), e, handler);
            On(UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(OnMouseDown));
            On(UIElement.PreviewMouseMoveEvent, new MouseEventHandler(OnMouseMove));
            On(UIElement.PreviewDragOverEvent, new DragEventHandler((s, e) => Handle(s, e, false)));
            On(UIElement.PreviewDropEvent, new DragEventHandler((s, e) => Handle(s, e, true)));
            On(UIElement.PreviewDragLeaveEvent, new DragEventHandler((s, e) => HideAdorner()));
        }

        static void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            var ic = (ItemsControl)sender;
            if (!GetIsDragSource(ic)) return;
            var c = ContainerAt(ic, e.OriginalSource);
            // Only the single item under the mouse is dragged, whereas gong-wpf-dragdrop can drag
            // all the selected items of a multi-selection.
            _dragItem = c == null ? null : ic.ItemContainerGenerator.ItemFromContainer(c);
            _dragStart = e.GetPosition(ic);
        }

        static void OnMouseMove(object sender, MouseEventArgs e)
        {
            var ic = (ItemsControl)sender;
            if (_dragItem == null || !GetIsDragSource(ic)) return;
            if (e.LeftButton != MouseButtonState.Pressed) { _dragItem = null; return; }
            var moved = e.GetPosition(ic) - _dragStart;
            if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            var data = new DataObject(Format, _dragItem);
            _dragItem = null;
            System.Windows.DragDrop.DoDragDrop(ic, data, DragDropEffects.Move);
        }

        // The handler's DragOver sets the effects; then drop, or show the insert line.
        static void Handle(object sender, DragEventArgs e, bool drop)
        {
            var ic = (ItemsControl)sender;
            if (!GetIsDropTarget(ic)) return;
            HideAdorner();
            var gen = ic.ItemContainerGenerator;
            var count = ic.Items.Count;
            var info = new DropInfo { Data = e.Data.GetData(Format), InsertIndex = count };
            var c = ContainerAt(ic, e.OriginalSource);
            // Below the last row the drop goes after the last item.
            if (c == null && count > 0 && gen.ContainerFromIndex(count - 1) is FrameworkElement last
                && e.GetPosition(last).Y > last.ActualHeight) c = last;
            var below = c != null && e.GetPosition(c).Y > c.ActualHeight / 2;
            if (c != null)
            {
                info.TargetItem = gen.ItemFromContainer(c);
                info.InsertIndex = gen.IndexFromContainer(c) + (below ? 1 : 0);
            }
            // With no DropHandler set, Effects stays None, so nothing can be dropped;
            // gong-wpf-dragdrop instead falls back to its default drop handler, which moves items
            // between the bound collections.
            var handler = GetDropHandler(ic);
            handler?.DragOver(info);
            e.Effects = info.Effects;
            e.Handled = true;
            if (drop && info.Effects != DragDropEffects.None) handler.Drop(info);
            else if (!drop && c != null && info.DropTargetAdorner == DropTargetAdorners.Insert)
                AdornerLayer.GetAdornerLayer(c)?.Add(_adorner = new DropTargetInsertionAdorner(c, below ? c.ActualHeight : 0));
        }

        static FrameworkElement ContainerAt(ItemsControl ic, object source) =>
            source is DependencyObject d ? ic.ContainerFromElement(d) as FrameworkElement : null;

        static void HideAdorner()
        {
            if (_adorner != null) AdornerLayer.GetAdornerLayer(_adorner.AdornedElement)?.Remove(_adorner);
            _adorner = null;
        }
    }
}
