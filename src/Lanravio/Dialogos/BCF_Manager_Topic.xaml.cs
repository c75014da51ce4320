/*
 * Edits one BCF topic in a modal window. The constructor fills five combo boxes from the static
 * lists on BCF_Manager, and each selection is copied as text into a matching text box that
 * validation later reads. Snapshot images, loaded from disk or pasted from the clipboard, are held
 * in Limages and shown in lv_img, which Fill_Images rebuilds after every change. Document
 * references, either files or links entered in a separate link dialog, go into
 * temp_list_documents, and the list view is refreshed after each change. The Accept button closes
 * the window only when all eight required text fields are filled, and it leaves the result in
 * AcceptTopic.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Xbim.BCF.XMLNodes;

namespace Lanravio.Dialogos
{
    /// <summary>
    /// Lógica de interacción para BCF_Manager_Topic.xaml
    /// </summary>
    public partial class BCF_Manager_Topic : Window
    {
        /// <summary>
        /// Default false and set only by Validate_Dialog, so a window closed without a successful
        /// Accept reports false.
        /// </summary>
        public bool AcceptTopic;

        /// <summary>
        /// Keyed by file name for loaded images and by a new GUID plus ".png" for pasted ones;
        /// a loaded file whose name is already taken is keyed by a new GUID plus its extension.
        /// </summary>
        public Dictionary<string, BitmapImage> Limages = new Dictionary<string, BitmapImage>();
        /// <summary>
        /// Each reference added here gets a fresh GUID as its ID and is flagged as external,
        /// whether it points to a file or a link.
        /// </summary>
        public List<BCFDocumentReference> temp_list_documents = new List<BCFDocumentReference>();

        #region **************************** Form control methods ******************************
        public BCF_Manager_Topic()
        {
            InitializeComponent();
            tb_Topic_Title.Focus();

            //Load combobox
            this.cb_Topic_AssignedTo.ItemsSource = BCF_Manager.list_users;
            this.cb_Topic_Priority.ItemsSource = BCF_Manager.list_priorities;
            this.cb_Topic_Type.ItemsSource = BCF_Manager.list_type;
            this.cb_Topic_Status.ItemsSource = BCF_Manager.list_status;
            this.cb_Topic_File.ItemsSource = BCF_Manager.list_IFC_Files;
        }

        //Data validation
        private void Validate_Dialog()
        {
            // Each field is trimmed, so spaces alone fail; tb_Topic_Modified_Author is not among
            // the eight required fields.
            AcceptTopic = (tb_Topic_Title.Text.Trim().Length != 0) && 
                (tb_Topic_File.Text.Trim().Length != 0) &&
                (tb_Topic_AssignedTo.Text.Trim().Length != 0) &&
                (tb_Topic_Priority.Text.Trim().Length != 0) &&
                (tb_Topic_Type.Text.Trim().Length != 0) &&
                (tb_Topic_Status.Text.Trim().Length != 0) &&
                (tb_Topic_Description.Text.Trim().Length != 0) &&
                (tb_Topic_Creation_Author.Text.Trim().Length != 0);
        }
        #endregion

        #region **************************** Form buttons - Accept ******************************
        private void Accept_Topic_Click(object sender, RoutedEventArgs e)
        {
            Validate_Dialog();
            if (AcceptTopic)
            {
                this.Close();
            } else
            {
                MessageBox.Show("There're some fields not filled correctly.\nPlease, check the form.", "BCF topic error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        #endregion

        #region **************************** Field highlighting and combobox selection ******************************
        private void tb_Topic_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox tbx = (TextBox)sender;
            // This handler serves several text boxes; the modified-author box is optional, so it
            // is skipped and keeps its own background instead of the empty-field highlight.
            if (tbx.Name.ToString() == "tb_Topic_Modified_Author")
            {
                return;
            }
            tbx.Background = tbx.Text.Trim().Length == 0 ? Brushes.Yellow : Brushes.LightYellow;
        }

        private void cb_Topic_AssignedTo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Validation reads the text box, so a choice counts only once it is copied here.
            this.tb_Topic_AssignedTo.Text = this.cb_Topic_AssignedTo.SelectedItem.ToString();
        }

        private void cb_Topic_Priority_SelectionChanged_1(object sender, SelectionChangedEventArgs e)
        {
            this.tb_Topic_Priority.Text = this.cb_Topic_Priority.SelectedItem.ToString();
        }
        private void cb_Topic_Type_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.tb_Topic_Type.Text = this.cb_Topic_Type.SelectedItem.ToString();
        }

        private void cb_Topic_Status_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.tb_Topic_Status.Text = this.cb_Topic_Status.SelectedItem.ToString();
        }

        private void cb_Topic_File_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.tb_Topic_File.Text = this.cb_Topic_File.SelectedItem.ToString();
        }
        #endregion

        #region **************************** Snapshot ******************************

        private void Load_Snapshot(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();

            dlg.Filter = "Image Files|*.jpg;*.png";
            System.Nullable<bool> result = dlg.ShowDialog();
            if (result == true)
            {
                // Example: loading C:\img\view.png gives the key view.png; loading another
                // view.png later gives a key made of a new GUID followed by .png.
                string imagename = Path.GetFileName(dlg.FileName);
                // An image with this file name may already be in the list, so a fresh name is used.
                if (this.Limages.ContainsKey(imagename))
                    imagename = Guid.NewGuid().ToString() + Path.GetExtension(dlg.FileName);
                this.Limages.Add(imagename, new BitmapImage(new Uri(dlg.FileName)));
                Fill_Images();
            }
        }

        private void Load_Clipboard(object sender, RoutedEventArgs e)
        {
            try
            {
                BitmapSource img = null;
                if (System.Windows.Clipboard.ContainsImage())
                {
                    img = System.Windows.Clipboard.GetImage();
                    // The clipboard bitmap is re-encoded as PNG into memory so that it can be
                    // loaded as a BitmapImage, the type Limages holds.
                    PngBitmapEncoder encoder = new PngBitmapEncoder();
                    MemoryStream memoryStream = new MemoryStream();
                    BitmapImage bImg = new BitmapImage();
                    encoder.Frames.Add(BitmapFrame.Create(img));
                    encoder.Save(memoryStream);

                    // The encoder leaves the stream positioned at its end, so without rewinding
                    // the image would be read from there and find no data.
                    memoryStream.Seek(0, SeekOrigin.Begin);
                    bImg.BeginInit();
                    // OnLoad decodes the whole stream during EndInit, so the image no longer needs
                    // the stream afterwards.
                    bImg.CacheOption = BitmapCacheOption.OnLoad;
                    bImg.StreamSource = memoryStream;
                    bImg.EndInit();

                    Guid guid = Guid.NewGuid();
                    // A fresh GUID name avoids clashing with keys already in the dictionary, which
                    // Add would reject.
                    this.Limages.Add(guid.ToString() + ".png", bImg);

                    Fill_Images();
                }
                else
                {
                    // Thrown so that it reaches the catch below, which reports an empty clipboard
                    // in the same message box as a failed paste.
                    throw new InvalidOperationException("There are no images in the clipboard.");
                }

            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Image Paste Error", MessageBoxButton.OK);
            }
        }

        private void Remove_Snapshot(object sender, RoutedEventArgs e)
        {
            if (this.lv_img == null) return;
            if (this.lv_img.Items.Count == 0) return;
            if (this.lv_img.SelectedIndex == -1) return;

            int selected = this.lv_img.SelectedIndex;
            // lv_img lists Limages.Values, and Values and ElementAt walk the same dictionary in
            // the same order, so the selected row index finds its key; for example, selecting the
            // second image gives ElementAt(1).
            string imagename = this.Limages.ElementAt(selected).Key;
            MessageBoxResult result = MessageBox.Show("The Image " + imagename + " will be deleted." +
                "\nDo you want to proceed?.", "Remove Snapshot Image", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result == MessageBoxResult.No) return;

            this.Limages.Remove(imagename);

            Fill_Images();
        }

        public void Fill_Images()
        {
            // Values does not notify the list view of changes, and assigning the same collection
            // again would not count as a change, so the source is cleared first to force a
            // rebuild.
            this.lv_img.ItemsSource = null;
            this.lv_img.ItemsSource = this.Limages.Values;
        }

        #endregion

        #region **************************** Handles external documents ******************************

        private void Add_Document_Click(object sender, RoutedEventArgs e)
        {
            // The selection is read before the file dialog opens and is used afterwards to pick
            // the new selection.
            int myindex = lv_Topic_DocumentReferences.SelectedIndex;

            //Select file
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = "All Files (*.*)|*.*";
            Nullable<bool> result = dlg.ShowDialog();
            if (result != true) return;

            try
            {
                BCFDocumentReference br = new BCFDocumentReference
                {
                    ID = Guid.NewGuid().ToString(),
                    IsExternal = true,
                    ReferencedDocument = dlg.FileName,
                    Description = Path.GetFileName(dlg.FileName)
                };

                temp_list_documents.Add(br);
                lv_Topic_DocumentReferences.Items.Refresh();
                // Selects the row after the one selected before; with nothing selected (-1) this
                // becomes row 0, while the new reference itself is appended at the end of the
                // list.
                lv_Topic_DocumentReferences.SelectedIndex = myindex + 1;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Document adding Error.", MessageBoxButton.OK, MessageBoxImage.Error);
                // After the message the exception is rethrown, so it still propagates out of the
                // click handler.
                throw;
            }

        }

        private void Remove_Document_Click(object sender, RoutedEventArgs e)
        {
            int myindex = lv_Topic_DocumentReferences.SelectedIndex;
            if (myindex == -1) return;
            try
            {
                temp_list_documents.RemoveAt(myindex);
                // Moves the selection to the previous row; removing row 0 gives -1, which leaves
                // nothing selected, and the details box then becomes empty.
                lv_Topic_DocumentReferences.SelectedIndex = myindex - 1;
                lv_Topic_DocumentReferences.Items.Refresh();
                BCFDocumentReference selectedDocument = lv_Topic_DocumentReferences.SelectedItem as BCFDocumentReference;
                // The details box is set here as well as in the SelectionChanged handler, so that
                // it matches the selection left after the removal.
                tb_document_details.Text = selectedDocument != null ? selectedDocument.ReferencedDocument : "";
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Document removing Error.", MessageBoxButton.OK, MessageBoxImage.Error);
                throw;
            }
        }

        private void lv_Topic_DocumentReferences_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            BCFDocumentReference selectedDocument = lv_Topic_DocumentReferences.SelectedItem as BCFDocumentReference;
            // Shows the path or link of the chosen reference, or clears the box when nothing is
            // selected.
            tb_document_details.Text = selectedDocument != null ? selectedDocument.ReferencedDocument : "";
        }

        private void Add_DocuLink_Click(object sender, RoutedEventArgs e)
        {
            // The link dialog is shown modally with this window as its owner, and its text boxes
            // are read after it closes.
            Smart.Dialogos.BCF_Manager_Link dialog = new Smart.Dialogos.BCF_Manager_Link() { Owner = this };
            dialog.ShowDialog();
            // An empty link text is the only sign that nothing was entered, so the reference is
            // skipped; the description may still be empty.
            if (dialog.tb_link_text.Text != "")
            {
                BCFDocumentReference br = new BCFDocumentReference
                {
                    ID = Guid.NewGuid().ToString(),
                    IsExternal = true,
                    ReferencedDocument = dialog.tb_link_text.Text,
                    Description = dialog.tb_description_text.Text
                };

                temp_list_documents.Add(br);
                lv_Topic_DocumentReferences.Items.Refresh();
            }
        }
        #endregion
    }
}
