// Stand-in for Microsoft.Office.Interop.Excel, used only to show an already saved workbook in
// Excel (PricedBoQReport.cs, Proyect.ShowExcelFile). Excel is not here: opening a workbook fails
// with a COMException that says so, which the callers show and then Quit; nothing is opened.
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Excel
{
    public enum XlWindowState { xlMaximized }

    public class Application
    {
        public bool Visible { get; set; }

        public XlWindowState WindowState { get; set; }

        public Workbooks Workbooks { get; } = new Workbooks();

        public void Quit() { }
    }

    public class Workbooks
    {
        public void Open(string filename)
        {
            throw new COMException("Microsoft Excel is not available, so the workbook was not opened: " + filename);
        }
    }
}
