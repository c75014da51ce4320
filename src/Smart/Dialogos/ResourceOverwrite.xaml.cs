/*
 * Asks whether one resource's cost should be overwritten, showing its id, name, original cost and
 * new cost next to localized texts. The buttons' CommandParameter ("Yes" or "No"), combined with
 * the repeat check box, decides response, and any button closes the dialog.
 */
using Lanravio;
using System.Windows;
using System.Windows.Controls;

namespace Smart.Dialogos
{
    /// <summary>
    /// Interaction logic for ResourceOverwrite.xaml
    /// </summary>
    public partial class ResourceOverwrite : Window
    {
        /// <summary>
        /// Remains None when the dialog closes without a "Yes" or "No" parameter. The Always
        /// variants are chosen when cb_Ask is checked, so the caller can apply the same answer
        /// without asking again.
        /// </summary>
        public enum ResponseType
        {
            None,
            Update_Yes, Update_No,
            Update_Always_Yes, Update_Always_No,
        }
        public ResponseType response;

        public ResourceOverwrite(string Id, string name, double originalCost, double newCost)
        {
            InitializeComponent();
            Owner = Application.Current.MainWindow;
            Title = Lanravio.Properties.Resources.Overwrite_resource_0;
            Texto_1.Text = Lanravio.Properties.Resources.Overwrite_resource_1;
            Res_Id.Text = Id;
            Res_Name.Text = name;
            Texto_2.Text = Lanravio.Properties.Resources.Overwrite_resource_2;
            Texto_3.Text = Lanravio.Properties.Resources.Overwrite_resource_3;
            Texto_4.Text = Lanravio.Properties.Resources.Overwrite_resource_4;
            Texto_5.Text = Lanravio.Properties.Resources.Overwrite_resource_5;
            cb_Ask.Content = Lanravio.Properties.Resources.Overwrite_resource_Repeat;
            // N2 gives two decimals with group separators for the current culture. For example,
            // 1234.5 becomes "1,234.50" under an English culture.
            Res_OriginalCost.Text = string.Format("{0:N2}", originalCost);
            Res_NewCost.Text = string.Format("{0:N2}", newCost);
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            string t=(string)((Button)sender).CommandParameter;
            // "Yes" with cb_Ask checked gives Update_Always_Yes, and unchecked gives Update_Yes.
            // Any other parameter leaves response unchanged.
            if (t == "Yes") response = cb_Ask.IsChecked.Value ? ResponseType.Update_Always_Yes : ResponseType.Update_Yes;
            if (t == "No") response = cb_Ask.IsChecked.Value ? ResponseType.Update_Always_No : ResponseType.Update_No;
            Close();
        }
    }
}
