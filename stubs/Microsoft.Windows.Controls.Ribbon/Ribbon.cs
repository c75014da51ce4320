// Stand-in for the old WPF Ribbon library (Microsoft.Windows.Controls.Ribbon). Each type is a thin
// subclass of its namesake in .NET 4.8's System.Windows.Controls.Ribbon, which does all the work
// (the subclasses keep the base look, as they set no style key of their own).
namespace Microsoft.Windows.Controls.Ribbon
{
    public class Ribbon : global::System.Windows.Controls.Ribbon.Ribbon { }

    public class RibbonTab : global::System.Windows.Controls.Ribbon.RibbonTab { }

    public class RibbonGroup : global::System.Windows.Controls.Ribbon.RibbonGroup { }

    public class RibbonButton : global::System.Windows.Controls.Ribbon.RibbonButton { }

    public class RibbonRadioButton : global::System.Windows.Controls.Ribbon.RibbonRadioButton { }

    public class RibbonCheckBox : global::System.Windows.Controls.Ribbon.RibbonCheckBox { }

    public class RibbonTextBox : global::System.Windows.Controls.Ribbon.RibbonTextBox { }

    public class RibbonComboBox : global::System.Windows.Controls.Ribbon.RibbonComboBox { }

    public class RibbonGallery : global::System.Windows.Controls.Ribbon.RibbonGallery { }

    public class RibbonGalleryCategory : global::System.Windows.Controls.Ribbon.RibbonGalleryCategory { }

    public class RibbonApplicationMenu : global::System.Windows.Controls.Ribbon.RibbonApplicationMenu { }

    public class RibbonApplicationMenuItem : global::System.Windows.Controls.Ribbon.RibbonApplicationMenuItem { }
}
