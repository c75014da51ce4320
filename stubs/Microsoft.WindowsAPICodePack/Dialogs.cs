// Stand-in for the Windows API Code Pack's common file dialogs (Microsoft.WindowsAPICodePack.Dialogs).
// CommonOpenFileDialog is used by the program only as a folder picker; it hands on to WinForms'
// FolderBrowserDialog, starting in InitialDirectory and giving the chosen folder in FileName.
using System;
using System.Windows.Forms;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult { None, Ok, Cancel }

    public abstract class CommonFileDialog
    {
        public string InitialDirectory { get; set; }

        public string FileName { get; protected set; }

        public abstract CommonFileDialogResult ShowDialog();
    }

    public class CommonOpenFileDialog : CommonFileDialog
    {
        public bool IsFolderPicker { get; set; }

        public override CommonFileDialogResult ShowDialog()
        {
            if (!IsFolderPicker) throw new NotSupportedException("This stand-in only picks folders.");
            using (var dialog = new FolderBrowserDialog { SelectedPath = InitialDirectory ?? string.Empty })
            {
                if (dialog.ShowDialog() != DialogResult.OK) return CommonFileDialogResult.Cancel;
                FileName = dialog.SelectedPath;
                return CommonFileDialogResult.Ok;
            }
        }
    }
}
