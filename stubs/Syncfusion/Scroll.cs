// Stand-in for the Syncfusion scroll and cell base classes (Syncfusion.Windows.Controls.Scroll and
// .Cells): the bases of the tree grid's inner grid, a scroll bar value holder and the row/column
// pair. They hold what is set and draw nothing.
using System;
using System.Windows.Controls;

namespace Syncfusion.Windows.Controls.Scroll
{
    /// <summary>Vertical scroll position in pixels; ValueChanged is raised when Value changes.</summary>
    public class ScrollInfo
    {
        private double value;

        public double Minimum { get; internal set; }
        public double Maximum { get; internal set; }

        public double Value
        {
            get { return value; }
            set
            {
                if (this.value == value) return;
                this.value = value;
                ValueChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler ValueChanged;
    }

    public class ScrollControl : Decorator
    {
        public ScrollInfo VScrollBar { get; } = new ScrollInfo();
    }
}

namespace Syncfusion.Windows.Controls.Cells
{
    public struct RowColumnIndex
    {
        public RowColumnIndex(int rowIndex, int columnIndex)
        {
            RowIndex = rowIndex;
            ColumnIndex = columnIndex;
        }

        public int RowIndex { get; set; }
        public int ColumnIndex { get; set; }
    }

    public abstract class VirtualizingCellsControl : Scroll.ScrollControl
    {
        /// <summary>Redraws the rows from the current node tree.</summary>
        public abstract void InvalidateCells();
    }
}
