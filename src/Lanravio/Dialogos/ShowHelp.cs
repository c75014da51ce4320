/*
 * Builds the help window in code: a top strip with the title and one button per pair, docked above
 * a DocumentViewer. Each button, and the first Loaded event, calls Open, which finds the file
 * under Help and swaps the viewer's document, closing the previous XpsDocument. Closing the window
 * closes the last one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Xps.Packaging;

namespace Lanravio.Dialogos
{
    /// <summary>
    /// Shows a help document: its title, one button per language and the chosen XPS document,
    /// the first one from the start. The documents are read from the Help folder beside the
    /// program; one that is not there is reported.
    /// </summary>
    public class ShowHelp : Window
    {
        readonly DocumentViewer viewer = new DocumentViewer();
        /// <summary>
        /// The XpsDocument now shown; it stays open while viewed and is closed when replaced or
        /// when the window closes.
        /// </summary>
        XpsDocument document;

        public ShowHelp(string title, List<Tuple<string, string>> documents)
        {
            Title = title;
            Width = 900;
            Height = 700;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            StackPanel languages = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(5) };
            languages.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) });
            foreach (Tuple<string, string> item in documents)
            {
                Button button = new Button { Content = item.Item1, Margin = new Thickness(0, 0, 5, 0), Padding = new Thickness(10, 2, 10, 2) };
                // item is the foreach variable, which C# scopes per iteration, so each button
                // opens its own file.
                button.Click += (sender, e) => Open(item.Item2);
                languages.Children.Add(button);
            }
            DockPanel panel = new DockPanel();
            DockPanel.SetDock(languages, Dock.Top);
            panel.Children.Add(languages);
            // Added last and without a dock, the viewer fills the space below the strip.
            panel.Children.Add(viewer);
            Content = panel;
            if (documents.Count > 0)
                Loaded += (sender, e) => Open(documents[0].Item2);
            Closed += (sender, e) => document?.Close();
        }

        void Open(string file)
        {
            // When the entry assembly or its location is null, GetDirectoryName returns null and
            // the current folder "." is used.
            string exeDir = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly()?.Location) ?? ".";
            string path = Path.Combine(exeDir, "Help", file);
            if (!File.Exists(path))
            {
                MessageBox.Show(this, path + " " + Lanravio.Properties.Resources.not_found, Lanravio.Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            document?.Close();
            document = new XpsDocument(path, FileAccess.Read);
            viewer.Document = document.GetFixedDocumentSequence();
        }
    }
}
