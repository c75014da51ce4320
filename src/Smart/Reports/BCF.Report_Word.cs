using ClosedXML.Excel;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;
using Word = Microsoft.Office.Interop.Word;
using Xbim.BCF;
using Xbim.BCF.XMLNodes;
using System.Runtime.InteropServices;
using Smart.Dialogos;
using System.Windows.Forms;

namespace Smart.Reports
{
    public sealed class BCF_Report_Word
    {


        private static DialogoProgreso dp;

        private static BitmapImage ByteToBitmap(byte[] byteimage)
        {
            MemoryStream ms = new MemoryStream(byteimage);
            BitmapImage image = new BitmapImage();
            using (ms = new MemoryStream(byteimage))
            {
                image.BeginInit();
                image.StreamSource = ms;
                // OnLoad decodes the whole image during EndInit, so the bitmap stays usable after
                // the using block disposes the stream.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.EndInit();
                // This makes the bitmap thread safe so that it can be 
                // referenced from the main thread.
                image.Freeze();
            }
            return image;
        }
        private static object missing = System.Reflection.Missing.Value;
        private static object EndOfDoc = @"\endofdoc"; /* \endofdoc is a predefined bookmark */
        /// <summary>
        /// Releases the runtime callable wrapper around a COM object; any exception is swallowed so
        /// cleanup never throws.
        /// </summary>
        private static void ReleaseObject(object obj)
        {
            try
            {
                Marshal.ReleaseComObject(obj);
                // This clears only the local parameter, not the caller's reference.
                obj = null;
            }
            catch (Exception)
            {
                obj = null;
            }
            finally
            {
                // Forced collection so released Word wrappers are finalized promptly.
                GC.Collect();
            }
        }


        /// <summary>
        /// Appends a left-aligned paragraph at the end of the document with the given spacing, font
        /// size, bold state, optional single-line borders and left indent.
        /// </summary>
        static void Parag_01(Word.Document document, string texto, float espacioantes, float espaciodespues, bool mantenerconsiguiente, float tamañofuente, bool negrita, bool borde_izq, bool borde_top, bool borde_der, bool borde_abj, float sanfria_izq)
        {
            Word.Paragraph para1;
            para1 = document.Content.Paragraphs.Add(ref missing);
            para1.Format.Alignment = Word.WdParagraphAlignment.wdAlignParagraphLeft;
            para1.Format.SpaceBefore = espacioantes;
            para1.Format.SpaceAfter = espaciodespues;
            // KeepWithNext is mapped inversely here: true gives 0 and false gives -1.
            para1.Format.KeepWithNext = mantenerconsiguiente == true ? 0 : -1;
            para1.Range.Font.Size = tamañofuente;
            para1.Range.Font.Bold = negrita == true ? 1 : 0;

            // Setting Text after the font settings keeps that formatting on the new text.
            para1.Range.Text = texto;

            if (borde_izq)
            {
                para1.Format.Borders[Word.WdBorderType.wdBorderLeft].LineStyle = Word.WdLineStyle.wdLineStyleSingle;
            }
            if (borde_top)
            {
                para1.Format.Borders[Word.WdBorderType.wdBorderTop].LineStyle = Word.WdLineStyle.wdLineStyleSingle;
            }
            if (borde_der)
            {
                para1.Format.Borders[Word.WdBorderType.wdBorderRight].LineStyle = Word.WdLineStyle.wdLineStyleSingle;
            }
            if (borde_abj)
            {
                para1.Format.Borders[Word.WdBorderType.wdBorderBottom].LineStyle = Word.WdLineStyle.wdLineStyleSingle;
            }
            para1.Format.LeftIndent = sanfria_izq;


            // The new paragraph inherits para1's format, so its borders are cleared right after to
            // keep them off the following paragraph.
            para1.Range.InsertParagraphAfter();
            para1.Format.Borders[Word.WdBorderType.wdBorderBottom].LineStyle = Word.WdLineStyle.wdLineStyleNone;
            para1.Format.Borders[Word.WdBorderType.wdBorderLeft].LineStyle = Word.WdLineStyle.wdLineStyleNone;
            para1.Format.Borders[Word.WdBorderType.wdBorderRight].LineStyle = Word.WdLineStyle.wdLineStyleNone;
            para1.Format.Borders[Word.WdBorderType.wdBorderTop].LineStyle = Word.WdLineStyle.wdLineStyleNone;
        }

        /// <summary>
        /// Only font size and indent are applied; the spacing, bold and border arguments are not
        /// used.
        /// </summary>
        static void Bullets_01(Word.Document document, string[] bulletItems, float espacioantes, float espaciodespues, bool mantenerconsiguiente, float tamañofuente, bool negrita, bool borde_izq, bool borde_top, bool borde_der, bool borde_abj, float sanfria_izq)
        {
            //Add the bulleted list start
            Word.Paragraphs paras = document.Content.Paragraphs;
            Word.Paragraph para1;
            para1 = paras.Add(ref missing);
            Word.ListFormat lt;
            lt = para1.Range.ListFormat;
            lt.ApplyBulletDefault(ref missing);
            // CharacterUnitLeftIndent is measured in character widths, not points.
            para1.CharacterUnitLeftIndent = sanfria_izq;
            para1.Range.Font.Size = tamañofuente;



            //Add bulleted items

            for (int i = 0; i < bulletItems.Length; ++i)
            {

                string item = bulletItems[i];
                // Items are joined by line breaks with no trailing one, so three items give
                // "a\nb\nc".
                if (i < bulletItems.Length - 1)
                {
                    item += "\n";
                }
                // InsertBefore puts each item at the start of the range, so the items end up in
                // reverse order, last item first.
                para1.Range.InsertBefore(item);
            }
        }

        
    }
}
