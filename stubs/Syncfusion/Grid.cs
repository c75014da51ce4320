// Stand-in for the Syncfusion tree grid (Syncfusion.Windows.Controls.Grid, Syncfusion.Grid.Wpf).
// GridTreeControl keeps a real node tree: Populate and expanding a node raise RequestTreeItems,
// whose ChildList becomes the node's children; a ChildList that tells of its changes is read
// again after each change. InternalGrid.Nodes lists the shown rows (roots, and the children of
// expanded nodes, in order). The rows are shown in a plain ListBox whose cells are bound to the
// items' properties; the selection holds each node once. Cell styles, column widths and the
// current cell only hold what is set.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using Syncfusion.Windows.Controls.Cells;

[assembly: XmlnsDefinition("http://schemas.syncfusion.com/wpf", "Syncfusion.Windows.Controls.Grid")]

namespace Syncfusion.Windows.Controls.Grid
{
    public delegate void GridTreeRequestTreeItemsHandler(object sender, GridTreeRequestTreeItemsEventArgs args);
    public delegate void GridTreeNodeEventHandler(object sender, GridTreeNodeEventArgs e);
    public delegate void GridQueryCellInfoEventHandler(object sender, GridQueryCellInfoEventArgs e);
    public delegate void GridCellMouseControllerEventHandler(object sender, GridCellMouseControllerEventArgs args);

    public class GridTreeRequestTreeItemsEventArgs : EventArgs
    {
        public GridTreeRequestTreeItemsEventArgs(object parentItem) { ParentItem = parentItem; }
        public object ParentItem { get; }
        public IEnumerable ChildList { get; set; }
    }

    public class GridTreeNodeEventArgs : EventArgs
    {
        public GridTreeNodeEventArgs(GridTreeNode node) { Node = node; }
        public GridTreeNode Node { get; }
    }

    public class GridQueryCellInfoEventArgs : EventArgs
    {
        public GridQueryCellInfoEventArgs(RowColumnIndex cell, GridStyleInfo style) { Cell = cell; Style = style; }
        public RowColumnIndex Cell { get; }
        public GridStyleInfo Style { get; }
    }

    /// <summary>
    /// Carries no data here, whereas Syncfusion's arguments tell the cell and the mouse event; in
    /// this stub the clicked row and column are already in CurrentCell when CellMouseUp is raised.
    /// </summary>
    public class GridCellMouseControllerEventArgs : EventArgs { }

    /// <summary>DataContext of a template cell: the mapped value, or the record without a MappingName.</summary>
    public class GridCellBoundWrapper
    {
        public GridCellBoundWrapper(object value) { CellBoundValue = value; }
        public object CellBoundValue { get; }
    }

    public class GridFontInfo
    {
        public FontWeight FontWeight { get; set; } = FontWeights.Normal;
        public FontStyle FontStyle { get; set; } = FontStyles.Normal;
    }

    public class GridStyleInfo
    {
        /// <summary>
        /// CellType is never read here. Every cell is a TextBlock, or a ContentPresenter when the
        /// column's StyleInfo names a template key. In Syncfusion the cell type picks how the cell
        /// is drawn and edited.
        /// </summary>
        public string CellType { get; set; }
        public string CellItemTemplateKey { get; set; }
        public Brush Foreground { get; set; }
        public Brush Background { get; set; }
        public GridFontInfo Font { get; } = new GridFontInfo();
    }

    public class GridTreeColumn
    {
        public string MappingName { get; set; }
        /// <summary>
        /// HeaderText is never shown here, as the list has no header row, unlike Syncfusion's grid.
        /// Row indexes still count the header as row 0.
        /// </summary>
        public string HeaderText { get; set; }
        public GridStyleInfo StyleInfo { get; set; }
        public double Width { get; set; } = 100;
    }

    public enum EnterKeyBehaviour { MoveDown }

    public enum GridCellActivateAction { ClickOnCell, DblClickOnCell }

    public class GridModelOptions
    {
        public EnterKeyBehaviour EnterKeyBehaviour { get; set; }
        public GridCellActivateAction ActivateCurrentCellBehavior { get; set; }
    }

    /// <summary>
    /// FrozenColumns and the Options are only stored and nothing here reads them, so no column
    /// stays fixed while scrolling, unlike in Syncfusion. Enter and clicks act as they do in a
    /// plain ListBox.
    /// </summary>
    public class GridModel
    {
        public int FrozenColumns { get; set; }
        public GridModelOptions Options { get; } = new GridModelOptions();
    }

