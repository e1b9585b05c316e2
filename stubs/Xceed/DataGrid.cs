// Plain stand-in for Xceed's DataGrid, written for this project.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Xceed.Wpf.DataGrid
{
    public enum NavigationBehavior { None, CellOnly, RowOnly, RowOrCell }

    /// <summary>
    /// Here a column carries only its position. Xceed's Column also has a field name, a title, a
    /// width and other settings, none of which this stub has.
    /// </summary>
    public class Column
    {
        internal Column(int index) { Index = index; }
        public int Index { get; }
    }

    public struct SelectionRange
    {
        public SelectionRange(int startIndex, int endIndex) { StartIndex = startIndex; EndIndex = endIndex; }
        public int StartIndex { get; }
        public int EndIndex { get; }
        public int Length => Math.Abs(EndIndex - StartIndex) + 1;
        internal bool Contains(int i) => i >= Math.Min(StartIndex, EndIndex) && i <= Math.Max(StartIndex, EndIndex);
    }

    public struct SelectionCellRange
    {
        public SelectionCellRange(int itemIndex, int columnIndex) : this(itemIndex, columnIndex, itemIndex, columnIndex) { }

        public SelectionCellRange(int itemRangeStart, int columnRangeStart, int itemRangeEnd, int columnRangeEnd)
        {
            ItemRange = new SelectionRange(itemRangeStart, itemRangeEnd);
            ColumnRange = new SelectionRange(columnRangeStart, columnRangeEnd);
        }

        public SelectionRange ItemRange { get; }
        public SelectionRange ColumnRange { get; }
    }

    public class DataGridControl : ItemsControl
    {
        static DataGridControl()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DataGridControl), new FrameworkPropertyMetadata(typeof(DataGridControl)));
        }

        readonly List<Column> columns = new List<Column>();
        Panel header;
        DataCell editingCell;
        bool refreshQueued;

        public DataGridControl()
        {
            SelectedCellRanges = new ObservableCollection<SelectionCellRange>();
            SelectedCellRanges.CollectionChanged += (s, e) => RefreshRows();
            // Like the real grid, a click in it takes the keyboard focus, after the cell's own handlers.
            AddHandler(Mouse.MouseDownEvent, new MouseButtonEventHandler((s, e) => { if (!IsKeyboardFocusWithin) Focus(); }), true);
        }

        /// <summary>
        /// No code in this stub changes SelectedCellRanges on a click or a drag; only callers do.
        /// Xceed's grid updates its selection from user input.
        /// </summary>
        public ObservableCollection<SelectionCellRange> SelectedCellRanges { get; }

        /// <summary>
        /// The value is stored, but no code in this stub reads it, so it changes nothing. In
        /// Xceed's grid this setting governs how keyboard and mouse navigation move between rows
        /// and cells.
        /// </summary>
        public static readonly DependencyProperty NavigationBehaviorProperty = DependencyProperty.Register(
            nameof(NavigationBehavior), typeof(NavigationBehavior), typeof(DataGridControl), new PropertyMetadata(NavigationBehavior.CellOnly));

        public NavigationBehavior NavigationBehavior
        {
            get => (NavigationBehavior)GetValue(NavigationBehaviorProperty);
            set => SetValue(NavigationBehaviorProperty, value);
        }

        // One column per entry; the entries' values are not used.
        public static readonly DependencyProperty ColumnsSourceProperty = DependencyProperty.Register(
            nameof(ColumnsSource), typeof(IEnumerable), typeof(DataGridControl),
            new PropertyMetadata(null, (d, e) => ((DataGridControl)d).OnColumnsSourceChanged(e)));

        public IEnumerable ColumnsSource
        {
            get => (IEnumerable)GetValue(ColumnsSourceProperty);
            set => SetValue(ColumnsSourceProperty, value);
        }

        void OnColumnsSourceChanged(DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is INotifyCollectionChanged o) o.CollectionChanged -= OnColumnsChanged;
            if (e.NewValue is INotifyCollectionChanged n) n.CollectionChanged += OnColumnsChanged;
            RebuildColumns();
        }

        // Columns change one at a time at the end, so only that column and its header change.
        void OnColumnsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            ShapeChanged();
            if (e.Action == NotifyCollectionChangedAction.Add && e.NewStartingIndex == columns.Count)
            {
                columns.Add(new Column(columns.Count));
                AddHeader(columns[columns.Count - 1]);
            }
            else if (e.Action == NotifyCollectionChangedAction.Remove && e.OldStartingIndex == columns.Count - 1)
            {
                columns.RemoveAt(columns.Count - 1);
                header?.Children.RemoveAt(header.Children.Count - 1);
            }
            else RebuildColumns();
        }

        // Rows or columns moved: a selection or an open edit would point at other cells, so both go.
        void ShapeChanged()
        {
            if (SelectedCellRanges.Count > 0) SelectedCellRanges.Clear();
            var cell = editingCell;
            if (cell == null) return;
            editingCell = null;
            foreach (var tb in Descendants<TextBox>(cell))
                BindingOperations.GetBindingExpressionBase(tb, TextBox.TextProperty)?.UpdateTarget();
            cell.LeaveEdit();
        }

        void RebuildColumns()
        {
            ShapeChanged();
            columns.Clear();
            if (ColumnsSource != null)
                foreach (var _ in ColumnsSource) columns.Add(new Column(columns.Count));
            FillHeader();
            ForEachRow((row, i) => row.Sync());
        }

        void FillHeader()
        {
            if (header == null) return;
            header.Children.Clear();
            foreach (var c in columns)
                AddHeader(c);
        }

        void AddHeader(Column c)
        {
            if (header == null) return;
            // The header shows the 1-based column position. Xceed's ColumnManagerCell shows the
            // column's Title instead.
            var h = new ColumnManagerCell { Content = c.Index + 1 };
            h.SetParentColumn(c);
            header.Children.Add(h);
        }

        internal Column GetColumn(int index) => index < columns.Count ? columns[index] : new Column(index);

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            header?.Children.Clear();
            header = GetTemplateChild("PART_ColumnHeaders") as Panel;
            FillHeader();
        }

        protected override DependencyObject GetContainerForItemOverride() => new Row();

        protected override bool IsItemItsOwnContainerOverride(object item) => item is Row;

        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);
            if (element is Row row)
            {
                row.SetIndex(ItemContainerGenerator.IndexFromContainer(row));
                row.Attach(this, item as IList);
            }
        }

        protected override void ClearContainerForItemOverride(DependencyObject element, object item)
        {
            (element as Row)?.Detach();
            base.ClearContainerForItemOverride(element, item);
        }

        protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
        {
            base.OnItemsChanged(e);
            ShapeChanged();
            // Renumber after the rows are laid out.
            if (refreshQueued) return;
            refreshQueued = true;
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() => { refreshQueued = false; RefreshRows(); }));
        }

        public DependencyObject GetContainerFromItem(object item) => ItemContainerGenerator.ContainerFromItem(item);

        public void ResetRowSelectorPane() => RefreshRows();

        void ForEachRow(Action<Row, int> action)
        {
            for (int i = 0; i < Items.Count; i++)
                if (ItemContainerGenerator.ContainerFromIndex(i) is Row row) action(row, i);
        }

        void RefreshRows() => ForEachRow((row, i) => { row.SetIndex(i); UpdateSelection(row, i); });

        internal void UpdateSelection(Row row, int index)
        {
            var hits = SelectedCellRanges.Where(r => r.ItemRange.Contains(index)).ToList();
            for (int j = 0; j < row.Cells.Count; j++)
                row.Cells[j].SetSelected(hits.Any(r => r.ColumnRange.Contains(j)));
        }

        public static DataGridControl GetParentDataGridControl(DependencyObject obj)
        {
            if (obj is Cell c && c.ParentRow?.Grid != null) return c.ParentRow.Grid;
            while (obj != null && !(obj is DataGridControl))
                obj = obj is Visual ? VisualTreeHelper.GetParent(obj) ?? LogicalTreeHelper.GetParent(obj) : LogicalTreeHelper.GetParent(obj);
            return obj as DataGridControl;
        }

        internal void SetEditingCell(DataCell cell)
        {
            EndEdit();
            editingCell = cell;
        }

        // Pushes the editor's pending values, then leaves edit mode. Safe to re-enter from a converter.
        public void EndEdit()
        {
            var cell = editingCell;
            if (cell == null) return;
            editingCell = null;
            var pending = BindingOperations.GetSourceUpdatingBindings(cell).ToList();
            foreach (var tb in Descendants<TextBox>(cell))
            {
                var be = BindingOperations.GetBindingExpressionBase(tb, TextBox.TextProperty);
                if (be != null && be.IsDirty && !pending.Contains(be)) pending.Add(be);
            }
            foreach (var be in pending) be.UpdateSource();
            cell.LeaveEdit();
        }

        // Like the real grid, a press on any cell other than the one in edit ends the edit first.
        protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
        {
            var d = e.OriginalSource as DependencyObject;
            while (d != null && !(d is Cell) && d != this)
                d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
            if (d is Cell && d != editingCell) EndEdit();
            base.OnPreviewMouseDown(e);
        }

        internal static IEnumerable<T> Descendants<T>(DependencyObject d) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(d); i++)
            {
                var child = VisualTreeHelper.GetChild(d, i);
                if (child is T t) yield return t;
                foreach (var x in Descendants<T>(child)) yield return x;
            }
        }
    }

    // Container of one item: an IList of cell values that is also INotifyCollectionChanged.
    public class Row : Control
    {
        static Row()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(Row), new FrameworkPropertyMetadata(typeof(Row)));
        }

        readonly List<Cell> cells = new List<Cell>();
        IList item;
        Panel host;
        RowSelector selector;
        int index = -1;

        public Row() { Cells = cells.AsReadOnly(); }

        public ReadOnlyCollection<Cell> Cells { get; }

        internal DataGridControl Grid { get; private set; }

        internal void Attach(DataGridControl grid, IList list)
        {
            Detach();
            Grid = grid;
            item = list;
            if (item is INotifyCollectionChanged n) n.CollectionChanged += OnItemChanged;
            Sync();
        }

        internal void Detach()
        {
            if (item is INotifyCollectionChanged n) n.CollectionChanged -= OnItemChanged;
            item = null;
            Grid = null;
        }

        void OnItemChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Replace && e.NewStartingIndex >= 0
                && e.NewStartingIndex + e.NewItems.Count <= cells.Count)
            {
                for (int k = 0; k < e.NewItems.Count; k++)
                    cells[e.NewStartingIndex + k].Content = item[e.NewStartingIndex + k];
            }
            else Sync();
        }

        // Matches the cells to the item: one DataCell per element, content and column by position.
        internal void Sync()
        {
            int n = item?.Count ?? 0;
            while (cells.Count > n)
            {
                cells.RemoveAt(cells.Count - 1);
                host?.Children.RemoveAt(host.Children.Count - 1);
            }
            while (cells.Count < n)
            {
                var c = new DataCell { ParentRow = this };
                cells.Add(c);
                host?.Children.Add(c);
            }
            for (int i = 0; i < n; i++)
            {
                cells[i].Content = item[i];
                cells[i].SetParentColumn(Grid?.GetColumn(i));
            }
            Grid?.UpdateSelection(this, Grid.ItemContainerGenerator.IndexFromContainer(this));
        }

        internal void SetIndex(int i)
        {
            index = i;
            if (selector != null) selector.ItemIndex = i;
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            host?.Children.Clear();
            host = GetTemplateChild("PART_CellsHost") as Panel;
            if (host != null)
                foreach (var c in cells) host.Children.Add(c);
            selector = GetTemplateChild("PART_RowSelector") as RowSelector;
            if (selector != null) selector.ItemIndex = index;
        }
    }

    // Row header; Content holds ItemIndex + 1.
    public class RowSelector : ContentControl
    {
        static RowSelector()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(RowSelector), new FrameworkPropertyMetadata(typeof(RowSelector)));
        }

        public static readonly DependencyProperty ItemIndexProperty = DependencyProperty.Register(
            nameof(ItemIndex), typeof(int), typeof(RowSelector),
            new PropertyMetadata(-1, (d, e) => ((RowSelector)d).Content = (int)e.NewValue + 1));

        public int ItemIndex
        {
            get => (int)GetValue(ItemIndexProperty);
            set => SetValue(ItemIndexProperty, value);
        }
    }

    public class Cell : ContentControl
    {
        static Cell()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(Cell), new FrameworkPropertyMetadata(typeof(Cell)));
        }

        static readonly DependencyPropertyKey ParentColumnKey = DependencyProperty.RegisterReadOnly(
            nameof(ParentColumn), typeof(Column), typeof(Cell), new PropertyMetadata(null));
        public static readonly DependencyProperty ParentColumnProperty = ParentColumnKey.DependencyProperty;
        public Column ParentColumn => (Column)GetValue(ParentColumnProperty);
        internal void SetParentColumn(Column column) => SetValue(ParentColumnKey, column);

        static readonly DependencyPropertyKey IsSelectedKey = DependencyProperty.RegisterReadOnly(
            nameof(IsSelected), typeof(bool), typeof(Cell), new PropertyMetadata(false));
        public static readonly DependencyProperty IsSelectedProperty = IsSelectedKey.DependencyProperty;
        public bool IsSelected => (bool)GetValue(IsSelectedProperty);

        internal void SetSelected(bool value)
        {
            if (IsSelected != value) SetValue(IsSelectedKey, value);
        }

        public Row ParentRow { get; internal set; }
    }

    public class DataCell : Cell
    {
        static DataCell()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DataCell), new FrameworkPropertyMetadata(typeof(DataCell)));
        }

        public static readonly DependencyProperty EditTemplateProperty = DependencyProperty.Register(
            nameof(EditTemplate), typeof(DataTemplate), typeof(DataCell), new PropertyMetadata(null));

        public DataTemplate EditTemplate
        {
            get => (DataTemplate)GetValue(EditTemplateProperty);
            set => SetValue(EditTemplateProperty, value);
        }

        static readonly DependencyPropertyKey IsBeingEditedKey = DependencyProperty.RegisterReadOnly(
            nameof(IsBeingEdited), typeof(bool), typeof(DataCell), new PropertyMetadata(false));
        public static readonly DependencyProperty IsBeingEditedProperty = IsBeingEditedKey.DependencyProperty;
        public bool IsBeingEdited => (bool)GetValue(IsBeingEditedProperty);

        /// <summary>
        /// In this stub a cell enters edit only when code calls this method. Xceed's cells can also
        /// enter edit mode on their own from user actions such as a click or typing, depending on
        /// the grid's edit triggers.
        /// </summary>
        public void BeginEdit()
        {
            if (IsBeingEdited) return;
            DataGridControl.GetParentDataGridControl(this)?.SetEditingCell(this);
            SetValue(IsBeingEditedKey, true);
            if (EditTemplate != null) ContentTemplate = EditTemplate;
            // Focus the editor once its template is laid out.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                if (IsBeingEdited)
                    DataGridControl.Descendants<UIElement>(this).FirstOrDefault(u => u.Focusable && u.IsVisible && u.IsEnabled)?.Focus();
            }));
        }

        internal void LeaveEdit()
        {
            bool focused = IsKeyboardFocusWithin;
            SetValue(IsBeingEditedKey, false);
            ClearValue(ContentTemplateProperty);
            if (focused) Focus();
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (IsBeingEdited && e.Key == Key.Enter)
            {
                var grid = DataGridControl.GetParentDataGridControl(this);
                if (grid != null) grid.EndEdit(); else LeaveEdit();
                e.Handled = true;
            }
            base.OnPreviewKeyDown(e);
        }
    }

    // Column header; Content holds ParentColumn.Index + 1.
    public class ColumnManagerCell : Cell
    {
        static ColumnManagerCell()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ColumnManagerCell), new FrameworkPropertyMetadata(typeof(ColumnManagerCell)));
        }
    }

    public static class DataGridVirtualizingPanel
    {
        public static int GetItemIndex(Row row)
        {
            var grid = row == null ? null : ItemsControl.ItemsControlFromItemContainer(row) ?? row.Grid;
            return grid?.ItemContainerGenerator.IndexFromContainer(row) ?? -1;
        }
    }
}
