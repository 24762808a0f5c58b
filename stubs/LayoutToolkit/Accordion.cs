// STAND-IN for the WPF Toolkit's Accordion (System.Windows.Controls.Layout.Toolkit): a list of items
// with a header button each, of which the selected ones show their content; only the members the
// client's main window uses.
using System.Linq;
using System.Windows;
using System.Windows.Controls.Primitives;

[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]

namespace System.Windows.Controls
{
    /// <summary>How many items of an accordion may be selected.</summary>
    public enum AccordionSelectionMode
    {
        One,
        ZeroOrMore
    }

    /// <summary>
    /// The accordion: its items are AccordionItems; the selected ones share the room the others
    /// leave. SelectionMode One keeps exactly one item selected.
    /// </summary>
    public class Accordion : ItemsControl
    {
        public static readonly DependencyProperty SelectionModeProperty = DependencyProperty.Register(
            "SelectionMode", typeof(AccordionSelectionMode), typeof(Accordion), new PropertyMetadata(AccordionSelectionMode.One));

        static Accordion()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(Accordion), new FrameworkPropertyMetadata(typeof(Accordion)));
        }

        public AccordionSelectionMode SelectionMode
        {
            get { return (AccordionSelectionMode)GetValue(SelectionModeProperty); }
            set { SetValue(SelectionModeProperty, value); }
        }

        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return item is AccordionItem;
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new AccordionItem();
        }

        /// <summary>
        /// Keeps the selection within the mode: with One, an item once selected unselects the others,
        /// and the last selected item cannot be unselected.
        /// </summary>
        internal bool ChangeSelection(AccordionItem item, bool selected)
        {
            var others = Items.OfType<AccordionItem>().Where(other => other != item).ToList();
            if (selected && SelectionMode == AccordionSelectionMode.One)
            {
                others.ForEach(other => other.IsSelected = false);
            }
            return selected || SelectionMode == AccordionSelectionMode.ZeroOrMore || others.Any(other => other.IsSelected);
        }
    }

    /// <summary>
    /// An item of the accordion: its header on an AccordionButton, its content shown while selected.
    /// </summary>
    public class AccordionItem : HeaderedContentControl
    {
        public static readonly DependencyProperty IsSelectedProperty = DependencyProperty.Register(
            "IsSelected", typeof(bool), typeof(AccordionItem), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsParentMeasure, OnIsSelectedChanged, CoerceIsSelected));

        public static readonly RoutedEvent SelectedEvent = EventManager.RegisterRoutedEvent(
            "Selected", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(AccordionItem));

        static AccordionItem()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(AccordionItem), new FrameworkPropertyMetadata(typeof(AccordionItem)));
        }

        public bool IsSelected
        {
            get { return (bool)GetValue(IsSelectedProperty); }
            set { SetValue(IsSelectedProperty, value); }
        }

        public event RoutedEventHandler Selected
        {
            add { AddHandler(SelectedEvent, value); }
            remove { RemoveHandler(SelectedEvent, value); }
        }

        private Accordion ParentAccordion
        {
            get { return ItemsControl.ItemsControlFromItemContainer(this) as Accordion; }
        }

        private static object CoerceIsSelected(DependencyObject d, object value)
        {
            var item = (AccordionItem)d;
            Accordion accordion = item.ParentAccordion;
            return accordion == null || (bool)value || !item.IsSelected || accordion.ChangeSelection(item, false) ? value : true;
        }

        private static void OnIsSelectedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
            {
                var item = (AccordionItem)d;
                Accordion accordion = item.ParentAccordion;
                if (accordion != null)
                {
                    accordion.ChangeSelection(item, true);
                }
                item.RaiseEvent(new RoutedEventArgs(SelectedEvent, d));
            }
        }
    }

    /// <summary>
    /// The header button of an accordion item: a click selects the item.
    /// </summary>
    public class AccordionButton : ToggleButton
    {
        static AccordionButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(AccordionButton), new FrameworkPropertyMetadata(typeof(AccordionButton)));
        }
    }

    /// <summary>
    /// Lays the items out top to bottom: the unselected at their own height, the selected sharing
    /// the rest.
    /// </summary>
    public class AccordionPanel : Panel
    {
        protected override Size MeasureOverride(Size availableSize)
        {
            double used = 0;
            double width = 0;
            var selected = InternalChildren.OfType<AccordionItem>().Where(item => item.IsSelected).ToList();
            foreach (UIElement child in InternalChildren.OfType<UIElement>().Where(child => !selected.Contains(child)))
            {
                child.Measure(new Size(availableSize.Width, double.PositiveInfinity));
                used += child.DesiredSize.Height;
                width = Math.Max(width, child.DesiredSize.Width);
            }
            double share = double.IsInfinity(availableSize.Height) ? double.PositiveInfinity : Math.Max(0, availableSize.Height - used) / Math.Max(1, selected.Count);
            foreach (AccordionItem item in selected)
            {
                item.Measure(new Size(availableSize.Width, share));
                used += item.DesiredSize.Height;
                width = Math.Max(width, item.DesiredSize.Width);
            }
            return new Size(width, used);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            var selected = InternalChildren.OfType<AccordionItem>().Where(item => item.IsSelected).ToList();
            double fixedHeight = InternalChildren.OfType<UIElement>().Where(child => !selected.Contains(child)).Sum(child => child.DesiredSize.Height);
            double share = Math.Max(0, finalSize.Height - fixedHeight) / Math.Max(1, selected.Count);
            double top = 0;
            foreach (UIElement child in InternalChildren)
            {
                double height = selected.Contains(child) ? share : child.DesiredSize.Height;
                child.Arrange(new Rect(0, top, finalSize.Width, height));
                top += height;
            }
            return finalSize;
        }
    }
}
