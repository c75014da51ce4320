// Stand-in for Microsoft.Office.Interop.Word, used by BCF.Report_Word.cs. Word is not here:
// starting it fails with a COMException that says so, and the other types are bare interfaces,
// as in the interop assembly, with nothing behind them: no document can be made.
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Word
{
    public enum WdSaveOptions { wdDoNotSaveChanges }

    public class Application
    {
        public Application()
        {
            throw new COMException("Microsoft Word is not available, so no document was made.");
        }

        /// <summary>
        /// Documents is never set here, so it stays null, unlike Word, where it gives the open
        /// documents.
        /// </summary>
        public Documents Documents { get; }

        /// <summary>
        /// Quit does nothing here and ignores its arguments, whereas Word's Quit closes the
        /// application.
        /// </summary>
        public void Quit(ref object SaveChanges, ref object OriginalFormat, ref object RouteDocument) { }
    }

    public interface Documents
    {
        Document Add(ref object Template, ref object NewTemplate, ref object DocumentType, ref object Visible);
    }

    public interface InlineShapes
    {
        object AddPicture(string FileName, ref object LinkToFile, ref object SaveWithDocument, ref object Range);
    }

    public enum WdParagraphAlignment { wdAlignParagraphLeft }

    /// <summary>
    /// The members are 0 to 3 here, unlike Word's enum, where wdBorderTop, wdBorderLeft,
    /// wdBorderBottom and wdBorderRight are -1 to -4.
    /// </summary>
    public enum WdBorderType { wdBorderTop, wdBorderLeft, wdBorderBottom, wdBorderRight }

    public enum WdLineStyle { wdLineStyleNone, wdLineStyleSingle }

    public interface Document
    {
        Range Content { get; }
        InlineShapes InlineShapes { get; }
        void SaveAs2(ref object FileName);
        void Close(ref object SaveChanges, ref object OriginalFormat, ref object RouteDocument);
    }

    public interface Range
    {
        Paragraphs Paragraphs { get; }
        Font Font { get; }
        string Text { get; set; }
        ListFormat ListFormat { get; }
        void InsertParagraphAfter();
        void InsertBefore(string Text);
    }

    public interface Paragraphs
    {
        Paragraph Add(ref object Range);
    }

    public interface Paragraph
    {
        ParagraphFormat Format { get; }
        Range Range { get; }
        float CharacterUnitLeftIndent { get; set; }
        Paragraph Next(ref object Count);
    }

    public interface ParagraphFormat
    {
        WdParagraphAlignment Alignment { get; set; }
        float SpaceBefore { get; set; }
        float SpaceAfter { get; set; }
        int KeepWithNext { get; set; }
        float LeftIndent { get; set; }
        Borders Borders { get; }
    }

    public interface Borders
    {
        Border this[WdBorderType Index] { get; }
    }

    public interface Border
    {
        WdLineStyle LineStyle { get; set; }
    }

    public interface Font
    {
        float Size { get; set; }
        int Bold { get; set; }
    }

    public interface ListFormat
    {
        void ApplyBulletDefault(ref object DefaultListBehavior);
    }
}
