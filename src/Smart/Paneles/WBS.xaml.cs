/*
 * Code-behind for a user control; its constructor only loads the XAML-defined content.
 */
using System.Windows.Controls;

namespace Smart.Paneles
{
    public partial class WBS : UserControl
    {
        #region Constructor de la Clase

        public WBS()
        {
            InitializeComponent();
        }
        #endregion
    }
}