    /// <summary>
    /// Activate only records the row and column, and Deactivate only clears IsEditing, which
    /// nothing here sets true. Unlike Syncfusion's current cell, no cell is highlighted, focused or
    /// put into editing.
    /// </summary>
    public class GridCurrentCell
    {
        public int RowIndex { get; private set; } = -1;
        public int ColumnIndex { get; private set; } = -1;
        public bool IsEditing { get; private set; }

        public void Activate(int rowIndex, int columnIndex)
        {
            RowIndex = rowIndex;
            ColumnIndex = columnIndex;
        }

        public void Deactivate() { IsEditing = false; }
    }

    public class GridTreeNode
    {
        private bool expanded;
        internal bool Requested;
        internal GridTreeControlImpl Owner;

        public GridTreeNode(int level, object item, bool expanded, GridTreeNode parentNode)
        {
            Level = level;
            Item = item;
            this.expanded = expanded;
            ParentNode = parentNode;
            ParentItem = parentNode?.Item;
        }

        public int Level { get; }
        public object Item { get; }
        public object ParentItem { get; set; }
        public GridTreeNode ParentNode { get; }
        public List<GridTreeNode> ChildNodes { get; } = new List<GridTreeNode>();
        public bool HasChildNodes { get; set; }

        /// <summary>Setting true asks the grid for the children, as ExpandNode does.</summary>
        public bool Expanded
        {
            get { return expanded; }
            set { SetExpanded(value, true); }
        }

        internal GridTreeControlImpl Grid => Owner ?? ParentNode?.Grid;

        internal void SetExpanded(bool value, bool notify)
        {
            GridTreeControlImpl grid = Grid;
            if (value && grid != null) grid.LoadChildren(this);
            if (expanded == value) return;
            expanded = value;
            if (grid == null) return;
            if (notify) grid.Tree.RaiseExpandStateChanged(this);
            grid.InvalidateCells();
        }
    }

    /// <summary>The inner grid of a GridTreeControl: node tree, selection and shown rows.</summary>
    public class GridTreeControlImpl : VirtualizingCellsControl
    {
        private const double RowHeight = 22;
        private readonly ListBox list;
        private List<GridTreeNode> rows = new List<GridTreeNode>();
        private readonly Dictionary<INotifyCollectionChanged, GridTreeNode> watched = new Dictionary<INotifyCollectionChanged, GridTreeNode>();
        private bool syncing, refreshQueued;
        private ScrollViewer viewer;

        internal GridTreeControlImpl(GridTreeControl tree)
        {
            Tree = tree;
            list = new RowList(this) { SelectionMode = SelectionMode.Extended };
            list.SelectionChanged += List_SelectionChanged;
            list.PreviewMouseUp += List_PreviewMouseUp;
            list.MouseDoubleClick += (s, e) =>
            {
                if (list.SelectedItem is GridTreeNode node) node.SetExpanded(!node.Expanded, true);
            };
            list.Loaded += (s, e) => HookViewer();
            // Changes made while the list's own selection is being copied in are shown too.
            SelectedNodes.CollectionChanged += (s, e) =>
            {
                bool wasSyncing = syncing;
                syncing = true;
                if (e.Action == NotifyCollectionChangedAction.Reset && !wasSyncing) list.SelectedItems.Clear();
                foreach (GridTreeNode node in e.OldItems?.OfType<GridTreeNode>() ?? Enumerable.Empty<GridTreeNode>())
                    list.SelectedItems.Remove(node);
                foreach (GridTreeNode node in e.NewItems?.OfType<GridTreeNode>() ?? Enumerable.Empty<GridTreeNode>())
                    if (rows.Contains(node) && !list.SelectedItems.Contains(node)) list.SelectedItems.Add(node);
                syncing = wasSyncing;
            };
            VScrollBar.ValueChanged += (s, e) => { if (!syncing) viewer?.ScrollToVerticalOffset(VScrollBar.Value / RowHeight); };
            Child = list;
        }

        internal GridTreeControl Tree { get; }
        internal GridTreeNode Current;

        public List<GridTreeNode> RootNodes { get; } = new List<GridTreeNode>();
        public ObservableCollection<GridTreeNode> SelectedNodes { get; } = new NodeSelection();
        public ObservableCollection<GridTreeColumn> Columns => Tree.Columns;
        public GridCurrentCell CurrentCell { get; } = new GridCurrentCell();

