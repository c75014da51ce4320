/*
 * A find-and-replace window that is reused by hiding it instead of closing it. Mostrar shows the
 * window with a search type and an optional target object, and both OnClosing and Escape only hide
 * it. Typing in the boxes clears the two rich text result boxes and turns the three action buttons
 * yellow. A button click stores its CommandParameter in Action and turns the buttons white again.
 * Callers read Action, Text_To_Find, Text_For_Replace and casesensitive through the public
 * members.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Smart.Objetos;

namespace Smart.Dialogos
{
    /// <summary>
    /// Lógica de interacción para FindActivity.xaml
    /// </summary>
    public partial class FindActivity : Window
    {
        public enum SearchTypes
        {
            NameAndId,
            IfcObject
        }
        /// <summary>
        /// Set by Mostrar, which uses NameAndId when no type is passed.
        /// </summary>
        public SearchTypes SearchType;
        public object ObjectToFind; // it's the object to search for an activity with .Ifc as reference asociated.
        /// <summary>
        /// Holds the CommandParameter string of the last clicked button, or "txt" after a key press
        /// handled by textBox_KeyDown.
        /// </summary>
        public string Action;
        public bool casesensitive = false;
        public string Text_To_Find
        {
            get { return tb_search.Text; }
            set { tb_search.Text = value; }
        }
        public string Text_For_Replace
        {
            get { return tb_Replace.Text; }
            set { tb_Replace.Text = value; }
        }
        public FindActivity()
        {
            InitializeComponent();
            Visibility = Visibility.Hidden;
            Owner = Application.Current.MainWindow;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // A null sender leaves Action unchanged. The cast expects a Button whose
            // CommandParameter is a string.
            if (sender != null) Action = (string)((Button)sender).CommandParameter;

            bt_find.Background = Brushes.White;
            bt_Replace.Background = Brushes.White;
            bt_Replace_All.Background = Brushes.White;
        }

        public void Mostrar(SearchTypes searchType = SearchTypes.NameAndId, object objectToFind = null, bool lockTextBox = false)
        {
            Owner = Application.Current.MainWindow;

            Visibility = Visibility.Visible;
            SearchType = searchType;
            ObjectToFind = objectToFind;
            // A target object replaces the search text with its ToString text. With null, the
            // previous search text stays.
            if (objectToFind != null) Text_To_Find = objectToFind.ToString();
            UpdateButtons();
            tb_search.Focus();
        }

        public void Ocultar()
        {
            Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Sets Topmost on the sending window after it loses focus, so it stays above other
        /// windows.
        /// </summary>
        private void Window_Deactivated(object sender, System.EventArgs e)
        {
            ((Window)sender).Topmost = true;
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Cancelling the close keeps this instance alive, so Mostrar can show the same window
            // again.
            e.Cancel = true;
            Ocultar();
        }

        private void textBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter || e.Key == Key.Return)
            {
                // Raises the find button's Click event, so its handlers run as they would for a
                // mouse click.
                bt_find.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                return;
            }

            if (e.Key == Key.Escape)
            {
                Ocultar();
                return;
            }

            // Any other key discards the earlier results in both rich text boxes.
            rctb_Find1.Document.Blocks.Clear();
            rctb_Find2.Document.Blocks.Clear();

            Action = "txt";

        }

        private void tb_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter || e.Key == Key.Return)
            {
                bt_find.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            }
            else if (e.Key == Key.Escape)
            {
                Ocultar();
            }
            else
            {
                rctb_Find1.Document.Blocks.Clear();
                rctb_Find2.Document.Blocks.Clear();
            }
            // This runs for every key, including Enter and Escape. The buttons stay yellow until
            // Button_Click turns them white.
            bt_find.Background = Brushes.Yellow;
            bt_Replace.Background = Brushes.Yellow;
            bt_Replace_All.Background = Brushes.Yellow;
        }

        private void tb_search_KeyUp(object sender, KeyEventArgs e)
        {
            UpdateButtons();
        }
        private void tb_Replace_KeyUp(object sender, KeyEventArgs e)
        {
            UpdateButtons();
            bt_Replace.Background = Brushes.Yellow;
            bt_Replace_All.Background = Brushes.Yellow;
        }

        private void UpdateButtons()
        {
        }

        private void rb_Changed(object sender, RoutedEventArgs e)
        {
            bt_find.Background = Brushes.Yellow;
            bt_Replace.Background = Brushes.Yellow;
            bt_Replace_All.Background = Brushes.Yellow;
        }

        private void cb_LowerUpper_Checked(object sender, RoutedEventArgs e)
        {
            // The checkbox state at the moment of the event decides case sensitivity for later
            // searches.
            casesensitive = cb_CaseSensitive.IsChecked.Value ? true : false;
        }
    }
}
