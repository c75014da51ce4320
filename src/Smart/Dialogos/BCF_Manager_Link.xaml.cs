/*
 * Dialog that takes a link to a remote document and checks that the link is reachable before
 * accepting it. The test and accept buttons both call RemoteFileExists, which sends an HTTP HEAD
 * request. Accept keeps the window open while that check fails.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using System.IO;
using System.IO.Compression;
using System.Windows.Xps.Packaging;
using System.Windows.Xps.Serialization;
using System.Xaml;
using System.Net;
using Microsoft.Win32;
using System.Security.Policy;
using Smart.Objetos;
using MessageBox = System.Windows.MessageBox;
using System.Drawing;
using Color = System.Windows.Media.Color;
using Image = System.Windows.Controls.Image;

namespace Smart.Dialogos
{
    /// <summary>
    /// Lógica de interacción para BCF_Manager_Link.xaml
    /// </summary>

    public partial class BCF_Manager_Link : Window
    {

        public string InputString;
        public DateTime? Date;

        public BCF_Manager_Link()
        {
            InitializeComponent();
        }

        private void Accept_Click(object sender, RoutedEventArgs e)
        {   
            // A failing check returns early, so the window stays open and the user can correct the
            // link.
            if (!RemoteFileExists(tb_link_text.Text))
            {
                MessageBox.Show("The URL of the remote file doesn't exist", "Check document link", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            Close();
        }

        private void Test_Click(object sender, RoutedEventArgs e)
        {
            if (RemoteFileExists(tb_link_text.Text))
            {
                MessageBox.Show("The URL of the remote file is OK", "Check document link", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }            

            else
            {
                MessageBox.Show("The URL of the remote file doesn't exist", "Check document link", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
        }

        /// <summary>
        /// Only a status of 200 counts as existing. GetResponse throws for error statuses, and the
        /// catch turns any exception, such as a malformed URL or a network failure, into false.
        /// </summary>
        private bool RemoteFileExists(string url)
        {
            try
            {
                HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;
                // HEAD asks only for the headers, so the file body is not downloaded.
                request.Method = "HEAD";
                HttpWebResponse response = request.GetResponse() as HttpWebResponse;
                response.Close();
                return (response.StatusCode == HttpStatusCode.OK);
            }
            catch
            {
                return false;
            }
        }
    }
}
