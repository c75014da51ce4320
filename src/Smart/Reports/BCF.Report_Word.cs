/*
 * Builds a Word report from a loaded BCF object through Word COM interop and saves it to a given
 * path. CreateBCFReport starts a hidden Word instance and adds a blank document. It writes each
 * piece of text through Parag_01, which appends one formatted paragraph at the end of the document
 * and resets the borders of the empty paragraph after it. A progress dialog held in a static field
 * is shown during the run. Word is closed and its COM objects released in a finally block.
 */
using ClosedXML.Excel;
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;
using Word = Microsoft.Office.Interop.Word;
using Xbim.BCF;
using Xbim.BCF.XMLNodes;
using Xbim.Presentation;
using System.Runtime.InteropServices;
using Xbim.Ifc4.Kernel;
using Smart.Dialogos;
using System.Windows.Forms;

namespace Smart.Reports
{
    /// <summary>
    /// Only static members, so reports are made through CreateBCFReport alone. The progress dialog
    /// it uses lives in a static field, so two reports running at once would share it.
    /// </summary>
    public sealed class BCF_Report_Word
    {


        /// <summary>
        /// Set and shown by CreateBCFReport, then closed in its finally block.
        /// </summary>
        private static DialogoProgreso dp;

        /// <summary>
        /// Decodes image bytes such as a BCF snapshot into a WPF bitmap. With
        /// BitmapCacheOption.OnLoad the whole stream is read during EndInit, so the stream can be
        /// disposed as soon as the using block ends.
        /// </summary>
        private static BitmapImage ByteToBitmap(byte[] byteimage)
        {
            MemoryStream ms = new MemoryStream(byteimage);
            BitmapImage image = new BitmapImage();
            using (ms = new MemoryStream(byteimage))
            {
                image.BeginInit();
                image.StreamSource = ms;
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.EndInit();
                // This makes the bitmap thread safe so that it can be 
                // referenced from the main thread.
                image.Freeze();
            }
            return image;
        }
        /// <summary>
        /// Passed by ref to Word interop methods wherever an optional COM argument is left to
        /// Word's default.
        /// </summary>
        private static object missing = System.Reflection.Missing.Value;
        private static object EndOfDoc = @"\endofdoc"; /* \endofdoc is a predefined bookmark */
        /// <summary>
        /// Releases the COM reference to a Word object so the Word process can exit. A failure to
        /// release is swallowed, and a garbage collection is always forced afterward to clean up
        /// any remaining runtime wrappers.
        /// </summary>
        private static void ReleaseObject(object obj)
        {
            try
            {
                Marshal.ReleaseComObject(obj);
                obj = null;
            }
            catch (Exception)
            {
                obj = null;
            }
            finally
            {
                GC.Collect();
            }
        }


        /// <summary>
        /// Appends one paragraph to the end of the document with the given spacing, font size,
        /// weight, borders and left indent in points. The report builds its whole layout through
        /// this method, using fixed parameter sets for the title, topics and comment headers.
        /// </summary>
        static void Parag_01(Word.Document document, string texto, float espacioantes, float espaciodespues, bool mantenerconsiguiente, float tamañofuente, bool negrita, bool borde_izq, bool borde_top, bool borde_der, bool borde_abj, float sanfria_izq)
        {
            Word.Paragraph para1;
            para1 = document.Content.Paragraphs.Add(ref missing);
            para1.Format.Alignment = Word.WdParagraphAlignment.wdAlignParagraphLeft;
            para1.Format.SpaceBefore = espacioantes;
            para1.Format.SpaceAfter = espaciodespues;
            para1.Format.KeepWithNext = mantenerconsiguiente == true ? 0 : -1;
            para1.Range.Font.Size = tamañofuente;
            para1.Range.Font.Bold = negrita == true ? 1 : 0;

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
            // Indent is set after the borders, so a bordered paragraph's box starts at the indent.
            para1.Format.LeftIndent = sanfria_izq;


            // Word carries paragraph formatting into the new paragraph, so its four borders are
            // cleared. Otherwise each following paragraph would join the bordered box.
            para1.Range.InsertParagraphAfter();
            para1.Next(ref missing).Format.Borders[Word.WdBorderType.wdBorderBottom].LineStyle = Word.WdLineStyle.wdLineStyleNone;
            para1.Next(ref missing).Format.Borders[Word.WdBorderType.wdBorderLeft].LineStyle = Word.WdLineStyle.wdLineStyleNone;
            para1.Next(ref missing).Format.Borders[Word.WdBorderType.wdBorderRight].LineStyle = Word.WdLineStyle.wdLineStyleNone;
            para1.Next(ref missing).Format.Borders[Word.WdBorderType.wdBorderTop].LineStyle = Word.WdLineStyle.wdLineStyleNone;
        }

        /// <summary>
        /// Adds one bulleted paragraph and fills it with the items. Each item except the last gets
        /// a trailing newline, which splits them into separate paragraphs that share the bullet
        /// format. For example, with ["a","b","c"] the range becomes "c", then "b\nc", then
        /// "a\nb\nc".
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
            para1.CharacterUnitLeftIndent = sanfria_izq;
            para1.Range.Font.Size = tamañofuente;



            //Add bulleted items

            for (int i = bulletItems.Length - 1; i >= 0; --i)
            {

                string item = bulletItems[i];
                if (i < bulletItems.Length - 1)
                {
                    item += "\n";
                }
                // InsertBefore puts each item at the start of the range, so the items are inserted
                // from last to first to keep their order.
                para1.Range.InsertBefore(item);
            }
        }

