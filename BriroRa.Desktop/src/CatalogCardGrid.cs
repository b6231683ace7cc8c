/*
 * Lays out catalog cards on a canvas inside a scroll viewer and creates card controls only for the
 * rows near the viewport. SetItems replaces the data and records each item's extra height. Scroll,
 * size and attach events are merged through QueueLayout into one posted UpdateViewport pass, which
 * uses BuildRows' cumulative row tops and RowAt to choose which cards exist and where they sit.
 * The scroll offset, column count and focused key are written to the shared CatalogBrowseState, so
 * a later SetItems with restore can scroll back and refocus. Arrow, Home, End and page keys move
 * focus by item index, scrolling the target into view first.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Threading;
using BriroRa.Core;

namespace BriroRa.Desktop;

/// Virtualizing presenter for filtered catalog results.
/// Removing offscreen cards keeps every layout pass O(visible cards), not
/// O(catalog). Row heights follow each row's tallest extra metadata so columns
/// stay aligned and scrolling reaches the real end.
internal sealed class CatalogCardGrid : Grid
{
    /// <summary>
    /// Columns are the viewport width divided by CellWidth, rounded down and at least 1, so 800 px
    /// gives 4. CardWidth is 4 px narrower, which leaves a gap between cards.
    /// </summary>
    private const double CellWidth = 178, CardWidth = 174;
    private readonly Canvas _canvas;
    private readonly ScrollViewer _scroll;
    private readonly TextBlock _empty;
    private readonly Func<CatalogItem, Control> _createCard;
    private readonly Func<CatalogItem, double>? _extraHeight;
    private readonly CatalogBrowseState _state;
    /// <summary>
    /// Maps each item index to its live card; canvas children are kept in ascending index order.
    /// </summary>
    private readonly Dictionary<int, Control> _realized = [];
    private CatalogItem[] _items = [];
    private double[] _extras = [];
    /// <summary>
    /// Holds one top per row plus the total height as its last entry; the initial single 0 means no
    /// rows.
    /// </summary>
    private double[] _rowTops = [0];
    private readonly double CellHeight;
    /// <summary>
    /// _rowColumns is the column count _rowTops was built for; 0 forces a rebuild.
    /// </summary>
    private int _columns = 1, _rowColumns;
    /// <summary>
    /// _overscanReady lets the first pass create only visible rows, while a background-priority
    /// second pass adds one row of overscan on each side.
    /// </summary>
    private bool _attached, _queued, _restoring, _overscanReady;
    private double? _pendingOffset;
    private bool _pendingFocus;

    internal CatalogCardGrid(string prefix, Func<CatalogItem, Control> createCard, CatalogBrowseState state,
        double cellHeight = 370, Func<CatalogItem, double>? extraHeight = null)
    {
        _createCard = createCard;
        _state = state;
        CellHeight = cellHeight;
        _extraHeight = extraHeight;
        _canvas = new Canvas { Name = prefix + "Cards", ClipToBounds = false, VerticalAlignment = VerticalAlignment.Top };
        _scroll = Ui.Scroll(_canvas);
        _scroll.Name = prefix + "Scroll";
        _empty = Ui.Text("", 16, Ui.TextSecondary);
        _empty.VerticalAlignment = VerticalAlignment.Top;
        _empty.Margin = new Thickness(8, 0);
        Children.Add(_scroll);
        Children.Add(_empty);
        _scroll.ScrollChanged += (_, _) =>
        {
            // Saves the user's position only outside a restore and with no pending target, so a
            // clamped or transient offset does not overwrite the offset still waiting to be
            // applied.
            if (!_restoring && _pendingOffset == null && _attached) _state.Offset = _scroll.Offset.Y;
            QueueLayout();
        };
        _scroll.SizeChanged += (_, _) => QueueLayout();
        AttachedToVisualTree += (_, _) => { _attached = true; QueueLayout(); };
        // Cards are discarded on detach and recreated by the layout queued on the next attach.
        DetachedFromVisualTree += (_, _) => { _attached = false; _canvas.Children.Clear(); _realized.Clear(); };
        AddHandler(KeyDownEvent, NavigateKeys, RoutingStrategies.Bubble, handledEventsToo: false);
    }

    internal void SetItems(CatalogItem[] items, string emptyText, bool restore)
    {
        _items = items;
        _empty.Text = emptyText;
        _empty.IsVisible = items.Length == 0;
        _overscanReady = false;
        // Without an extra-height function every item gets 0; the array is index-aligned with
        // _items.
        _extras = _extraHeight == null ? new double[items.Length] : items.Select(_extraHeight).ToArray();
        // Forces BuildRows on the next pass, because the old row tops describe the previous items.
        _rowColumns = 0;
        _canvas.Children.Clear();
        _realized.Clear();
        if (!restore)
        {
            _state.Offset = 0;
            _state.FocusKey = null;
        }
        // Always leaves a target to apply: 0 for a fresh list, or the saved offset when restoring.
        _pendingOffset = _state.Offset;
        _pendingFocus = restore && _state.FocusKey != null;
        QueueLayout();
    }

    private void QueueLayout()
    {
        // At most one pass is posted at a time, and none while detached, since attaching queues
        // its own.
        if (_queued || !_attached) return;
        _queued = true;
        Dispatcher.UIThread.Post(() =>
        {
            _queued = false;
            if (_attached) UpdateViewport();
        }, DispatcherPriority.Loaded);
    }

    private void UpdateViewport()
    {
        // Before the first measure the viewport is empty; a later SizeChanged queues another pass.
        if (_scroll.Viewport.Width <= 0 || _scroll.Viewport.Height <= 0) return;
        var columns = Math.Max(1, (int)(_scroll.Viewport.Width / CellWidth));
        // Reflows keep the same visual anchor row.
        if (_pendingOffset == null && columns != _columns && _state.Columns > 0) _pendingOffset = _scroll.Offset.Y;
        if (_pendingOffset is { } offset)
        {
            // Maps the anchor across column counts: rows for the old count find the row under the
            // offset and the distance into it, then that row's first item picks the new row.
            // Example: 4 to 3 columns with the offset 10 px into row 5 gives item 20, row 6, and
            // row 6's top plus 10.
            if (_state.Columns > 0 && columns != _state.Columns)
            {
                if (_rowColumns != _state.Columns) BuildRows(_state.Columns);
                var row = RowAt(offset); var firstItem = row * _state.Columns; var inside = offset - _rowTops[row];
                BuildRows(columns);
                _pendingOffset = _rowTops[Math.Min(firstItem / columns, _rowTops.Length - 1)] + inside;
            }
        }
        _columns = columns; _state.Columns = columns;
        if (_rowColumns != columns) BuildRows(columns);
        // Canvas height is the sum of all rows, so the scroll extent reaches the last row.
        _canvas.Height = _rowTops[^1];
        if (_pendingOffset is { } target)
        {
            // The scroll extent may lag behind the new canvas height. Do not
            // consume restoration until it can represent the requested offset.
            if (_scroll.Extent.Height < _canvas.Height - 0.5) return;
            // Brackets the assignment so a ScrollChanged it raises does not store state; the
            // clamped result is stored just below.
            _restoring = true;
            _scroll.Offset = new(0, Math.Clamp(target, 0, Math.Max(0, _canvas.Height - _scroll.Viewport.Height)));
            _state.Offset = _scroll.Offset.Y;
            _pendingOffset = null;
            _restoring = false;
        }
        if (_pendingFocus)
        {
            // If the focused item's row lies wholly outside the viewport, its top is scrolled to
            // the viewport top so the card is created below.
            var index = Array.FindIndex(_items, i => i.Key == _state.FocusKey);
            if (index >= 0)
            {
                var top = _rowTops[index / _columns]; var bottom = _rowTops[index / _columns + 1];
                if (bottom <= _scroll.Offset.Y || top >= _scroll.Offset.Y + _scroll.Viewport.Height)
                    _scroll.Offset = new(0, top);
            }
        }
        var overscan = _overscanReady ? 1 : 0;
        if (!_overscanReady)
        {
            _overscanReady = true;
            Dispatcher.UIThread.Post(() =>
            {
                if (_attached) UpdateViewport();
            }, DispatcherPriority.Background);
        }
        // Covers rows from the one at the top edge to one past the one at the bottom edge, widened
        // by overscan. With 4 columns and rows 2 to 4 plus 1, items 8 through 19 are created.
        var firstRow = Math.Max(0, RowAt(_scroll.Offset.Y) - overscan);
        var lastRow = RowAt(_scroll.Offset.Y + _scroll.Viewport.Height) + 1 + overscan;
        var first = firstRow * _columns;
        var last = Math.Min(_items.Length, lastRow * _columns);
        foreach (var kv in _realized.ToArray())
        {
            if (kv.Key >= first && kv.Key < last) continue;
            // A card holding keyboard focus stays even offscreen; its LostFocus queues the pass
            // that removes it.
            if (kv.Value.IsKeyboardFocusWithin) continue;
            _canvas.Children.Remove(kv.Value);
            _realized.Remove(kv.Key);
        }
        for (var index = first; index < last; index++)
        {
            if (!_realized.TryGetValue(index, out var card))
            {
                var item = _items[index];
                card = _createCard(item);
                card.Width = CardWidth;
                // Stores the key so a restore can refocus this item, and queues layout so focus
                // moves update which cards are kept.
                card.GotFocus += (_, _) => { _state.FocusKey = item.Key; QueueLayout(); };
                card.LostFocus += (_, _) => QueueLayout();
                // Counts realized indexes below this one, so the child is inserted in index order.
                var insertAt = _realized.Keys.Count(key => key < index);
                _realized[index] = card;
                _canvas.Children.Insert(insertAt, card);
            }
        }
        foreach (var pair in _realized)
        {
            var row = pair.Key / _columns;
            // Fills the row minus a 25 px gap; the row height already includes its tallest extra.
            pair.Value.Height = _rowTops[row + 1] - _rowTops[row] - 25;
            Canvas.SetLeft(pair.Value, pair.Key % _columns * CellWidth);
            Canvas.SetTop(pair.Value, _rowTops[row]);
        }
        if (_pendingFocus)
        {
            _pendingFocus = false;
            var index = Array.FindIndex(_items, i => i.Key == _state.FocusKey);
            // Focuses the card's button marked with the "card" class; if the item is not found or
            // has no card, nothing is focused, but the flag is still cleared.
            if (_realized.TryGetValue(index, out var card)) CardButton(card)?.Focus(NavigationMethod.Directional);
        }
    }

    private void BuildRows(int columns)
    {
        // Ceiling division: 10 items in 4 columns give 3 rows and 4 tops.
        var rowCount = (_items.Length + columns - 1) / columns;
        _rowTops = new double[rowCount + 1];
        for (var row = 0; row < rowCount; row++)
        {
            var extra = 0.0;
            // Uses the row's tallest extra; extras 0, 12.3 and 5 make the row 370 + 13 = 383 high.
            for (int i = row * columns, e = Math.Min(_items.Length, (row + 1) * columns); i < e; i++) extra = Math.Max(extra, _extras[i]);
            _rowTops[row + 1] = _rowTops[row] + CellHeight + Math.Ceiling(extra);
        }
        _rowColumns = columns;
    }

    /// <summary>
    /// An exact match on a top returns that row; otherwise the complement minus 1 is the row
    /// starting above y. The result is clamped to the last row, or 0 with no rows. Example: with
    /// tops 0, 370 and 740, y = 500 gives row 1, and y = 740 is clamped to row 1.
    /// </summary>
    private int RowAt(double y) { var i = Array.BinarySearch(_rowTops, y); return Math.Clamp(i >= 0 ? i : ~i - 1, 0, Math.Max(0, _rowTops.Length - 2)); }

    private static Button? CardButton(Control card) => card.GetLogicalDescendants().OfType<Button>().FirstOrDefault(b => b.Classes.Contains("card"));

    private void NavigateKeys(object? sender, KeyEventArgs e)
    {
        // Modified keys such as Shift+Down pass through unchanged.
        if (e.Handled || e.KeyModifiers != KeyModifiers.None || _items.Length == 0) return;
        var focused = _realized.FirstOrDefault(p => p.Value.IsKeyboardFocusWithin);
        if (focused.Value == null) return;
        // Counts whole base cell heights that fit in the viewport, at least 1, and ignores extra
        // row heights; the result is then multiplied by the column count.
        var pageJump = Math.Max(1, (int)(_scroll.Viewport.Height / CellHeight)) * _columns;
        var target = e.Key switch
        {
            Key.Left => focused.Key - 1,
            Key.Right => focused.Key + 1,
            Key.Up => focused.Key - _columns,
            Key.Down => focused.Key + _columns,
            Key.Home => 0,
            Key.End => _items.Length - 1,
            Key.PageUp => focused.Key - pageJump,
            Key.PageDown => focused.Key + pageJump,
            _ => -1
        };
        if (e.Key is not (Key.Left or Key.Right or Key.Up or Key.Down or Key.Home or Key.End or Key.PageUp or Key.PageDown)) return;
        e.Handled = true;
        // Clamping keeps Left at item 0 and sends Down from the last row to the final item.
        target = Math.Clamp(target, 0, _items.Length - 1);
        var top = _rowTops[target / _columns]; var bottom = _rowTops[target / _columns + 1];
        // Scrolls only as far as needed; the synchronous UpdateViewport then creates the target
        // card so it can take focus at once.
        if (top < _scroll.Offset.Y) _scroll.Offset = new(0, top);
        else if (bottom > _scroll.Offset.Y + _scroll.Viewport.Height) _scroll.Offset = new(0, bottom - _scroll.Viewport.Height);
        UpdateViewport();
        if (_realized.TryGetValue(target, out var card)) CardButton(card)?.Focus(NavigationMethod.Directional);
    }
}