        public event GridQueryCellInfoEventHandler QueryCellInfo;
        public event GridCellMouseControllerEventHandler CellMouseUp;

        /// <summary>The shown nodes in row order: each root, and below an expanded node its children.</summary>
        public List<GridTreeNode> Nodes
        {
            get
            {
                var result = new List<GridTreeNode>();
                void Add(GridTreeNode node)
                {
                    result.Add(node);
                    if (!node.Expanded) return;
                    if (!node.Requested) LoadChildren(node);
                    foreach (GridTreeNode child in node.ChildNodes) Add(child);
                }
                foreach (GridTreeNode root in RootNodes)
                {
                    root.Owner = this;
                    Add(root);
                }
                return result;
            }
        }

        /// <summary>Raises RequestTreeItems for node (null: the roots) and makes its ChildList the
        /// children, keeping the node already there for an item.</summary>
        internal void LoadChildren(GridTreeNode node)
        {
            var args = new GridTreeRequestTreeItemsEventArgs(node?.Item);
            Tree.RaiseRequestTreeItems(args);
            if (args.ChildList is INotifyCollectionChanged changing)
            {
                if (!watched.ContainsKey(changing)) changing.CollectionChanged += ChildList_CollectionChanged;
                watched[changing] = node;
            }
            List<GridTreeNode> old = node == null ? RootNodes : node.ChildNodes;
            var children = new List<GridTreeNode>();
            if (args.ChildList != null)
            {
                foreach (object item in args.ChildList)
                {
                    GridTreeNode child = old.Find(n => n.Item == item)
                        ?? new GridTreeNode(node == null ? 0 : node.Level + 1, item, false, node);
                    if (node == null) child.Owner = this;
                    children.Add(child);
                }
            }
            old.Clear();
            old.AddRange(children);
            if (node == null) return;
            node.Requested = true;
            node.HasChildNodes = children.Count > 0;
        }

        /// <summary>A changed child list is read again: the roots now, a node's at the next refresh.</summary>
        private void ChildList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            GridTreeNode node = watched[(INotifyCollectionChanged)sender];
            if (node == null) LoadChildren(null);
            else node.Requested = false;
            InvalidateCells();
        }

        internal void Populate()
        {
            foreach (INotifyCollectionChanged changing in watched.Keys) changing.CollectionChanged -= ChildList_CollectionChanged;
            watched.Clear();
            RootNodes.Clear();
            SelectedNodes.Clear();
            LoadChildren(null);
            InvalidateCells();
        }

        public void ExpandNode(GridTreeNode node) { node.SetExpanded(true, true); }

        internal void CollapseNode(GridTreeNode node) { node.SetExpanded(false, true); }

        /// <summary>Expands every node, asking each for its children; raises ExpandStateChanged for
        /// each node it expands.</summary>
        public void ExpandAllNodes()
        {
            void Expand(GridTreeNode node)
            {
                node.SetExpanded(true, true);
                foreach (GridTreeNode child in node.ChildNodes.ToList()) Expand(child);
            }
            foreach (GridTreeNode root in RootNodes.ToList()) Expand(root);
            InvalidateCells();
        }

        /// <summary>Collapses every node; raises no ExpandStateChanged.</summary>
        public void CollapseAllNodes()
        {
            void Collapse(GridTreeNode node)
            {
                foreach (GridTreeNode child in node.ChildNodes) Collapse(child);
                node.SetExpanded(false, false);
            }
            foreach (GridTreeNode root in RootNodes) Collapse(root);
            InvalidateCells();
        }

        /// <summary>Row indexes of the shown rows start at 1 (row 0 is the header).</summary>
        public GridTreeNode GetNodeAtRowIndex(int rowIndex)
        {
            return rowIndex >= 1 && rowIndex <= rows.Count ? rows[rowIndex - 1] : null;
        }

        public int GetRecordsIndexFromItem(object item)
        {
            return Nodes.FindIndex(n => n.Item == item);
        }

        public bool IsRowVisible(int rowIndex)
        {
            if (viewer == null) return false;
            double row = rowIndex - 1;
            return row >= viewer.VerticalOffset && row < viewer.VerticalOffset + viewer.ViewportHeight;
        }