        /// <summary>
        /// Writes the BCF file as a Word document saved as filename: the project, then for each topic
        /// its title, fields, documents and snapshots, and its comments with their replies indented
        /// below them. Word is closed at the end, also when writing fails.
        /// </summary>
        public static void CreateBCFReport(BCF bcf, string filename)
        {
            Cursor.Current = Cursors.WaitCursor;
            // Starts a separate Word process. The finally block below must run Quit and
            // ReleaseObject, or the process stays open.
            Word.Application wordApp = new Word.Application();
            Word.Document document = wordApp.Documents.Add(ref missing, ref missing, ref missing, ref missing);
            dp = new DialogoProgreso("MS Word BCF Report", "Creating Report", false) { ReportaProgreso = false };
            dp.SetOwner();
            dp.Show();
            // Plain body line: no spacing, size 10, no borders. The indent is in points, and 20 is
            // used for replies.
            void Line(string text, bool bold, float indent) => Parag_01(document, text, 0, 0, true, 10, bold, false, false, false, false, indent);
            // Day/month/year with invariant digits. A missing date gives an empty string, so the
            // line still prints the author.
            string Day(DateTime? date) => date?.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) ?? "";
            try
            {
                // Without project info, the output file name is used, so "report.docx" gives
                // "report".
                string project = bcf.Project?.Project != null ? $"{bcf.Project.Project.ProjectId} - {bcf.Project.Project.Name}" : Path.GetFileNameWithoutExtension(filename);
                Parag_01(document, "BCF Report: " + project, 0, 12, true, 16, true, false, false, false, true, 0);
                int done = 0;
                foreach (var topic in bcf.Topics)
                {
                    BCFTopic t = topic.Markup.Topic;
                    dp.agragar_linea("Adding topic: " + t.Title);
                    // The percentage is taken before done is incremented, with integer division.
                    // With 4 topics it reports 0, 25, 50 and 75, and the final 100 is never sent
                    // from this loop.
                    dp.ReportarProgreso(100 * done++ / bcf.Topics.Count);

                    Parag_01(document, t.Title, 12, 3, true, 14, true, true, true, true, true, 0);
                    if (!string.IsNullOrEmpty(t.Description))
                        Line(t.Description, false, 0);
                    // A markup without a header yields no File lines instead of failing.
                    foreach (var file in topic.Markup.Header?.Files ?? Enumerable.Empty<BCFFile>())
                        Line("File: " + file.Filename, false, 0);
                    Line("Assigned To: " + t.AssignedTo, false, 0);
                    Line("Priority: " + t.Priority, false, 0);
                    Line("Topic Type: " + t.TopicType, false, 0);
                    Line("Topic Status: " + t.TopicStatus, false, 0);
                    Line($"Created: {Day(t.CreationDate)} {t.CreationAuthor}", false, 0);
                    Line($"Modified: {Day(t.ModifiedDate)} {t.ModifiedAuthor}", false, 0);
                    if (!string.IsNullOrEmpty(t.ReferenceLink))
                        Line("Reference Link: " + t.ReferenceLink, false, 0);
                    // Document references are numbered from 1 in their stored order.
                    int pos = 1;
                    foreach (var reference in t.DocumentReferences)
                        Line($"Document {pos++}: {reference.Description} ({reference.ReferencedDocument})", false, 0);

                    foreach (var snapshot in topic.Snapshots)
                    {
                        // Word inserts pictures from a file only.
                        string image = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + Path.GetExtension(snapshot.Key));
                        File.WriteAllBytes(image, snapshot.Value);
                        Word.Paragraph para = document.Content.Paragraphs.Add(ref missing);
                        // AddPicture takes its anchor range as an object passed by ref, so the
                        // paragraph's range is boxed first.
                        object range = para.Range;
                        document.InlineShapes.AddPicture(image, ref missing, ref missing, ref range);
                        // Starts a new paragraph so later text does not land in the picture's
                        // paragraph.
                        para.Range.InsertParagraphAfter();
                        File.Delete(image);
                    }

                    // Comments without ReplyToComment are printed as top-level headers with a top
                    // border. Their replies are found by matching ReplyToComment.ID to the
                    // parent's Guid and are indented 20 points below it.
                    foreach (BCFComment comment in topic.Markup.Comments.Where(x => x.ReplyToComment == null))
                    {
                        Parag_01(document, $"{Day(comment.Date)} {comment.Author} ({comment.Status})", 6, 0, true, 10, true, false, true, false, false, 0);
                        Line(comment.Comment, false, 0);
                        foreach (BCFComment reply in topic.Markup.Comments.Where(x => x.ReplyToComment != null && x.ReplyToComment.ID == comment.Guid))
                        {
                            Line($"{Day(reply.Date)} {reply.Author} ({reply.Status})", true, 20);
                            Line(reply.Comment, false, 20);
                        }
                    }
                }
                // SaveAs2 takes its path as an object passed by ref.
                object fileName = filename;
                document.SaveAs2(ref fileName);
            }
            finally
            {
                dp.Close();
                // The file was already saved in the try block. Closing without saving also
                // discards a half-built document if an exception was thrown earlier.
                object save = Word.WdSaveOptions.wdDoNotSaveChanges;
                document.Close(ref save, ref missing, ref missing);
                wordApp.Quit(ref missing, ref missing, ref missing);
                // The document is released before the application that owns it.
                ReleaseObject(document);
                ReleaseObject(wordApp);
                Cursor.Current = Cursors.Default;
            }
        }
    }
}
