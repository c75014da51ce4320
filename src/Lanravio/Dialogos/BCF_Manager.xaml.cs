/*
 * Implements a WPF window that opens, shows, edits and saves BCF issue archives (.bcfzip) through
 * the Xbim.BCF model. BCFReadFile or MenuItem_New_Click fills the bcf field. BCFFillTree turns it
 * into a project → topic → comment → reply tree, and tv_TopicsTree_SelectedItemChanged renders the
 * chosen node's topic details, snapshots and comments into two rich text boxes. The topic and
 * comment handlers change the model in place, rebuild the tree and write the whole archive back
 * with Save_bcfzip. A DispatcherTimer compares the file's hash with InitHashFile, which every read
 * and save refreshes, to notice changes made by others. Tree selection survives rebuilds as a
 * pre-order position kept in Sel_Index.
 */
using HelixToolkit.Wpf;

using Smart.Reports;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Xml.Linq;

using Xbim.BCF;
using Xbim.BCF.XMLNodes;

namespace Lanravio.Dialogos
{
    /// <summary>
    /// Interaction logic for BCF_Manager.xaml
    /// </summary>
    public partial class BCF_Manager : Window
    {
        /// <summary>
        /// The loaded or newly created archive model; null until a file is opened or created, which
        /// the menu handlers check before acting.
        /// </summary>
        private BCF bcf;
        /// <summary>
        /// File name and folder of the active archive, kept apart and joined with the directory
        /// separator wherever a path is needed. An empty BCFFileName means no archive is active
        /// yet.
        /// </summary>
        private string BCFFileName = "";
        private string BCFDirectory = Directory.GetCurrentDirectory();
        /// <summary>
        /// Position in LImages of the snapshot on screen, or -1 when the current topic has none.
        /// </summary>
        private int Imageindex;
        /// <summary>
        /// Guid of the topic whose details the topic pane shows now. A value that matches no topic
        /// forces the next selection to rebuild the pane and the snapshot list.
        /// </summary>
        private Guid current_topic_gui = new Guid();
        /// <summary>
        /// Snapshot bytes of the topic shown, keyed by the name stored in Topic.Snapshots; the
        /// arrow buttons page through it by position.
        /// </summary>
        private Dictionary<string, byte[]> LImages = new Dictionary<string, byte[]>();

        /// <summary>
        /// Choice lists shared through static fields. InitializeLists replaces them, and
        /// BCFFillTree adds every distinct non-blank value found in the loaded topics and comments.
        /// </summary>
        public static List<string> list_users;
        public static List<string> list_status;
        public static List<string> list_type;
        public static List<string> list_priorities;
        public static List<string> list_IFC_Files;

        /// <summary>
        /// Lower bound for highlighting recent activity: items created or modified on or after it
        /// get a yellow background. Null turns highlighting off.
        /// </summary>
        private DateTime? Lapse_From = DateTime.Today;
        private readonly DispatcherTimer reload_timer = new DispatcherTimer();
        /// <summary>
        /// The timer interval in seconds, applied with TimeSpan.FromSeconds on each tick.
        /// </summary>
        private readonly int ten_minutes_lapse = 30;

        /// <summary>
        /// Hash of the archive as last read or written by this window; the timer compares it with a
        /// fresh hash of the file on disk.
        /// </summary>
        private byte[] InitHashFile;
        private ZipArchive ziparchive;

        /// <summary>
        /// Left-button press position over the image scroll viewer, reset to the origin on release.
        /// </summary>
        private Point StartPoint = new Point();
        /// <summary>
        /// Pre-order position of the selected tree item: topics, comments and replies are numbered
        /// together, starting at 0 for the first topic. BCFFillTree reselects the item at this
        /// position after every rebuild.
        /// </summary>
        private int Sel_Index;

