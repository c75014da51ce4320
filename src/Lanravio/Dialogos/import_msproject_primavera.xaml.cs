/*
 * Lets the user choose which task fields supply the IDs and names of a project file before it is
 * imported, and shows a preview of the resulting hierarchy. The radio buttons and custom-column
 * combo boxes feed fillDG, which rebuilds Preview_WBS from every task. Continue turns the choices
 * into field_ID and field_Name, which are "default", "wbs" or a custom column alias, and sets
 * ContinueImport; callers read these after the window closes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Smart.Objetos;

namespace Lanravio.Dialogos
{
    /// <summary>
    /// Lógica de interacción para import_msproject_primavera.xaml
    /// </summary>
    public partial class FileImportOptions : Window
    {
        public List<WBS_Item> Preview_WBS { get; set; }
        public bool ContinueImport;

        public string field_ID = "default";
        public string field_Name = "default";

        private readonly net.sf.mpxj.ProjectFile prj;

        public FileImportOptions(List<string> customColumns, net.sf.mpxj.ProjectFile p)
        {
            InitializeComponent();

            cb_ID_custom.ItemsSource = customColumns;
            cb_Name_custom.ItemsSource = customColumns;
            prj = p;

            // When there are no custom columns the combo boxes stay unselected, and fillDG then
            // returns early, so the preview stays empty.
            if (customColumns.Count > 0)
            {
                cb_ID_custom.SelectedIndex = 0;
                cb_Name_custom.SelectedIndex = 0;
            }

            tx_Items.Text = "Number of Items: " + prj.getTasks().Size().ToString();
            rb_ID_default.IsChecked = true;
            rb_Name_default.IsChecked = true;
            fillDG();
        }

        void Continue(object sender, RoutedEventArgs e)
        {
            ContinueImport = true;

            if (rb_ID_default.IsChecked.Value)
                field_ID = "default";
            else if (rb_ID_wbs.IsChecked.Value)
                field_ID = "wbs";
            else
                field_ID = cb_ID_custom.SelectedValue.ToString();

            if (rb_Name_default.IsChecked.Value)
                field_Name = "default";
            else
                field_Name = cb_Name_custom.SelectedValue != null ? cb_Name_custom.SelectedValue.ToString() : "default";

            Close();
        }

        void rb_Changed(object sender, RoutedEventArgs e)
        {
            // Checked events can fire while InitializeComponent is still building the window,
            // before dg_preview is assigned.
            if (dg_preview == null)
                return;
            cb_ID_custom.IsEnabled = rb_ID_custom.IsChecked.Value ? true : false;
            cb_Name_custom.IsEnabled = rb_Name_custom.IsChecked.Value ? true : false;
            fillDG();
        }

        void fillDG()
        {
            if (dg_preview == null) return;
            if (cb_ID_custom.SelectedItem == null) return;
            if (cb_Name_custom.SelectedItem == null) return;

            Preview_WBS = new List<WBS_Item>();
            String tm_id = null;
            String tm_name = null;

            foreach (net.sf.mpxj.Task t in prj.getTasks())
            {
                if (rb_ID_default.IsChecked.Value)
                    tm_id = t.getUniqueID().ToString();
                else if (rb_ID_wbs.IsChecked.Value)
                    tm_id = t.getName();
                else
                {
                    try
                    {
                        tm_id = (string)t.GetFieldByAlias(cb_ID_custom.SelectedItem.ToString());
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }

                // Both the ID and the name fall back to the task's own values when the chosen
                // custom field is empty.
                if (tm_id == null) tm_id = t.getUniqueID().ToString();

                // Each ID is indented two spaces per ancestor level, so that a task with two
                // ancestors and ID "17" is shown as "    17".
                String idx = new String(' ', 2 * ComputeLevel(t)) + tm_id;

                if (rb_Name_default.IsChecked.Value)
                    tm_name = t.getName();
                else
                {
                    try
                    {
                        tm_name = (string)t.GetFieldByAlias(cb_Name_custom.SelectedItem.ToString());
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }

                if (tm_name == null) tm_name = t.getName();

                WBS_Item item = new WBS_Item()
                {
                    Id = idx,
                    Name = tm_name,
                };
                Preview_WBS.Add(item);
            }

            dg_preview.ItemsSource = null;
            dg_preview.ItemsSource = Preview_WBS;
        }


        /// <summary>
        /// Counts the ancestors by walking up the parent chain, so a top-level task returns 0.
        /// </summary>
        private int ComputeLevel(net.sf.mpxj.Task item)
        {
            int Level = 0;
            net.sf.mpxj.Task P = item.getParentTask();
            while (P != null)
            {
                P = P.getParentTask();
                Level++;
            }
            return Level;
        }

        /// <summary>
        /// One preview row, holding the indented ID and the name shown in the grid.
        /// </summary>
        public class WBS_Item
        {
            public string Id { get; set; }
            public string Name { get; set; }
        }
    }
}