        public void ScrollInView(RowColumnIndex cell)
        {
            int index = cell.RowIndex - 1;
            if (index >= 0 && index < rows.Count) list.ScrollIntoView(rows[index]);
        }

        /// <summary>The rows are rebuilt once, after the calls queued now have run.</summary>
        public override void InvalidateCells()
        {
            if (refreshQueued) return;
            refreshQueued = true;
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                refreshQueued = false;
                syncing = true;
                rows = Nodes;
                list.ItemsSource = rows;
                foreach (GridTreeNode node in SelectedNodes)
                    if (rows.Contains(node)) list.SelectedItems.Add(node);
                syncing = false;
            }));
        }

        private int RowOf(GridTreeNode node) { return rows.IndexOf(node) + 1; }

        private void List_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (syncing || e.OriginalSource != list) return;
            // A plain click, or any change that drops several rows, clears the selection at once
            // and then adds the rows the list holds, rather than removing node by node.
            if (e.RemovedItems.Count > 1 || list.SelectedItems.Count == e.AddedItems.Count)
            {
                syncing = true;
                SelectedNodes.Clear();
                syncing = false;
            }
            else foreach (GridTreeNode node in e.RemovedItems.OfType<GridTreeNode>()) SelectedNodes.Remove(node);
            foreach (GridTreeNode node in e.AddedItems.OfType<GridTreeNode>()) Current = node;
            foreach (GridTreeNode node in list.SelectedItems.OfType<GridTreeNode>().ToList()) SelectedNodes.Add(node);
        }

        private void List_PreviewMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var cell = e.OriginalSource as DependencyObject;
            while (cell != null && !(ParentOf(cell) is StackPanel row && row.Tag is GridTreeNode))
                cell = ParentOf(cell);
            if (cell == null) return;
            var node = (GridTreeNode)((StackPanel)ParentOf(cell)).Tag;
            CurrentCell.Activate(RowOf(node), (int)((FrameworkElement)cell).Tag);
            CellMouseUp?.Invoke(this, new GridCellMouseControllerEventArgs());
        }

        private static DependencyObject ParentOf(DependencyObject element)
        {
            return element is Visual ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element);
        }

        private void HookViewer()
        {
            if (viewer != null) return;
            viewer = FindViewer(list);
            if (viewer == null) return;
            viewer.ScrollChanged += (s, e) =>
            {
                if (e.OriginalSource != viewer) return;
                syncing = true;
                VScrollBar.Maximum = viewer.ScrollableHeight * RowHeight;
                VScrollBar.Value = viewer.VerticalOffset * RowHeight;
                syncing = false;
            };
        }

        /// <summary>One shown row: a cell per column, styled through QueryCellInfo.</summary>
        private StackPanel BuildRow(GridTreeNode node)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal, Height = RowHeight, Tag = node };
            int row = RowOf(node);
            for (int c = 0; c < Columns.Count; c++)
            {
                GridTreeColumn column = Columns[c];
                // The cell follows the item's property as it changes; an item that tells of no
                // changes is read once.
                Binding value = string.IsNullOrEmpty(column.MappingName) ? new Binding() : new Binding(column.MappingName);
                value.Source = node.Item;
                if (!(node.Item is System.ComponentModel.INotifyPropertyChanged)) value.Mode = BindingMode.OneTime;
                var style = new GridStyleInfo();
                // Only the Foreground, Background and font of the style filled by QueryCellInfo
                // are used; a CellItemTemplateKey or CellType set there is ignored. The template
                // key comes only from the column's StyleInfo, whereas Syncfusion applies the style
                // a handler sets.
                QueryCellInfo?.Invoke(this, new GridQueryCellInfoEventArgs(new RowColumnIndex(row, c + 1), style));
                FrameworkElement cell;
                string key = column.StyleInfo?.CellItemTemplateKey;
                if (key != null)
                {
                    cell = new ContentPresenter { ContentTemplate = TryFindResource(key) as DataTemplate };
                    value.Converter = new CellConverter(v => new GridCellBoundWrapper(v));
                    cell.SetBinding(ContentPresenter.ContentProperty, value);
                }
                else
                {
                    string lead = c > 0 ? "" : new string(' ', 4 * node.Level)
                        + (node.Requested && node.ChildNodes.Count == 0 ? "  " : node.Expanded ? "\u25BE " : "\u25B8 ");
                    value.Converter = new CellConverter(v => lead + v);
                    cell = new TextBlock
                    {
                        Foreground = style.Foreground ?? Brushes.Black,
                        Background = style.Background,
                        FontWeight = style.Font.FontWeight,
                        FontStyle = style.Font.FontStyle,
                    };
                    cell.SetBinding(TextBlock.TextProperty, value);
                }
                cell.Width = column.Width;
                cell.Tag = c + 1;
                panel.Children.Add(cell);
            }
            return panel;
        }

        /// <summary>Holds each node once: adding a node already there changes nothing. Handlers of
        /// CollectionChanged may change the selection themselves, as the program's do.</summary>
        private sealed class NodeSelection : ObservableCollection<GridTreeNode>
        {
            public override event NotifyCollectionChangedEventHandler CollectionChanged;

            protected override void InsertItem(int index, GridTreeNode item)
            {
                if (!Contains(item)) base.InsertItem(index, item);
            }

            protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
            {
                CollectionChanged?.Invoke(this, e);
            }
        }

        /// <summary>Turns a cell's value into what the cell shows.</summary>
        private sealed class CellConverter : IValueConverter
        {
            private readonly Func<object, object> convert;

            public CellConverter(Func<object, object> convert) { this.convert = convert; }

            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) { return convert(value); }
            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) { throw new NotSupportedException(); }
        }

        private sealed class RowList : ListBox
        {
            private readonly GridTreeControlImpl grid;

            public RowList(GridTreeControlImpl grid) { this.grid = grid; }

            protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
            {
                base.PrepareContainerForItemOverride(element, item);
                ((ListBoxItem)element).Content = grid.BuildRow((GridTreeNode)item);
            }
        }

        private static ScrollViewer FindViewer(DependencyObject element)
        {
            if (element is ScrollViewer viewer) return viewer;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
            {
                ScrollViewer found = FindViewer(VisualTreeHelper.GetChild(element, i));
                if (found != null) return found;
            }
            return null;
        }
    }

    public class GridTreeControl : Decorator
    {
        public GridTreeControl()
        {
            InternalGrid = new GridTreeControlImpl(this);
            Child = InternalGrid;
            Loaded += (s, e) =>
            {
                if (modelLoaded) return;
                modelLoaded = true;
                ModelLoaded?.Invoke(this, EventArgs.Empty);
            };
        }

        private bool modelLoaded;

        public GridTreeControlImpl InternalGrid { get; }
        public GridModel Model { get; } = new GridModel();
        public ObservableCollection<GridTreeColumn> Columns { get; } = new ObservableCollection<GridTreeColumn>();
        /// <summary>
        /// Stored only: no column is made from the items' properties here, whatever this holds,
        /// unlike Syncfusion, which builds columns when it is true. Every shown column must be
        /// added to Columns.
        /// </summary>
        public bool AutoPopulateColumns { get; set; }
        public ObservableCollection<GridTreeNode> SelectedNodes => InternalGrid.SelectedNodes;

        /// <summary>The current node: the last one set or clicked while it stays selected, else the
        /// last selected node. Setting a node selects it.</summary>
        public GridTreeNode SelectedNode
        {
            get
            {
                GridTreeNode current = InternalGrid.Current;
                return current != null && SelectedNodes.Contains(current) ? current : SelectedNodes.LastOrDefault();
            }
            set
            {
                InternalGrid.Current = value;
                if (value != null && !SelectedNodes.Contains(value)) SelectedNodes.Add(value);
            }
        }

        public event GridTreeRequestTreeItemsHandler RequestTreeItems;
        public event GridTreeNodeEventHandler ExpandStateChanged;
        public event EventHandler ModelLoaded;

        internal void RaiseRequestTreeItems(GridTreeRequestTreeItemsEventArgs args) { RequestTreeItems?.Invoke(this, args); }
        internal void RaiseExpandStateChanged(GridTreeNode node) { ExpandStateChanged?.Invoke(this, new GridTreeNodeEventArgs(node)); }

        /// <summary>Drops every node and asks RequestTreeItems again for the roots.</summary>
        public void Populate() { InternalGrid.Populate(); }
        public void ExpandNode(GridTreeNode node) { InternalGrid.ExpandNode(node); }
        public void CollapseNode(GridTreeNode node) { InternalGrid.CollapseNode(node); }
        public void ExpandAllNodes() { InternalGrid.ExpandAllNodes(); }
        public void CollapseAllNodes() { InternalGrid.CollapseAllNodes(); }
    }
}
