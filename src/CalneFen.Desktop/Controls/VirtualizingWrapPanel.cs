/*
 * Lays out items in fixed-size cells that wrap into rows as wide as the viewport, and creates
 * containers only for rows near the visible area. MeasureOverride works out how many items fit in
 * a row, the total scroll height and the range of item indices to keep. It then drops containers
 * outside that range and generates and measures the ones inside it through the
 * ItemContainerGenerator. ArrangeOverride places each container in its cell, shifted up by the
 * vertical offset. The panel handles its own vertical scrolling: _extent, _viewport and _offset
 * are shared by layout and the IScrollInfo members, and a scroll triggers a new measure. Arrange,
 * MakeVisible and BringIndexIntoView reuse the row width from the last measure, so they assume
 * measure has run.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace CalneFen.Desktop.Controls;

/// <summary>
/// VirtualizingWrapPanel, WrapPanel and VirtualizingStackPanel combined into a 2D wrap panel.
/// </summary>
public sealed class VirtualizingWrapPanel : VirtualizingPanel, IScrollInfo
{
    // Spalten-Breite
    public double ItemWidth
    {
        get => (double)GetValue(ItemWidthProperty);
        set => SetValue(ItemWidthProperty, value);
    }

    /// <summary>
    /// Default cell width is 160. AffectsMeasure makes a change re-run measure, which recomputes
    /// how many items fit in a row. Layout raises any value below 32 to 32.
    /// </summary>
    public static readonly DependencyProperty ItemWidthProperty =
        DependencyProperty.Register("ItemWidth", typeof(double), typeof(VirtualizingWrapPanel),
            new FrameworkPropertyMetadata(160.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

    // Zeilen-Höhe
    public double ItemHeight
    {
        get => (double)GetValue(ItemHeightProperty);
        set => SetValue(ItemHeightProperty, value);
    }

    /// <summary>
    /// Default row height is 178. Layout raises it to at least 32, but the line and wheel scroll
    /// steps read the raw value.
    /// </summary>
    public static readonly DependencyProperty ItemHeightProperty =
        DependencyProperty.Register("ItemHeight", typeof(double), typeof(VirtualizingWrapPanel),
            new FrameworkPropertyMetadata(178.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

    // Anzahl Elemente pro Zeile (berechnet)
    private int _itemsPerRow = 1;

    // Cache-Zeilen
    private const int CacheRows = 2;

    // Summen für Scroll-Info
    private Size _extent;
    /// <summary>
    /// Viewport size after NormalizeViewport, so it is never infinite, NaN or negative.
    /// </summary>
    private Size _viewport;
    /// <summary>
    /// Only Y is used. Every assignment keeps X at 0.
    /// </summary>
    private Point _offset;

    /// <summary>
    /// Any change to the collection discards every container instead of adjusting them one by one,
    /// so indices can never go stale. The next measure builds them again.
    /// </summary>
    protected override void OnItemsChanged(object? sender, ItemsChangedEventArgs args)
    {
        base.OnItemsChanged(sender, args);
        // Resets the generator's mapping before the visual children are removed, so the two stay
        // in step.
        ItemContainerGenerator.RemoveAll();

        // Container aus dem Elementcache entfernen
        if (InternalChildren.Count > 0)
        {
            // Removes the visual children as well, so InternalChildren and the generator both
            // start empty.
            RemoveInternalChildRange(0, InternalChildren.Count);
        }

        // Scroll-Offset clampen
        _offset = new Point(0, CoerceVerticalOffset(_offset.Y));

        // The offset above was clamped against the old extent. The new extent and the new
        // containers are only computed in measure.
        InvalidateMeasure();
    }

    // ---- Layout-Berechnung ----

    protected override Size MeasureOverride(Size availableSize)
    {
        // This is null when the panel is not the items host of an ItemsControl.
        var owner = ItemsControl.GetItemsOwner(this);
        // The floor of 32 keeps the later divisions by cell size away from zero or tiny values.
        double itemW = Math.Max(32, ItemWidth);
        double itemH = Math.Max(32, ItemHeight);

        // Infinite or invalid sizes fall back to a default: one cell wide, and five rows high.
        // With the default row height, an unconstrained height becomes 890.
        double width = NormalizeViewport(availableSize.Width, itemW);
        double height = NormalizeViewport(availableSize.Height, itemH * 5);

        if (owner == null || owner.Items.Count == 0)
        {
            _itemsPerRow = 1;
            // An extent height of 0 is raised to the viewport height, so the offset coerces to 0.
            UpdateScrollInfo(new Size(width, height), 0);
            if (InternalChildren.Count > 0)
            {
                RemoveInternalChildRange(0, InternalChildren.Count);
            }
            return new Size(width, height);
        }

        // Example: a width of 700 and cells of 160 give floor(4.375) = 4. Any width below one cell
        // still gives 1.
        _itemsPerRow = Math.Max(1, (int)Math.Floor(width / itemW));
        // Example: 10 items at 4 per row give ceil(2.5) = 3 rows, so the extent is 3 × 178 = 534.
        int rowCount = (int)Math.Ceiling((double)owner.Items.Count / _itemsPerRow);
        double extentH = rowCount * itemH;

        UpdateScrollInfo(new Size(width, height), extentH);

        // Sichtbaren Bereich berechnen
        int firstRow = Math.Max(0, (int)Math.Floor(VerticalOffset / itemH));
        // The extra row covers partly shown rows at the top and bottom. Example: height 500 and
        // rows of 178 give ceil(2.81) + 1 = 4 rows.
        int visibleRows = Math.Max(1, (int)Math.Ceiling(height / itemH) + 1);
        // CacheRows keeps two rows above the view realized as well. Example: with an offset of
        // 400, firstRow is 2, so this starts at row 0.
        int firstVisibleRow = Math.Max(0, firstRow - CacheRows);
        // Continuing the example: 2 + 4 + 2 = row 8, capped at the last existing row.
        int lastVisibleRow = Math.Min(rowCount - 1, firstRow + visibleRows + CacheRows);

        // Converts the row range to item indices. The Min keeps the index inside the collection.
        int firstItem = Math.Min(owner.Items.Count - 1, firstVisibleRow * _itemsPerRow);
        // The last row may be partly filled, so the end index is capped at Count − 1.
        int lastItem = Math.Min(owner.Items.Count - 1, ((lastVisibleRow + 1) * _itemsPerRow) - 1);

        // Nicht mehr sichtbare Container entfernen
        RemoveItemsOutsideRange(firstItem, lastItem);
        // Neue Container realisieren
        RealizeItems(firstItem, lastItem, new Size(itemW, itemH));

        // Returns the viewport size, not the extent. Scrolling is done by shifting children in
        // arrange, not by a larger panel.
        return new Size(width, height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var owner = ItemsControl.GetItemsOwner(this);
        if (owner == null)
        {
            return finalSize;
        }

        double itemW = Math.Max(32, ItemWidth);
        double itemH = Math.Max(32, ItemHeight);

        // Uses the items-per-row value from the last measure, so cells line up with the rows
        // measure realized.
        int itemsPerRow = Math.Max(1, _itemsPerRow);

        foreach (UIElement child in InternalChildren)
        {
            // Children the owner's generator does not map to an item are skipped.
            int index = owner.ItemContainerGenerator.IndexFromContainer(child);
            if (index < 0)
            {
                continue;
            }
            int row = index / itemsPerRow;
            int col = index % itemsPerRow;
            // Example: index 9 at 4 per row lands in row 2, column 1, at (160, 356 − offset). Rows
            // above the view get negative y.
            child.Arrange(new Rect(col * itemW, (row * itemH) - VerticalOffset, itemW, itemH));
        }
        return finalSize;
    }

    // Container außerhalb des sichtbaren Bereichs entfernen
    private void RemoveItemsOutsideRange(int firstItem, int lastItem)
    {
        var generator = ItemContainerGenerator;
        // Walks backwards so removing child i does not shift children that are still to be
        // checked. This relies on InternalChildren being in the generator's realized order.
        for (int i = InternalChildren.Count - 1; i >= 0; i--)
        {
            var pos = new GeneratorPosition(i, 0);
            int index = generator.IndexFromGeneratorPosition(pos);
            if (index < firstItem || index > lastItem)
            {
                // Removes the item from the generator and from the children together, so the
                // positions keep matching.
                generator.Remove(pos, 1);
                RemoveInternalChildRange(i, 1);
            }
        }
    }

    // Neue Container generieren
    private void RealizeItems(int firstItem, int lastItem, Size childSize)
    {
        var generator = ItemContainerGenerator;
        // An Offset of 0 means the item is already realized at child Index. Otherwise the item
        // follows the realized child at Index, so its slot is Index + 1; an Index of −1 gives 0.
        var startPos = generator.GeneratorPositionFromIndex(firstItem);
        int childIndex = startPos.Offset == 0 ? startPos.Index : startPos.Index + 1;
        childIndex = Math.Clamp(childIndex, 0, InternalChildren.Count);

        // With the third argument true, items that already have containers return them with
        // newlyCreated false instead of generating them again.
        using (generator.StartAt(startPos, GeneratorDirection.Forward, true))
        {
            for (int i = firstItem; i <= lastItem; i++, childIndex++)
            {
                var child = generator.GenerateNext(out bool newlyCreated) as UIElement;
                if (child == null)
                {
                    continue;
                }

                // Only new containers are inserted and prepared. Existing ones are just measured
                // again.
                if (newlyCreated)
                {
                    // Clamped again because insertions change the child count inside the loop.
                    int insertIndex = Math.Clamp(childIndex, 0, InternalChildren.Count);
                    if (insertIndex == InternalChildren.Count)
                    {
                        AddInternalChild(child);
                    }
                    else
                    {
                        InsertInternalChild(insertIndex, child);
                    }
                    generator.PrepareItemContainer(child);
                }

                // Every container gets the fixed cell size, so an item's own desired size never
                // changes the grid.
                child.Measure(childSize);
            }
        }
    }

    // ---- IScrollInfo Implementierung ----

    public bool CanHorizontallyScroll { get; set; }
    public bool CanVerticallyScroll { get; set; }

    /// <summary>
    /// The extent width always equals the viewport width, so there is no horizontal scroll range.
    /// </summary>
    public double ExtentWidth => _extent.Width;
    public double ExtentHeight => _extent.Height;
    public double ViewportWidth => _viewport.Width;
    public double ViewportHeight => _viewport.Height;

    public double HorizontalOffset => _offset.X;
    public double VerticalOffset => _offset.Y;

    /// <summary>
    /// The ScrollViewer sets this. It is told about changes through InvalidateScrollInfo.
    /// </summary>
    public ScrollViewer? ScrollOwner { get; set; }

    /// <summary>
    /// Returns early when nothing changed, so a repeated measure does not notify the ScrollViewer
    /// every time.
    /// </summary>
    private void UpdateScrollInfo(Size viewport, double extentHeight)
    {
        var newViewport = new Size(Math.Max(0, viewport.Width), Math.Max(0, viewport.Height));
        // The extent height is at least the viewport height, so ExtentHeight − ViewportHeight is
        // never negative.
        var newExtent = new Size(newViewport.Width, Math.Max(newViewport.Height, extentHeight));
        if (_viewport == newViewport && _extent == newExtent)
        {
            return;
        }

        _viewport = newViewport;
        _extent = newExtent;
        // Clamps the offset again because the extent may have shrunk. Example: offset 1000, extent
        // 534, viewport 500 gives 34.
        _offset = new Point(0, CoerceVerticalOffset(_offset.Y));
        ScrollOwner?.InvalidateScrollInfo();
    }

    private static double NormalizeViewport(double value, double fallback)
    {
        if (double.IsInfinity(value) || double.IsNaN(value) || value <= 0)
        {
            return fallback;
        }

        return value;
    }

    private double CoerceVerticalOffset(double value)
    {
        // Keeps the offset within [0, ExtentHeight − ViewportHeight]. With an extent of 534 and a
        // viewport of 500, that range is [0, 34].
        return Math.Max(0, Math.Min(value, Math.Max(0, ExtentHeight - ViewportHeight)));
    }

    /// <summary>
    /// A line is a quarter of a row but at least 16: the default row height gives 44.5.
    /// </summary>
    public void LineUp() => SetVerticalOffset(VerticalOffset - Math.Max(16, ItemHeight / 4));
    public void LineDown() => SetVerticalOffset(VerticalOffset + Math.Max(16, ItemHeight / 4));
    /// <summary>
    /// A wheel step is one row but at least 48.
    /// </summary>
    public void MouseWheelUp() => SetVerticalOffset(VerticalOffset - Math.Max(48, ItemHeight));
    public void MouseWheelDown() => SetVerticalOffset(VerticalOffset + Math.Max(48, ItemHeight));
    public void PageUp() => SetVerticalOffset(VerticalOffset - ViewportHeight);
    public void PageDown() => SetVerticalOffset(VerticalOffset + ViewportHeight);

    /// <summary>
    /// The content is never wider than the viewport, so horizontal scrolling does nothing.
    /// </summary>
    public void LineLeft() { } // no-op
    public void LineRight() { } // no-op
    public void MouseWheelLeft() { } // no-op
    public void MouseWheelRight() { } // no-op
    public void PageLeft() { } // no-op
    public void PageRight() { } // no-op
    public void SetHorizontalOffset(double offset) { /* no-op */ }

    public void SetVerticalOffset(double offset)
    {
        var clamped = CoerceVerticalOffset(offset);
        // Changes below 0.1 are ignored, so tiny differences do not trigger a new measure.
        if (Math.Abs(clamped - _offset.Y) < 0.1)
        {
            return;
        }

        _offset.Y = clamped;
        ScrollOwner?.InvalidateScrollInfo();
        // The new measure realizes the rows that are now in view, and the following arrange moves
        // them.
        InvalidateMeasure();
    }

    public Rect MakeVisible(Visual visual, Rect rectangle)
    {
        var owner = ItemsControl.GetItemsOwner(this);
        if (owner == null)
        {
            return rectangle;
        }

        DependencyObject? current = visual;
        // Walks up the visual tree from the given visual until it reaches a container of one of
        // the owner's items.
        while (current != null && owner.ItemContainerGenerator.IndexFromContainer(current) < 0)
        {
            current = System.Windows.Media.VisualTreeHelper.GetParent(current);
        }

        if (current == null)
        {
            return rectangle;
        }

        int index = owner.ItemContainerGenerator.IndexFromContainer(current);
        if (index < 0)
        {
            return rectangle;
        }

        double rowHeight = Math.Max(32, ItemHeight);
        int itemsPerRow = Math.Max(1, _itemsPerRow);
        // Scrolls as little as possible: a row above the view is aligned to the top, and a row
        // below it to the bottom. Example: top 534, row 178, offset 0, viewport 500 gives a new
        // offset of 212.
        double itemTop = (index / itemsPerRow) * rowHeight;
        if (itemTop < VerticalOffset)
        {
            SetVerticalOffset(itemTop);
        }
        else if (itemTop + rowHeight > VerticalOffset + ViewportHeight)
        {
            SetVerticalOffset(itemTop + rowHeight - ViewportHeight);
        }

        // The returned rect starts at x 0 whatever the item's column, and is one cell wide.
        return new Rect(0, itemTop, Math.Max(32, ItemWidth), rowHeight);
    }

    protected override void BringIndexIntoView(int index)
    {
        var owner = ItemsControl.GetItemsOwner(this);
        if (owner == null || index < 0 || index >= owner.Items.Count)
        {
            return;
        }

        double rowHeight = Math.Max(32, ItemHeight);
        int itemsPerRow = Math.Max(1, _itemsPerRow);
        // Puts the item's row at the top of the view. Invalid indices are ignored above.
        SetVerticalOffset((index / itemsPerRow) * rowHeight);
        // Also runs when the offset did not change and SetVerticalOffset returned early, so the
        // item still gets realized.
        InvalidateMeasure();
    }
}
