// Stand-in for Microsoft.Office.Interop.Word. Only the paragraph and bullet helpers of
// BCF.Report_Word.cs use it, on a Document handed to them. Word is not here, so these are bare
// interfaces, as in the interop assembly, with nothing behind them: no document can be made.
namespace Microsoft.Office.Interop.Word
{
    public enum WdParagraphAlignment { wdAlignParagraphLeft }

    public enum WdBorderType { wdBorderTop, wdBorderLeft, wdBorderBottom, wdBorderRight }

    public enum WdLineStyle { wdLineStyleNone, wdLineStyleSingle }

    public interface Document
    {
        Range Content { get; }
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