        public BCF_Manager(Smart.Objetos.Proyect p)
        {
            // The user name box is filled from the shared setting; its TextChanged handler writes
            // the trimmed value back.
            InitializeComponent();
            this.tb_UseName.Text = Smart.Objetos.Variables.BCF_userName;

            // A null sender makes the handler pick the "today" range and skip the tree rebuild,
            // since no tree exists yet.
            bt_TimeLapse_Click(null, null);

            InitializeLists();

            // The first tick comes after the timer's default interval, and each tick then sets the
            // interval to ten_minutes_lapse seconds. When a file is loaded and its hash equals
            // InitHashFile, the reload icon turns red. With no file loaded, the joined path names
            // the folder itself, File.Exists returns false for it, and the empty name suppresses
            // the warning.
            this.reload_timer.Tick += (sender, e) =>
            {
                reload_timer.Interval = TimeSpan.FromSeconds(ten_minutes_lapse);
                string fileName = $"{BCFDirectory}{Path.DirectorySeparatorChar}{BCFFileName}";
                if (File.Exists(fileName))
                {
                    // BCFFileName is tested first, so InitHashFile, which stays null until a file
                    // is read or saved, is never used when no file is active.
                    if (this.BCFFileName != "" && this.InitHashFile.Equals(GetFileHash(fileName)))
                    {
                        im_reload.Source = new BitmapImage(new Uri("/img/reload_rojo.png", UriKind.RelativeOrAbsolute));
                        return;
                    }
                }
                else
                {
                    if (this.BCFFileName != "")
                        MessageBox.Show($"The file {BCFFileName} couldn't be found", "Lanravio BCF Error", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                }
            };
            this.reload_timer.Start();
        }

        /// <summary>
        /// Hashes the full file contents with the platform's default HashAlgorithm and opens the
        /// file read-only. A missing or locked file makes the FileStream constructor throw.
        /// </summary>
        private byte[] GetFileHash(string fileName)
        {
            HashAlgorithm hashAlgorithm = HashAlgorithm.Create();
            using (FileStream debugFileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                return hashAlgorithm.ComputeHash(debugFileStream);
            }
        }

        /// <summary>
        /// Loads an archive into a new BCF model and redraws the tree. With reload false it asks
        /// for a file and resets the selection to the first topic. With reload true it rereads the
        /// current file and keeps Sel_Index, which the reload button sets beforehand.
        /// </summary>
        private void BCFReadFile(bool reload = false)
        {
            Topic topic = null;
            Guid guid_Topic = Guid.Empty;

            if (!reload)
            {
                var openFileDlg = new Microsoft.Win32.OpenFileDialog
                {
                    Filter = "BCF Files (.bcfzip)|*.bcfzip"
                };
                openFileDlg.ShowDialog();
                // A cancelled dialog leaves FileName empty, so the current archive and state stay
                // as they were.
                if (openFileDlg.FileName == "")
                    return;

                Sel_Index = 0;
                BCFFileName = Path.GetFileName(openFileDlg.FileName);
                BCFDirectory = Path.GetDirectoryName(openFileDlg.FileName);
            }
            else
            {
                if (BCFFileName == "")
                    return;
            }

            bcf = new BCF();
            // The static choice lists go back to their defaults so values from the previous
            // archive do not linger; BCFFillTree refills them from this one.
            InitializeLists();
            string fileName = $"{BCFDirectory}{Path.DirectorySeparatorChar}{BCFFileName}";
            // The hash is taken before parsing so the timer compares against the file exactly as
            // it was read.
            InitHashFile = GetFileHash(fileName);
            using (FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                this.ziparchive = new ZipArchive(stream);
                // Entries are grouped into topics by their guid folder in archive order. A new
                // Topic starts whenever the folder differs from the previous entry's, and the
                // finished one is added to bcf.Topics. For example, entries A/markup.bcf,
                // A/snapshot.png, B/markup.bcf make two topics, the first with one snapshot.
                // Entries of one folder must therefore be adjacent, or the folder yields more than
                // one Topic.
                foreach (var zippedfile in ziparchive.Entries)
                {
                    var ext = Path.GetExtension(zippedfile.FullName).ToLowerInvariant();
                    switch (ext)
                    {
                        case ".bcfp":
                            bcf.Project = new ProjectXMLFile(XDocument.Load(zippedfile.Open()));
                            break;
                        case ".version":
                            bcf.Version = new VersionXMLFile(XDocument.Load(zippedfile.Open()));
                            break;
                        // The markup file supplies the topic's title, dates, header files and
                        // comments that the tree and panes read.
                        case ".bcf": //XMLFile Markup
                            if (zippedfile.ExtractGuidFolderName() != guid_Topic)
                            {
                                if (topic != null)
                                    bcf.Topics.Add(topic);
                                guid_Topic = zippedfile.ExtractGuidFolderName();
                                topic = new Topic();
                            }
                            topic.Markup = new MarkupXMLFile(XDocument.Load(zippedfile.Open()));
                            break;
                        // Viewpoint files only open or continue a topic group; their contents are
                        // not read.
                        case ".bcfv": //XMLFile Visualization
                            if (zippedfile.ExtractGuidFolderName() != guid_Topic)
                            {
                                if (topic != null)
                                    bcf.Topics.Add(topic);
                                guid_Topic = zippedfile.ExtractGuidFolderName();
                                topic = new Topic();
                            }
                            break;
                        // Image bytes are copied out whole and keyed by the full entry path, so
                        // the snapshot list and its order match the archive.
                        case ".png":
                        case ".jpg":
                            if (zippedfile.ExtractGuidFolderName() != guid_Topic)
                            {
                                if (topic != null)
                                    bcf.Topics.Add(topic);
                                guid_Topic = zippedfile.ExtractGuidFolderName();
                                topic = new Topic();
                            }
                            using (var ms = new MemoryStream())
                            {
                                zippedfile.Open().CopyTo(ms);
                                topic.Snapshots.Add(new KeyValuePair<string, byte[]>(zippedfile.FullName, ms.ToArray()));
                            }
                            break;
                        default:
                            break;
                    }
                }
            }
            // The last group has no following folder change to close it, so it is added here.
            if (topic != null)
                bcf.Topics.Add(topic);
            this.left_arrow.Visibility = Visibility.Hidden;
            this.right_arrow.Visibility = Visibility.Hidden;
            this.tb_Imgnumber.Visibility = Visibility.Hidden;
            BCFFillTree();
            this.reload_timer.Start();
            im_reload.Source = new BitmapImage(new Uri("/img/reload_gris.png", UriKind.RelativeOrAbsolute));
        }

        /// <summary>
        /// Rebuilds the topic tree from bcf, applies the recent-activity highlight and reselects
        /// the item at Sel_Index. It also adds every author, status, type, priority and header file
        /// name it meets to the static choice lists. Both rich text panes are cleared because the
        /// selection change that follows repaints them.
        /// </summary>
        private void BCFFillTree()
        {
            if (bcf == null)
                return;

            this.rtb_topic.Document.Blocks.Clear();
            this.rtb_comments.Document.Blocks.Clear();

            string HeadTreeName = "";
            // The root shows "ProjectId - Name" when the project file has a name; otherwise it
            // shows the archive file name without extension.
            if (bcf.Project != null && bcf.Project.Project != null && bcf.Project.Project.Name != "")
                HeadTreeName = $"{bcf.Project.Project.ProjectId} - {bcf.Project.Project.Name}";
            else
                HeadTreeName = Path.GetFileNameWithoutExtension(BCFFileName);

            this.tv_TopicsTree.Items.Clear();
            TreeViewItem tvi_Project = new TreeViewItem
            {
                Header = HeadTreeName,
                IsExpanded = true,
                FontWeight = FontWeights.Bold,
                ToolTip = HeadTreeName
            };
            tv_TopicsTree.Items.Add(tvi_Project);
            // Running pre-order counter shared by topics, comments and replies;
            // ComputeSelectedIndex counts in the same order. For a topic with comments c1 (reply
            // r1) and c2, followed by a second topic, the numbers are 0, 1, 2, 3, 4.
            int i = 0;
            foreach (var topic in bcf.Topics)
            {
                // CreationDate is cast to DateTime here, so every topic needs a creation date for
                // the tree to build.
                string dateTopic = ((DateTime)topic.Markup.Topic.CreationDate).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
                TreeViewItem tvi_Topic = new TreeViewItem
                {
                    Header = $"{dateTopic} - {topic.Markup.Topic.Title}",
                    DataContext = topic,
                    IsExpanded = true,
                    Tag = "IsTopic",
                    FontWeight = FontWeights.Bold,
                    ToolTip = topic.Markup.Topic.Title
                };
                tvi_Project.Items.Add(tvi_Topic);

                if (this.Lapse_From != null)
                {
                    if ((topic.Markup.Topic.CreationDate >= Lapse_From) || (topic.Markup.Topic.ModifiedDate >= Lapse_From))
                        tvi_Topic.Background = Brushes.Yellow;
                }
                // current_topic_gui gets a fresh random Guid before selecting, so the
                // SelectedItemChanged handler sees a different topic and redraws the topic pane
                // and snapshots even when the same topic stays selected.
                if (i++ == Sel_Index)
                {
                    this.current_topic_gui = Guid.NewGuid();
                    tvi_Topic.IsSelected = true;
                }

                // Contains keeps each list free of duplicates, and the Trim check keeps blank
                // values out. These fields are dereferenced, so a null value stops the rebuild.
                if (!list_users.Contains(topic.Markup.Topic.CreationAuthor) && topic.Markup.Topic.CreationAuthor.Trim() != "")
                    list_users.Add(topic.Markup.Topic.CreationAuthor);
                if (!list_users.Contains(topic.Markup.Topic.ModifiedAuthor) && topic.Markup.Topic.ModifiedAuthor.Trim() != "")
                    list_users.Add(topic.Markup.Topic.ModifiedAuthor);
                if (!list_users.Contains(topic.Markup.Topic.AssignedTo) && topic.Markup.Topic.AssignedTo.Trim() != "")
                    list_users.Add(topic.Markup.Topic.AssignedTo);

                if (!list_status.Contains(topic.Markup.Topic.TopicStatus) && topic.Markup.Topic.TopicStatus.Trim() != "")
                    list_status.Add(topic.Markup.Topic.TopicStatus);
                if (!list_type.Contains(topic.Markup.Topic.TopicType) && topic.Markup.Topic.TopicType.Trim() != "")
                    list_type.Add(topic.Markup.Topic.TopicType);
                if (!list_priorities.Contains(topic.Markup.Topic.Priority) && topic.Markup.Topic.Priority.Trim() != "")
                    list_priorities.Add(topic.Markup.Topic.Priority);

                if (topic.Markup.Header != null)
                    foreach (var file in topic.Markup.Header.Files)
                        if (!list_IFC_Files.Contains(file.Filename) && file.Filename.Trim() != "")
                            list_IFC_Files.Add(file.Filename);

                // Only top-level comments become direct children of the topic; replies are nested
                // under the comment whose Guid matches their ReplyToComment.ID. Replies to replies
                // get no node of their own.
                foreach (BCFComment comment in from x in topic.Markup.Comments
                                               where x.ReplyToComment == null
                                               select x)
                {
                    string dateComment = comment.Date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
                    TreeViewItem tvi_Comment = new TreeViewItem
                    {
                        Header = $"{dateComment} - {comment.Comment.Replace("\n", " ").Replace("\r", " ")}",
                        DataContext = comment,
                        Tag = "IsComment",
                        FontWeight = FontWeights.Normal,
                        ToolTip = comment.Comment
                    };
                    tvi_Topic.Items.Add(tvi_Comment);
                    if (this.Lapse_From != null)
                    {
                        if ((comment.Date >= Lapse_From) || (comment.ModifiedDate >= Lapse_From))
                        {
                            tvi_Comment.IsExpanded = true;
                            tvi_Comment.Background = Brushes.Yellow;
                        }
                    }
                    if (i++ == Sel_Index)
                    {
                        this.current_topic_gui = Guid.NewGuid();
                        tvi_Comment.IsSelected = true;
                    }
                    foreach (BCFComment reply in from x in topic.Markup.Comments
                                                 where x.ReplyToComment != null && x.ReplyToComment.ID == comment.Guid
                                                 select x)
                    {
                        TreeViewItem tvi_Reply = new TreeViewItem
                        {
                            Header = $"{dateComment} - {reply.Comment.Replace("\n", " ").Replace("\r", " ")}",
                            DataContext = reply,
                            Tag = "IsReply"
                        };
                        tvi_Comment.Items.Add(tvi_Reply);

                        if (i++ == Sel_Index)
                        {
                            this.current_topic_gui = Guid.NewGuid();
                            tvi_Reply.IsSelected = true;
                        }

                        if (this.Lapse_From != null)
                        {
                            if ((reply.Date >= Lapse_From) || (reply.ModifiedDate >= Lapse_From))
                            {
                                tvi_Reply.IsExpanded = true;
                                tvi_Reply.Background = Brushes.Yellow;
                            }
                        }
                    }
                    // Comment authors and statuses are collected after the replies are drawn.
                    // Replies add nothing to the lists here.
                    if (!list_users.Contains(comment.Author) && comment.Author.Trim() != "")
                        list_users.Add(comment.Author);
                    if ((comment.ModifiedAuthor != null) && !list_users.Contains(comment.ModifiedAuthor) && comment.ModifiedAuthor.Trim() != "")
                        list_users.Add(comment.ModifiedAuthor);

                    if (!list_status.Contains(comment.Status) && comment.Status.Trim() != "")
                        list_status.Add(comment.Status);
                    if (!list_status.Contains(comment.VerbalStatus) && comment.VerbalStatus.Trim() != "")
                        list_status.Add(comment.VerbalStatus);
                }
            }
            // Focus goes back to the tree so the reselected item is active for the keyboard.
            tv_TopicsTree.Focus();
        }

        /// <summary>
        /// Renders the details for the selected node. The topic pane and snapshot list are rebuilt
        /// only when the node belongs to a different topic than current_topic_gui. The comment pane
        /// is always redrawn: the whole thread for a topic, a comment with its replies, or a single
        /// reply.
        /// </summary>
        private void tv_TopicsTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (this.tv_TopicsTree.Items.Count == 0) return;
            this.rtb_comments.Document.Blocks.Clear();
            this.img_In_Dialog.Source = null;

            // The project root and cleared selections have no DataContext, so they reset the panes
            // instead of rendering.
            if (!(e.NewValue is TreeViewItem SelectedItem))
            {
                Clean_Displays();
                return;
            }
            else
            {
                if (SelectedItem.DataContext == null)
                {
                    Clean_Displays();
                    return;
                }

                // Recording the position here lets BCFFillTree put the selection back after any
                // rebuild.
                this.Sel_Index = ComputeSelectedIndex();
                this.Cursor = Cursors.Wait;
                TreeViewItem TopTopic = SelectedItem;
                TopTopic = SelectedItem;
                // Climbs from a comment (one level) or reply (two levels) to its topic node, which
                // carries the Topic in DataContext.
                while (TopTopic.Tag.ToString() != "IsTopic")
                    TopTopic = (TreeViewItem)TopTopic.Parent;
                Topic CurrentTopic = (Topic)TopTopic.DataContext;
                BCFTopic BCFTopic = CurrentTopic.Markup.Topic;

                // A new topic reloads LImages from its snapshots. Imageindex becomes 0, or -1 when
                // there are none, and the arrows and counter appear only when there are two or
                // more images. When the topic is unchanged, the image the user paged to stays on
                // screen.
                if (this.current_topic_gui != BCFTopic.Guid)
                {
                    List<KeyValuePair<string, byte[]>> Snapshots = CurrentTopic.Snapshots;
                    LImages.Clear();
                    this.Imageindex = -1;
                    left_arrow.Visibility = Visibility.Hidden;
                    right_arrow.Visibility = Visibility.Hidden;
                    tb_Imgnumber.Visibility = Visibility.Hidden;
                    if (Snapshots.Count > 1)
                    {
                        left_arrow.Visibility = Visibility.Visible;
                        right_arrow.Visibility = Visibility.Visible;
                        tb_Imgnumber.Visibility = Visibility.Visible;
                    }
                    if (Snapshots.Count > 0)
                    {
                        foreach (var image in Snapshots)
                        {
                            this.LImages.Add(image.Key, image.Value);
                        }
                        this.Imageindex = 0;
                        this.tb_Imgnumber.Text = "Image " + (Imageindex + 1).ToString() + "/" + LImages.Count().ToString();
                    }
                }
                // Imageindex is -1 when the topic has no snapshots, which skips the display.
                if (Imageindex >= 0)
                {
                    if (LImages.ElementAt(Imageindex).Value != null)
                    {
                        this.img_In_Dialog.Source = ByteToBitmap(LImages.ElementAt(Imageindex).Value);
                    }
                }
                this.img_In_Dialog.HorizontalAlignment = HorizontalAlignment.Stretch;

                Paragraph Title;
                Paragraph Parag1;

                // The same topic-change test as above; staying within one topic keeps the topic
                // pane as it is.
                if (this.current_topic_gui != BCFTopic.Guid)
                {
                    this.rtb_topic.Document.Blocks.Clear();
                    this.rtb_topic.IsDocumentEnabled = true;
                    Title = new Paragraph();
                    if (BCFTopic.Title != null)
                    {
                        Title.Inlines.Add(BCFTopic.Title);
                        Title.Background = Brushes.Green;
                        Title.Foreground = Brushes.White;
                        Title.FontSize = 14;
                        Title.LineHeight = 23;
                        Title.FontWeight = FontWeights.DemiBold;
                        Title.TextAlignment = TextAlignment.Center;
                        Title.BorderBrush = Brushes.Green;
                        Title.BorderThickness = new Thickness(2, 2, 2, 2);
                    }
                    Title.Margin = new Thickness(0);
                    this.rtb_topic.Document.Blocks.Add(Title);

                    BCFHeader BCFHeader = CurrentTopic.Markup.Header;
                    Parag1 = new Paragraph();
                    Parag1.Inlines.Add((BCFTopic.Description != null ? $"{BCFTopic.Description}" : "") + "\n");
                    if (BCFHeader?.Files != null)
                        if (BCFHeader.Files.Count() > 0)
                            foreach (var file in BCFHeader.Files)
                            {
                                Parag1.Inlines.Add("File:\t\t" + file.Filename + "\n");
                            }

                    Parag1.Inlines.Add("Assigned To:\t" + (BCFTopic.AssignedTo != null ? $"{BCFTopic.AssignedTo}" : "") + "\n");
                    Parag1.Inlines.Add("Priority:\t\t" + (BCFTopic.Priority != null ? $"{BCFTopic.Priority}" : "") + "\n");
                    Parag1.Inlines.Add("Topic Type:\t" + (BCFTopic.TopicType != null ? $"{BCFTopic.TopicType}" : "") + "\n");
                    Parag1.Inlines.Add("Topic Status:\t" + (BCFTopic.TopicStatus != null ? $"{BCFTopic.TopicStatus}" : "") + "\n");

                    Parag1.Inlines.Add("Creation Author:\t" + (BCFTopic.CreationAuthor != null ? $"{BCFTopic.CreationAuthor}" : "") + "\n");
                    Parag1.Inlines.Add("Creation Date:\t" + (BCFTopic.CreationDate != null ? $"{BCFTopic.CreationDate}" : "") + "\n");
                    Parag1.Inlines.Add("Modific. Author:\t" + (BCFTopic.ModifiedAuthor != null ? $"{BCFTopic.ModifiedAuthor}" : "") + "\n");
                    Parag1.Inlines.Add("Modific. Date:\t" + (BCFTopic.ModifiedDate != null ? $"{BCFTopic.ModifiedDate}" : "") + "\n");
                    // new Uri with one argument accepts only absolute URIs. A relative
                    // ReferenceLink throws, is reported, and is set to null on the model, so the
                    // next save writes it without the link.
                    try
                    {
                        if (BCFTopic.ReferenceLink != null && BCFTopic.ReferenceLink != "")
                        {
                            Parag1.Inlines.Add("ReferenceLink:\t");
                            Hyperlink link = new Hyperlink() { IsEnabled = true };
                            link.Inlines.Add(BCFTopic.ReferenceLink);
                            link.NavigateUri = new Uri(BCFTopic.ReferenceLink);
                            link.Click += new RoutedEventHandler(this.link_Click);
                            Parag1.Inlines.Add(link);
                            Parag1.Inlines.Add("\n");
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message, "Reference Link error", MessageBoxButton.OK, MessageBoxImage.Error);
                        BCFTopic.ReferenceLink = null;
                    }
                    if (BCFTopic.DocumentReferences != null)
                    {
                        int pos = 1;
                        foreach (var item in BCFTopic.DocumentReferences)
                        {
                            Parag1.Inlines.Add("Document " + (pos++).ToString() + ":\t");
                            Hyperlink link = new Hyperlink() { IsEnabled = true };
                            link.Inlines.Add(item.Description);
                            // References that are not absolute URIs are kept as relative Uris;
                            // link_Click resolves those against entries inside the archive.
                            try
                            {
                                link.NavigateUri = new Uri(item.ReferencedDocument);
                            }
                            catch
                            {
                                link.NavigateUri = new Uri(item.ReferencedDocument, UriKind.Relative);
                            }
                            link.Click += new RoutedEventHandler(this.link_Click);
                            Parag1.Inlines.Add(link);
                            Parag1.Inlines.Add("\n");
                        }
                    }
                    if (BCFTopic.BimSnippet != null)
                    {
                        Parag1.Inlines.Add($"BimSnippet Type:\t{BCFTopic.BimSnippet.SnippetType}\n");
                        if (BCFTopic.BimSnippet.ReferenceSchema != null)
                        {
                            Parag1.Inlines.Add("BimSnippet Sch:\t");
                            Hyperlink link = new Hyperlink() { IsEnabled = true };
                            link.Inlines.Add(BCFTopic.BimSnippet.ReferenceSchema);
                            try
                            {
                                link.NavigateUri = new Uri(BCFTopic.BimSnippet.ReferenceSchema);
                            }
                            catch
                            {
                                link.NavigateUri = new Uri(BCFTopic.BimSnippet.ReferenceSchema, UriKind.Relative);
                            }
                            link.Click += new RoutedEventHandler(this.link_Click);
                            Parag1.Inlines.Add(link);
                            Parag1.Inlines.Add("\n");
                        }
                        if (BCFTopic.BimSnippet.Reference != null)
                        {
                            Parag1.Inlines.Add($"BimSnippet Ref:\t");
                            Hyperlink link = new Hyperlink() { IsEnabled = true };
                            link.Inlines.Add(BCFTopic.BimSnippet.Reference);
                            try
                            {
                                link.NavigateUri = new Uri(BCFTopic.BimSnippet.Reference);
                            }
                            catch
                            {
                                // A relative snippet reference is prefixed with the topic's guid
                                // folder, since snippets are stored beside the markup in that
                                // folder.
                                link.NavigateUri = new Uri(BCFTopic.Guid.ToString() + "/" + BCFTopic.BimSnippet.Reference, UriKind.Relative);
                            }
                            link.Click += new RoutedEventHandler(this.link_Click);
                            Parag1.Inlines.Add(link);
                            Parag1.Inlines.Add("\n");
                        }
                    }
                    Parag1.Margin = new Thickness(0);
                    this.rtb_topic.Document.Blocks.Add(Parag1);
                }
                // Chooses which comments the pane lists: all of the topic's for a topic node, the
                // comment plus its reply children for a comment node, and only the reply itself
                // for a reply node.
                List<BCFComment> Comments = new List<BCFComment>();
                if (SelectedItem.Tag.ToString() == "IsTopic")
                    Comments = CurrentTopic.Markup.Comments;
                else if (SelectedItem.Tag.ToString() == "IsComment")
                {
                    Comments.Add((BCFComment)SelectedItem.DataContext);
                    foreach (TreeViewItem Reply in SelectedItem.Items)
                        Comments.Add((BCFComment)Reply.DataContext);
                }
                else
                    Comments.Add((BCFComment)SelectedItem.DataContext);

                if (SelectedItem.Tag.ToString() != "IsReply")
                {
                    // Top-level comments are drawn as headings with their details, each followed
                    // by its replies, which are indented and shaded differently.
                    foreach (BCFComment comment in from x in Comments
                                                   where x.ReplyToComment == null
                                                   select x)
                    {
                        Paragraph Titc = new Paragraph();
                        Titc.Inlines.Add($"{comment.Comment}");
                        Titc.Background = Brushes.LightGreen;
                        Titc.FontSize = 12;
                        Titc.LineHeight = 16;
                        Titc.FontWeight = FontWeights.DemiBold;
                        Titc.BorderBrush = Brushes.Green;
                        Titc.BorderThickness = new Thickness(2);
                        Titc.Margin = new Thickness(2, 10, 0, 0);
                        if (comment.ReplyToComment != null)
                        {
                            Titc.Background = Brushes.GreenYellow;
                            Titc.Margin = new Thickness(15, 3, 0, 0);
                            Titc.FontWeight = FontWeights.Normal;
                        }
                        this.rtb_comments.Document.Blocks.Add(Titc);

                        Paragraph Parc1 = new Paragraph();
                        Parc1.Inlines.Add($"Author:\t{(comment.Author != null ? $"{comment.Author}" : "")}\n");
                        Parc1.Inlines.Add($"Date:\t{comment.Date.ToString()}\n");
                        Parc1.Inlines.Add($"Status:\t{(comment.Status != null ? $"{comment.Status}" : "")}\n");
                        Parc1.Inlines.Add($"Modified Author:\t{(comment.ModifiedAuthor != null ? $"{comment.ModifiedAuthor}" : "")}\n");
                        Parc1.Inlines.Add($"Modified Date:\t{(comment.ModifiedDate != null ? $"{comment.ModifiedDate}" : "")}\n");
                        Parc1.Inlines.Add($"Verbal Status:\t{(comment.VerbalStatus != null ? $"{comment.VerbalStatus}" : "")}\n");
                        Parc1.Inlines.Add($"Viewp.:\t{(comment.Viewpoint != null ? $"{comment.Viewpoint.ID}" : "")}");
                        if (comment.ReplyToComment != null)
                        {
                            Parc1.Margin = new Thickness(25, 0, 0, 0);
                        }
                        else
                            Parc1.Margin = new Thickness(3, 0, 0, 0);
                        this.rtb_comments.Document.Blocks.Add(Parc1);

                        foreach (BCFComment reply in from x in Comments
                                                     where x.ReplyToComment != null && x.ReplyToComment.ID == comment.Guid
                                                     select x)
                        {
                            Titc = new Paragraph();
                            Titc.Inlines.Add($"{reply.Comment}");
                            Titc.Background = Brushes.GreenYellow;
                            Titc.FontSize = 12;
                            Titc.LineHeight = 16;
                            Titc.FontWeight = FontWeights.Normal;
                            Titc.BorderBrush = Brushes.Green;
                            Titc.BorderThickness = new Thickness(2);
                            Titc.Margin = new Thickness(15, 3, 0, 0);
                            this.rtb_comments.Document.Blocks.Add(Titc);

                            Parc1 = new Paragraph();
                            Parc1.Inlines.Add($"Author:\t{(reply.Author != null ? $"{reply.Author}" : "")}\n");
                            Parc1.Inlines.Add($"Date:\t{reply.Date.ToString()}\n");
                            Parc1.Inlines.Add($"Status:\t{(reply.Status != null ? $"{reply.Status}" : "")}\n");
                            Parc1.Inlines.Add($"Modified Author:\t{(reply.ModifiedAuthor != null ? $"{reply.ModifiedAuthor}" : "")}\n");
                            Parc1.Inlines.Add($"Modified Date:\t{(reply.ModifiedDate != null ? $"{reply.ModifiedDate}" : "")}\n");
                            Parc1.Inlines.Add($"Verbal Status:\t{(reply.VerbalStatus != null ? $"{reply.VerbalStatus}" : "")}\n");
                            Parc1.Inlines.Add($"Viewp.:\t{(reply.Viewpoint != null ? $"{reply.Viewpoint.ID}" : "")}");
                            if (reply.ReplyToComment != null)
                            {
                                Parc1.Margin = new Thickness(25, 0, 0, 0);
                            }
                            else
                                Parc1.Margin = new Thickness(3, 0, 0, 0);
                            this.rtb_comments.Document.Blocks.Add(Parc1);
                        }
                    }
                }
                else
                {
                    // A selected reply has no parent in Comments, so it is drawn directly in the
                    // reply style.
                    foreach (BCFComment reply in Comments)
                    {
                        Paragraph Titc = new Paragraph();
                        Titc.Inlines.Add($"{reply.Comment}");
                        Titc.Background = Brushes.GreenYellow;
                        Titc.FontSize = 12;
                        Titc.LineHeight = 16;
                        Titc.FontWeight = FontWeights.Normal;
                        Titc.BorderBrush = Brushes.Green;
                        Titc.BorderThickness = new Thickness(2);
                        Titc.Margin = new Thickness(15, 3, 0, 0);
                        this.rtb_comments.Document.Blocks.Add(Titc);

                        Paragraph Parc1 = new Paragraph();
                        Parc1.Inlines.Add($"Author:\t{(reply.Author != null ? $"{reply.Author}" : "")}\n");
                        Parc1.Inlines.Add($"Date:\t{reply.Date.ToString()}\n");
                        Parc1.Inlines.Add($"Status:\t{(reply.Status != null ? $"{reply.Status}" : "")}\n");
                        Parc1.Inlines.Add($"Modified Author:\t{(reply.ModifiedAuthor != null ? $"{reply.ModifiedAuthor}" : "")}\n");
                        Parc1.Inlines.Add($"Modified Date:\t{(reply.ModifiedDate != null ? $"{reply.ModifiedDate}" : "")}\n");
                        Parc1.Inlines.Add($"Verbal Status:\t{(reply.VerbalStatus != null ? $"{reply.VerbalStatus}" : "")}\n");
                        Parc1.Inlines.Add($"Viewp.:\t{(reply.Viewpoint != null ? $"{reply.Viewpoint.ID}" : "")}");
                        Parc1.Margin = new Thickness(25, 0, 0, 0);
                        this.rtb_comments.Document.Blocks.Add(Parc1);
                    }
                }
                // Set last, so the next selection within this topic skips the topic pane rebuild.
                this.current_topic_gui = BCFTopic.Guid;
                this.Cursor = Cursors.Arrow;
            }
        }

        /// <summary>
        /// Adds a topic (CommandParameter "ADD") or edits the topic that owns the selected node
        /// through the BCF_Manager_Topic dialog. It then copies the dialog fields into the model,
        /// rebuilds the tree and saves the archive. Editing is allowed only when the current user
        /// name equals the topic's creation author.
        /// </summary>
        private void MenuItem_Manage_Topic_Click(object sender, RoutedEventArgs e)
        {
            if (tv_TopicsTree.Items.Count == 0) return;
            if (bcf == null)
            {
                MessageBox.Show("There's not any BCF file active.\nCreate or Load a BCF file.", "BCF file error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (Smart.Objetos.Variables.BCF_userName == "")
            {
                MessageBox.Show("Username cannot be blank.\nSet a valid username.", "Username error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            bool addTopic = (((MenuItem)sender).CommandParameter.ToString() == "ADD") ? true : false;
            TreeViewItem RootTvi = (TreeViewItem)tv_TopicsTree.Items[0];
            // With nothing selected the root is selected, which triggers the selection handler and
            // clears the panes. The root's DataContext is null.
            if (tv_TopicsTree.SelectedItem == null)
                RootTvi.IsSelected = true;
            var TvContext = ((TreeViewItem)tv_TopicsTree.SelectedItem).DataContext;
            Topic TopicEdit = new Topic();
            BCF_Manager_Topic wBCFTopic = new BCF_Manager_Topic
            {
                Title = (addTopic ? "Lanravio Project New BCF Topic" : "Lanravio Project Edit BCF Topic")
            };
            wBCFTopic.tb_Topic_Creation_Author.IsEnabled = false;
            wBCFTopic.tb_Topic_Creation_Date.IsEnabled = false;

            wBCFTopic.tb_Topic_Modified_Author.IsEnabled = false;
            wBCFTopic.tb_Topic_Modified_Date.IsEnabled = false;

            if (addTopic)
            {
                wBCFTopic.tb_Topic_Title.Text = "";
                wBCFTopic.tb_Topic_File.Text = "";
                wBCFTopic.tb_Topic_AssignedTo.Text = "";
                wBCFTopic.tb_Topic_Priority.Text = "";
                wBCFTopic.tb_Topic_Type.Text = "";
                wBCFTopic.tb_Topic_Status.Text = "";
                wBCFTopic.tb_Topic_Description.Text = "";
                wBCFTopic.tb_Topic_Creation_Author.Text = Smart.Objetos.Variables.BCF_userName;
                wBCFTopic.tb_Topic_Creation_Date.Text = DateTime.Now.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
                wBCFTopic.tb_Topic_Modified_Author.Text = "";
                wBCFTopic.tb_Topic_Modified_Date.Text = "";
                // The new topic is added to bcf.Topics before the dialog opens and removed again
                // if the dialog is cancelled. It starts with one header file entry with an empty
                // name, no comments and a fresh Guid.
                TopicEdit.Markup = new MarkupXMLFile
                {
                    Header = new BCFHeader
                    {
                        Files = new List<BCFFile>()
                        {
                            new BCFFile()
                            {
                                Date = DateTime.Now,
                                Filename = ""
                            }
                        }
                    },
                    Comments = new List<BCFComment>(),
                    Topic = new BCFTopic(Guid.NewGuid(), wBCFTopic.tb_Topic_Title.Text)
                };
                bcf.Topics.Add(TopicEdit);
            }
            else
            {
                string TagSelect = ((TreeViewItem)tv_TopicsTree.SelectedItem).Tag.ToString();
                if (TagSelect == "IsTopic")
                    TopicEdit = (Topic)TvContext;
                else if (TagSelect == "IsComment")
                    TopicEdit = (Topic)((TreeViewItem)((TreeViewItem)tv_TopicsTree.SelectedItem).Parent).DataContext;
                else if (TagSelect == "IsReply")
                    TopicEdit = (Topic)((TreeViewItem)((TreeViewItem)((TreeViewItem)tv_TopicsTree.SelectedItem).Parent).Parent).DataContext;
                if (Smart.Objetos.Variables.BCF_userName != TopicEdit.Markup.Topic.CreationAuthor)
                {
                    MessageBox.Show("The Topic only cam be Modified by the original author.", "Username error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                wBCFTopic.tb_Topic_Title.Text = TopicEdit.Markup.Topic.Title;
                if (TopicEdit.Markup.Header?.Files != null)
                    if (TopicEdit.Markup.Header.Files.Count() > 0)
                        wBCFTopic.tb_Topic_File.Text = TopicEdit.Markup.Header.Files.FirstOrDefault().Filename;
                wBCFTopic.tb_Topic_AssignedTo.Text = TopicEdit.Markup.Topic.AssignedTo;
                wBCFTopic.tb_Topic_Priority.Text = TopicEdit.Markup.Topic.Priority;
                wBCFTopic.tb_Topic_Type.Text = TopicEdit.Markup.Topic.TopicType;
                wBCFTopic.tb_Topic_Status.Text = TopicEdit.Markup.Topic.TopicStatus;

                wBCFTopic.tb_Topic_Description.Text = TopicEdit.Markup.Topic.Description;
                wBCFTopic.tb_Topic_Creation_Author.Text = TopicEdit.Markup.Topic.CreationAuthor;
                if (TopicEdit.Markup.Topic.CreationDate != null)
                    wBCFTopic.tb_Topic_Creation_Date.Text = ((DateTime)TopicEdit.Markup.Topic.CreationDate).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
                else
                    wBCFTopic.tb_Topic_Creation_Date.Text = "";
                wBCFTopic.tb_Topic_Modified_Author.Text = Smart.Objetos.Variables.BCF_userName;
                wBCFTopic.tb_Topic_Modified_Date.Text = DateTime.Now.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
                // The dialog gets decoded copies of LImages, the snapshots of the topic last
                // rendered by the selection handler, which is the selected node's topic.
                wBCFTopic.Limages = new Dictionary<string, BitmapImage>();
                foreach (var item in LImages)
                {
                    wBCFTopic.Limages.Add(item.Key, ByteToBitmap(item.Value));
                }
                wBCFTopic.Fill_Images();
                wBCFTopic.tb_Topic_Link.Text = TopicEdit.Markup.Topic.ReferenceLink;

            }
            // The dialog edits a copy of the document list; the model's list is replaced from that
            // copy only on accept.
            wBCFTopic.temp_list_documents = new List<BCFDocumentReference>(TopicEdit.Markup.Topic.DocumentReferences);
            wBCFTopic.lv_Topic_DocumentReferences.ItemsSource = wBCFTopic.temp_list_documents;
            wBCFTopic.ShowDialog();
            if (wBCFTopic.AcceptTopic == false) { if (addTopic) bcf.Topics.Remove(TopicEdit); return; }
            TopicEdit.Markup.Topic.Title = wBCFTopic.tb_Topic_Title.Text;
            // The header ends up with exactly one file entry, named from the dialog's file box.
            if (TopicEdit.Markup.Header?.Files != null)
                TopicEdit.Markup.Header.Files.Clear();
            else
                TopicEdit.Markup.Header = new BCFHeader();
            var file = new BCFFile() { Filename = wBCFTopic.tb_Topic_File.Text };
            TopicEdit.Markup.Header.Files.Add(file);
            TopicEdit.Markup.Topic.AssignedTo = wBCFTopic.tb_Topic_AssignedTo.Text;
            TopicEdit.Markup.Topic.Priority = wBCFTopic.tb_Topic_Priority.Text;
            TopicEdit.Markup.Topic.TopicType = wBCFTopic.tb_Topic_Type.Text;
            TopicEdit.Markup.Topic.TopicStatus = wBCFTopic.tb_Topic_Status.Text;
            TopicEdit.Markup.Topic.Description = wBCFTopic.tb_Topic_Description.Text;
            TopicEdit.Markup.Topic.CreationAuthor = wBCFTopic.tb_Topic_Creation_Author.Text;
            // The dialog dates are written as dd/MM/yyyy but parsed with the current culture. If
            // parsing fails, the out value is default(DateTime), and that is what gets stored.
            var created = DateTime.TryParse(wBCFTopic.tb_Topic_Creation_Date.Text, out DateTime date);
            TopicEdit.Markup.Topic.CreationDate = date;
            TopicEdit.Markup.Topic.ModifiedAuthor = wBCFTopic.tb_Topic_Modified_Author.Text;
            var modified = DateTime.TryParse(wBCFTopic.tb_Topic_Modified_Date.Text, out DateTime moddate);
            TopicEdit.Markup.Topic.ModifiedDate = moddate;
            TopicEdit.Markup.Topic.DocumentReferences.Clear();
            foreach (BCFDocumentReference item in wBCFTopic.temp_list_documents)
            {
                TopicEdit.Markup.Topic.DocumentReferences.Add(item);
            }
            TopicEdit.Markup.Topic.ReferenceLink = wBCFTopic.tb_Topic_Link.Text.Trim();
            // Viewpoints are rebuilt from scratch, one per dialog image, each with a new Guid and
            // the image's bare file name as both snapshot and viewpoint reference.
            TopicEdit.Markup.Viewpoints = new List<BCFViewpoint>();
            foreach (var img in wBCFTopic.Limages)
            {
                string filename = Path.GetFileName(img.Key);
                var Viewp = new BCFViewpoint(Guid.NewGuid())
                {
                    Snapshot = filename,
                    Viewpoint = filename
                };
                TopicEdit.Markup.Viewpoints.Add(Viewp);
            }
            // Snapshots are re-encoded from the dialog bitmaps by file extension. Only .jpg and
            // .png give bytes; BitmapToByte returns null for any other extension.
            TopicEdit.Snapshots = new List<KeyValuePair<string, byte[]>>();
            foreach (var img in wBCFTopic.Limages)
            {
                string filename = Path.GetFileName(img.Key);
                var bimg = new KeyValuePair<string, byte[]>(filename, BitmapToByte(img.Value, Path.GetExtension(filename)));
                TopicEdit.Snapshots.Add(bimg);
            }
            // The tree is rebuilt with the unchanged Sel_Index, and then the whole archive is
            // rewritten at its current path.
            BCFFillTree();
            string fileName = $"{BCFDirectory}{Path.DirectorySeparatorChar}{BCFFileName}";
            Save_bcfzip(fileName);
        }

        /// <summary>
        /// Adds a comment, edits one, or replies to one, depending on the menu item's
        /// CommandParameter ("ADD", "EDIT", "REPLY"). It works on the topic that owns the selected
        /// node. On accept it stamps the topic, and for a reply the parent comment, with the
        /// current user and time, then rebuilds the tree and saves.
        /// </summary>
        private void MenuItem_Nanage_Comment_Click(object sender, RoutedEventArgs e)
        {
            if (bcf == null)
            {
                MessageBox.Show("There's not any BCF file active.\nCreate or Load a BCF file.", "BCF file error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (Smart.Objetos.Variables.BCF_userName == "")
            {
                MessageBox.Show("Username cannot be blank.\nSet a valid username.", "Username error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            var TvContext = ((TreeViewItem)tv_TopicsTree.SelectedItem).DataContext;
            // The project root carries no DataContext, so no topic or comment can be resolved from
            // it.
            if (TvContext == null)
            {
                MessageBox.Show("There's not any Topic or Comment selected.", "Comment manager error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            string TagSelect = ((TreeViewItem)tv_TopicsTree.SelectedItem).Tag.ToString();

            string type = ((MenuItem)sender).CommandParameter.ToString();
            BCF_Manager_Comment wComment = new BCF_Manager_Comment();
            Topic TopicEdit = new Topic();
            if (TagSelect == "IsTopic")
                TopicEdit = (Topic)((TreeViewItem)tv_TopicsTree.SelectedItem).DataContext;
            else if (TagSelect == "IsComment")
                TopicEdit = (Topic)((TreeViewItem)((TreeViewItem)tv_TopicsTree.SelectedItem).Parent).DataContext;
            else if (TagSelect == "IsReply")
                TopicEdit = (Topic)((TreeViewItem)((TreeViewItem)((TreeViewItem)tv_TopicsTree.SelectedItem).Parent).Parent).DataContext;

            BCFComment BCFComment = null;
            BCFComment BCFCommentref = null;
            if (type == "ADD")
            {
                wComment.Title = "Add Comment";
                // A new top-level comment starts as "Open" with placeholder text and the current
                // user, tied to the topic through both the constructor and the Topic attribute.
                BCFComment = new BCFComment(Guid.NewGuid(), TopicEdit.Markup.Topic.Guid, "Open", DateTime.Now, Smart.Objetos.Variables.BCF_userName, "No Comment")
                {
                    Topic = new AttrIDNode(TopicEdit.Markup.Topic.Guid)
                };
                BCFComment.Comment = "No Comment";
                wComment.tb_Comment_Status.Text = "Open";
                wComment.tb_Comment_Verbal_Status.Text = "No Status";
                wComment.tb_Comment_Author.Text = Smart.Objetos.Variables.BCF_userName;
                wComment.tb_Comment_Author.IsEnabled = false;
                wComment.tb_Comment_Date.Text = DateTime.Now.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
                wComment.tb_Comment_Date.IsEnabled = false;
                wComment.tb_Comment_Modified_Author.Visibility = Visibility.Hidden;
                wComment.tb_Comment_Modified_Date.Visibility = Visibility.Hidden;
            }
            else if (type == "EDIT")
            {
                if (TagSelect == "IsTopic")
                {
                    MessageBox.Show("There's not any Comment/Reply selected.", "Comment/Reply manager error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                BCFComment = (BCFComment)TvContext;
                // Only the comment's original author may edit it. Edits change the existing
                // BCFComment object in place.
                if (Smart.Objetos.Variables.BCF_userName != BCFComment.Author)
                {
                    MessageBox.Show("The Comment/Reply only cam be Modified by the original author.", "Username error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                wComment.Title = (TagSelect == "IsComment") ? "Edit Comment" : "Edit Reply to Comment";
                wComment.tb_Comment_Author.Text = BCFComment.Author;
                wComment.tb_Comment_Author.IsEnabled = false;
                wComment.tb_Comment_Date.Text = BCFComment.Date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
                wComment.tb_Comment_Date.IsEnabled = false;
                wComment.tb_Comment_Modified_Author.Text = Smart.Objetos.Variables.BCF_userName;
                wComment.tb_Comment_Modified_Author.Visibility = Visibility.Visible;
                wComment.tb_Comment_Modified_Date.Text = DateTime.Now.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
                wComment.tb_Comment_Modified_Date.Visibility = Visibility.Visible;
                wComment.tb_Comment_Status.Text = BCFComment.Status;
                wComment.tb_Comment_Verbal_Status.Text = BCFComment.VerbalStatus;
            }
            else if (type == "REPLY")
            {
                // Replies are allowed only on top-level comments, matching the single reply level
                // BCFFillTree draws.
                if (TagSelect != "IsComment")
                {
                    MessageBox.Show("There's not any Comment selected.", "Comment manager error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                wComment.Title = "Reply To Comment";
                BCFCommentref = (BCFComment)((TreeViewItem)tv_TopicsTree.SelectedItem).DataContext;
                // The parent's author passed to the constructor is replaced on accept by the
                // author box, which holds the current user.
                BCFComment = new BCFComment(Guid.NewGuid(), TopicEdit.Markup.Topic.Guid, "", DateTime.Now, BCFCommentref.Author, "Reply to comment")
                {
                    Topic = new AttrIDNode(TopicEdit.Markup.Topic.Guid)
                };
                // ReplyToComment holding the parent's Guid is what BCFFillTree and the comment
                // pane use to nest this reply.
                BCFComment.ReplyToComment = new AttrIDNode(BCFCommentref.Guid);
                wComment.tb_Comment_Author.Text = Smart.Objetos.Variables.BCF_userName;
                wComment.tb_Comment_Author.IsEnabled = false;
                wComment.tb_Comment_Date.Text = DateTime.Now.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
                wComment.tb_Comment_Date.IsEnabled = false;
                wComment.tb_Comment_Modified_Author.Visibility = Visibility.Hidden;
                wComment.tb_Comment_Modified_Date.Visibility = Visibility.Hidden;
                wComment.tb_Comment_Status.Text = "Open";
                wComment.tb_Comment_Verbal_Status.Text = "No Status";
            }

            wComment.tb_Comment.Text = BCFComment.Comment;
            wComment.Owner = this;
            wComment.ShowDialog();
            if (wComment.AcceptTopic)
            {
                BCFComment.Comment = wComment.tb_Comment.Text;
                BCFComment.Status = wComment.tb_Comment_Status.Text;
                BCFComment.VerbalStatus = wComment.tb_Comment_Verbal_Status.Text;
                // Only new comments are appended to the topic's list, and their date is reset to
                // the moment of acceptance. Edited comments are already in the list.
                if (type == "ADD" || type == "REPLY")
                {
                    BCFComment.Author = wComment.tb_Comment_Author.Text;
                    BCFComment.Date = DateTime.Now;
                    TopicEdit.Markup.Comments.Add(BCFComment);
                }

                TopicEdit.Markup.Topic.ModifiedAuthor = Smart.Objetos.Variables.BCF_userName;
                TopicEdit.Markup.Topic.ModifiedDate = DateTime.Now;
                if (type == "REPLY")
                {
                    BCFCommentref.ModifiedAuthor = Smart.Objetos.Variables.BCF_userName;
                    BCFCommentref.ModifiedDate = DateTime.Now;
                }
                // The new reply is appended after the comment's existing replies. Moving Sel_Index
                // one step selects the first reply under the comment, which is the new one only
                // when the comment had no replies before.
                if (type == "REPLY") Sel_Index++;
                BCFFillTree();
                string fileName = $"{BCFDirectory}{Path.DirectorySeparatorChar}{BCFFileName}";
                Save_bcfzip(fileName);
            }
        }

        /// <summary>
        /// Zooms the image about the cursor by 1.1 per wheel notch up and 1/1.1 per notch down,
        /// composing with any earlier zoom; two notches up give a scale of 1.21.
        /// </summary>
        private void img_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            UIElement el = sender as UIElement;
            var position = e.GetPosition(el);
            var dgf = el.RenderTransform as MatrixTransform;
            if (dgf == null)
                dgf = new MatrixTransform();
            var matrix = dgf.Matrix;
            var scale = e.Delta >= 0 ? 1.1 : (1.0 / 1.1);
            matrix.ScaleAtPrepend(scale, scale, position.X, position.Y);
            el.RenderTransform = new MatrixTransform(matrix);
        }

        /// <summary>
        /// The middle button swaps the transform for an empty TranslateTransform, undoing any zoom.
        /// The left button records the drag start and marks the event handled.
        /// </summary>
        private void img_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.MiddleButton == MouseButtonState.Pressed)
                this.img_In_Dialog.RenderTransform = new TranslateTransform();
            else if (e.LeftButton == MouseButtonState.Pressed)
            {
                e.Handled = true;
                StartPoint = e.GetPosition(this.sv_Image);
            }
        }

        /// <summary>
        /// While the left button is held, only the cursor changes to the scroll shape.
        /// </summary>
        private void img_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed)
                return;
            this.Cursor = Cursors.ScrollAll;
        }

        private void img_MouseUp(object sender, MouseButtonEventArgs e)
        {
            this.StartPoint.X = 0;
            this.StartPoint.Y = 0;
            this.Cursor = Cursors.Arrow;
        }

        /// <summary>
        /// Steps back through the snapshots and wraps to the last one; with three images, index 0
        /// goes to 2.
        /// </summary>
        private void Img_Left_MouseDown(object sender, RoutedEventArgs e)
        {
            if (LImages.Count() == 0) return;
            Imageindex = (Imageindex > 0 ? Imageindex - 1 : LImages.Count() - 1);
            this.img_In_Dialog.Source = ByteToBitmap(LImages.ElementAt(Imageindex).Value);
            this.tb_Imgnumber.Text = "Image " + (Imageindex + 1).ToString() + "/" + LImages.Count().ToString();
        }

        /// <summary>
        /// Steps forward and wraps to the first image; with three images, index 2 goes to 0.
        /// </summary>
        private void Img_Right_MouseDown(object sender, RoutedEventArgs e)
        {
            if (LImages.Count() == 0) return;
            Imageindex = (Imageindex < LImages.Count() - 1 ? Imageindex + 1 : 0);
            this.img_In_Dialog.Source = ByteToBitmap(LImages.ElementAt(Imageindex).Value);
            this.tb_Imgnumber.Text = "Image " + (Imageindex + 1).ToString() + "/" + LImages.Count().ToString();
        }

        /// <summary>
        /// Creates an empty archive for a new project. The file is named after the project ID and
        /// placed in a folder the user picks, and an existing file is overwritten only after
        /// confirmation. The file is written immediately so it exists on disk for later saves, the
        /// timer and reload.
        /// </summary>
        private void MenuItem_New_Click(object sender, RoutedEventArgs e)
        {
            BCF_Manager_New wNew = new BCF_Manager_New();
            wNew.tb_Project_ID.Text = "Project ID";
            wNew.tb_Project_Name.Text = "Project Name";
            wNew.tb_Extension_Schema.Text = "";
            wNew.ShowDialog();
            if (wNew.AcceptBCF == false) return;
            var fldbro = new System.Windows.Forms.FolderBrowserDialog()
            {
                SelectedPath = BCFDirectory,
                Description = "Select the folder to store the new BCF file.\nIt's recommended to select a folder from the team's CDE (Common Data Environment)."
            };
            if (fldbro.ShowDialog() == System.Windows.Forms.DialogResult.Cancel)
                return;
            if (File.Exists($"{fldbro.SelectedPath}{Path.DirectorySeparatorChar}{wNew.tb_Project_ID.Text}.bcfzip"))
            {
                if (MessageBox.Show("A BCF file with that name already exists in the selected folder.\nDo you want to overwrite it?", "BCF manager New", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No)
                    return;
            }

            BCFFileName = wNew.tb_Project_ID.Text + ".bcfzip";
            BCFDirectory = fldbro.SelectedPath;
            // The new model has project name and ID from the dialog, BCF version "2.0" and no
            // topics.
            bcf = new BCF()
            {
                Project = new ProjectXMLFile()
                {
                    Project = new BCFProject
                    {
                        Name = wNew.tb_Project_Name.Text,
                        ProjectId = wNew.tb_Project_ID.Text
                    }
                },
                Version = new VersionXMLFile("2.0"),
                Topics = new List<Topic>()
            };
            this.tv_TopicsTree.Items.Clear();
            this.img_In_Dialog.Source = null;
            this.rtb_topic.Document.Blocks.Clear();
            this.rtb_comments.Document.Blocks.Clear();
            this.left_arrow.Visibility = Visibility.Hidden;
            this.right_arrow.Visibility = Visibility.Hidden;
            this.tb_Imgnumber.Visibility = Visibility.Hidden;
            Sel_Index = 0;
            // With no topics, the rebuilt tree holds only the project root.
            BCFFillTree();
            string fileName = $"{BCFDirectory}{Path.DirectorySeparatorChar}{BCFFileName}";
            Save_bcfzip(fileName);
        }

        private void MenuItem_Open_Click(object sender, RoutedEventArgs e)
        {
            // If the dialog is cancelled, BCFFileName is unchanged and the title shows the
            // previous archive's name.
            BCFReadFile();
            this.Title = "Lanravio Project BCF Manager: " + Path.GetFileNameWithoutExtension(BCFFileName);
        }

        /// <summary>
        /// Writes the serialized model to filename, replacing any existing file. It then reopens
        /// the archive to add each external document whose path is local, neither starting with
        /// "http" nor "../", as a root-level entry named by its file name. The hash is refreshed
        /// last so the timer does not treat this save as an outside change. Errors are shown and
        /// rethrown.
        /// </summary>
        private void Save_bcfzip(string filename)
        {
            try
            {
                using (FileStream resultStream = File.Create(filename))
                {
                    bcf.Serialize().CopyTo(resultStream);
                    resultStream.Close();
                }
                using (ZipArchive file = ZipFile.Open(filename, ZipArchiveMode.Update))
                {
                    foreach (var topic in bcf.Topics)
                    {
                        foreach (var ls in topic.Markup.Topic.DocumentReferences)
                        {
                            var rd = ls.ReferencedDocument;
                            if (ls.IsExternal && !rd.StartsWith("http") && !rd.StartsWith("../"))
                            {
                                FileInfo fi = new FileInfo(ls.ReferencedDocument);
                                // Storing documents under their bare file name at the archive root
                                // is what lets link_Click find them by that name.
                                file.CreateEntryFromFile(fi.FullName, fi.Name);
                            }
                        }
                    }
                }
                this.InitHashFile = GetFileHash(filename);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "BCF file saving Error.", MessageBoxButton.OK, MessageBoxImage.Error);
                throw;
            }
        }
        /// <summary>
        /// Saves a copy under a new name chosen by the user. The name and folder are switched
        /// before writing, so later saves, reloads and the timer follow the new file.
        /// </summary>
        private void MenuItem_SaveAs_bcfzip_Click(object sender, RoutedEventArgs e)
        {
            if (bcf == null)
            {
                MessageBox.Show("There's not any BCF file active.\nCreate or Load a BCF file.", "BCF file error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            var saveFileDlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "BCF Files (.bcfzip)|*.bcfzip",
                FileName = Path.GetFileName(BCFFileName)
            };
            if (saveFileDlg.ShowDialog() == false)
                return;
            string filename = saveFileDlg.FileName;
            try
            {
                BCFFileName = Path.GetFileName(filename);
                BCFDirectory = Path.GetDirectoryName(filename);
                Save_bcfzip(filename);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "BCF file saving Error.", MessageBoxButton.OK, MessageBoxImage.Error);
                throw;
            }
        }

        /// <summary>
        /// Exports the whole model to a .docx report through BCF_Report_Word; the cursor is
        /// restored before the error is shown.
        /// </summary>
        private void MenuItem_SaveAs_MSWord_Click(object sender, RoutedEventArgs e)
        {
            if (bcf == null)
            {
                MessageBox.Show("There's not any BCF file active.\nCreate or Load a BCF file.", "BCF file error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            var saveFileDlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "MS Word Files (.docx)|*.docx"
            };
            if (saveFileDlg.ShowDialog() == false)
                return;
            string filename = saveFileDlg.FileName;
            try
            {
                BCF_Report_Word.CreateBCFReport(bcf, filename);
            }
            catch (Exception ex)
            {
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
                MessageBox.Show(ex.Message, "MS Word File saving Error.", MessageBoxButton.OK, MessageBoxImage.Error);
                throw;
            }
        }

        /// <summary>
        /// Resets the shared choice lists: 10 statuses, 14 topic types and 6 priorities as
        /// defaults, with users and model file names empty until BCFFillTree fills them from the
        /// archive.
        /// </summary>
        private void InitializeLists()
        {
            list_users = new List<string>();
            list_status = new List<string>()
            {
                "New",
                "Open",
                "Closed",
                "Done",
                "In Progress",
                "Doing",
                "Waiting",
                "Completed",
                "Needs Review",
                "Not Approved"
            };
            list_type = new List<string>()
            {
                "Undefined",
                "Comment",
                "Issue",
                "Request",
                "Fault",
                "Inquiry",
                "Solution",
                "Remark",
                "Clash",
                "Commissioning",
                "Coordination",
                "Design",
                "Assembly Code",
                "Quantity Property"
            };
            list_priorities = new List<string>()
            {
                "Highest",
                "Critical",
                "High",
                "Medium",
                "Low",
                "Lowest"
            };
            list_IFC_Files = new List<string>();
        }

        /// <summary>
        /// OnLoad caching makes EndInit read all the bytes, so the MemoryStream can be disposed
        /// here. Freezing makes the bitmap read-only and usable from other threads.
        /// </summary>
        private BitmapImage ByteToBitmap(byte[] byteimage)
        {
            BitmapImage bitmapimage = new BitmapImage();
            using (var ms = new MemoryStream(byteimage))
            {
                bitmapimage.BeginInit();
                bitmapimage.StreamSource = ms;
                bitmapimage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapimage.EndInit();
                bitmapimage.Freeze();
            }
            return bitmapimage;
        }
        /// <summary>
        /// Re-encodes a bitmap as JPEG or PNG according to the extension, compared in lower case so
        /// ".JPG" also matches. Any other extension, or a bitmap that is not a BitmapSource,
        /// returns null.
        /// </summary>
        private byte[] BitmapToByte(BitmapImage bitmapimage, string format)
        {
            byte[] data = null;
            BitmapSource bmpSrc = bitmapimage as BitmapSource;

            if (format.ToLower() == ".jpg")
            {
                var encoder = new JpegBitmapEncoder();
                if (bmpSrc != null)
                {
                    encoder.Frames.Add(BitmapFrame.Create(bmpSrc));
                    using (var ms = new MemoryStream())
                    {
                        encoder.Save(ms);
                        data = ms.ToArray();
                    }
                }
            }
            else if (format.ToLower() == ".png")
            {
                var encoder = new PngBitmapEncoder();
                if (bmpSrc != null)
                {
                    encoder.Frames.Add(BitmapFrame.Create(bmpSrc));
                    using (var ms = new MemoryStream())
                    {
                        encoder.Save(ms);
                        data = ms.ToArray();
                    }
                }
            }
            return data;
        }

        /// <summary>
        /// Clears the topic pane and image controls. It sets current_topic_gui to the empty Guid so
        /// the next topic selection counts as a change and is fully redrawn.
        /// </summary>
        private void Clean_Displays()
        {
            this.rtb_topic.Document.Blocks.Clear();
            this.left_arrow.Visibility = Visibility.Hidden;
            this.right_arrow.Visibility = Visibility.Hidden;
            this.tb_Imgnumber.Visibility = Visibility.Hidden;
            this.current_topic_gui = new Guid();
        }

        /// <summary>
        /// Returns the pre-order position of the selected node, numbered the same way as in
        /// BCFFillTree, starting from index + 1. When no topic, comment or reply is selected, the
        /// loops run to the end and the result is the position of the last node. An empty tree
        /// returns -1.
        /// </summary>
        private int ComputeSelectedIndex(int index = -1)
        {
            bool found = false;
            if (tv_TopicsTree.Items.Count == 0)
                return -1;
            foreach (TreeViewItem Topic in ((TreeViewItem)this.tv_TopicsTree.Items[0]).Items)
            {
                index++;
                // A selected topic leaves the outer loop directly, so found is only needed for the
                // inner levels.
                if (Topic.IsSelected)
                    break;
                foreach (TreeViewItem Comment in Topic.Items)
                {
                    index++;
                    if (Comment.IsSelected)
                    {
                        found = true;
                        break;
                    }
                    foreach (TreeViewItem Reply in Comment.Items)
                    {
                        index++;
                        if (Reply.IsSelected)
                        {
                            found = true;
                            break;
                        }
                    }
                    if (found)
                        break;
                }
                if (found)
                    break;
            }
            return index;
        }

        /// <summary>
        /// Opens a reference. "http" links go to the shell. Anything else is treated as a document
        /// stored in the active archive: it is looked up by its bare file name, extracted over a
        /// fixed "tempfile" name with the same extension in the app data folder, and started from
        /// there.
        /// </summary>
        protected void link_Click(object sender, RoutedEventArgs e)
        {
            if (((System.Windows.Documents.Hyperlink)sender).NavigateUri == null)
                return;
            string uri_navigation = ((System.Windows.Documents.Hyperlink)sender).NavigateUri.ToString();
            try
            {
                if (uri_navigation.StartsWith("http"))
                    System.Diagnostics.Process.Start(((System.Windows.Documents.Hyperlink)sender).NavigateUri.AbsoluteUri);
                else
                {
                    string fileName = ((System.Windows.Documents.Hyperlink)sender).NavigateUri.ToString();
                    string doc = Path.GetFileName(fileName);
                    string fn = "tempfile" + Path.GetExtension(doc);
                    using (FileStream FS = new FileStream($"{BCFDirectory}{Path.DirectorySeparatorChar}{BCFFileName}", FileMode.Open))
                    using (ZipArchive zip = new ZipArchive(FS, ZipArchiveMode.Read))
                    {
                        string path = Smart.Objetos.Variables.AppDataFolder + @"Smart\";
                        string sfn = path + fn;
                        if (!System.IO.Directory.Exists(path))
                            System.IO.Directory.CreateDirectory(path);
                        // GetEntry matches the full entry path, so only documents at the archive
                        // root are found. A missing entry returns null, and the resulting
                        // exception is reported by the catch below.
                        zip.GetEntry(doc).ExtractToFile(sfn, true);
                        using (System.Diagnostics.Process process = new System.Diagnostics.Process())
                        {
                            process.StartInfo.FileName = sfn;
                            process.Start();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error Openning Link.");
            }
        }

        /// <summary>
        /// Sets the highlight range from the menu item's CommandParameter: DAY is today, WEEK goes
        /// back 7 days, MONTH 30, and NONE turns highlighting off. The chosen menu item and button
        /// turn red. An unknown value leaves Lapse_From unchanged with every label black.
        /// </summary>
        private void bt_TimeLapse_Click(object sender, RoutedEventArgs e)
        {
            string value = "";
            if (sender == null)
                value = "DAY";
            else
                value = ((MenuItem)sender).CommandParameter.ToString();
            this.cm_today.Foreground = Brushes.Black;
            this.cm_week.Foreground = Brushes.Black;
            this.cm_month.Foreground = Brushes.Black;
            this.cm_none.Foreground = Brushes.Black;
            this.bt_Show_Today.Foreground = Brushes.Black;
            this.bt_Show_Week.Foreground = Brushes.Black;
            this.bt_Show_Month.Foreground = Brushes.Black;
            this.bt_Show_None.Foreground = Brushes.Black;
            if (value == "DAY")
            {
                this.Lapse_From = DateTime.Today;
                this.cm_today.Foreground = Brushes.Red;
                this.bt_Show_Today.Foreground = Brushes.Red;
            }
            else if (value == "WEEK")
            {
                this.Lapse_From = DateTime.Today.AddDays(-7);
                this.cm_week.Foreground = Brushes.Red;
                this.bt_Show_Week.Foreground = Brushes.Red;
            }
            else if (value == "MONTH")
            {
                this.Lapse_From = DateTime.Today.AddDays(-30);
                this.cm_month.Foreground = Brushes.Red;
                this.bt_Show_Month.Foreground = Brushes.Red;
            }
            else if (value == "NONE")
            {
                this.Lapse_From = null;
                this.cm_none.Foreground = Brushes.Red;
                this.bt_Show_None.Foreground = Brushes.Red;
            }
            // Only user clicks rebuild the tree. Sel_Index -1 matches no counter value, so no item
            // is reselected afterwards.
            if (sender != null)
            {
                this.Sel_Index = -1;
                BCFFillTree();
            }
        }

        /// <summary>
        /// The trimmed name is stored in the shared setting that gates adding and editing; a blank
        /// name is flagged with a stronger yellow.
        /// </summary>
        private void tb_UseName_TextChanged(object sender, TextChangedEventArgs e)
        {
            this.tb_UseName.Background = (this.tb_UseName.Text.Trim().Length == 0 ? Brushes.Yellow : Brushes.LightYellow);
            Smart.Objetos.Variables.BCF_userName = this.tb_UseName.Text.Trim();
        }

        /// <summary>
        /// The reload button keeps the current selection position and rereads the file. Selection
        /// is restored by position, so if others added or removed items, a different node may end
        /// up selected.
        /// </summary>
        private void Image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Sel_Index = ComputeSelectedIndex();
            BCFReadFile(true);
        }
    }
}
