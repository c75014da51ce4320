/*
 * Plays a URL in a WebView2 control whose browser data lives in Variables.AppDataFolder\video.
 * Closing the window mutes and stops playback when the control has initialized, then disposes the
 * control.
 */
using System;
using System.ComponentModel;
using System.Windows;
using Smart.Objetos;
using Microsoft.Web.WebView2.Core;
using System.IO;

namespace Lanravio.Dialogos
{
    /// <summary>
    /// Lógica de interacción para YoutubePlayer.xaml
    /// </summary>
    public partial class YoutubePlayer : Window
    {
        public YoutubePlayer(string url)
        {
            InitializeComponent();

            this.Closing += YoutubePlayer_Closing;

            Play(url);
        }

        private void YoutubePlayer_Closing(object sender, CancelEventArgs e)
        {
            // CoreWebView2 is still null if the window closes before initialization finishes.
            if (wv2_YouTube.CoreWebView2 != null)
            {
                wv2_YouTube.CoreWebView2.IsMuted = true;
                wv2_YouTube.CoreWebView2.Stop();
            }
            wv2_YouTube.Dispose();
        }

        private async void Play(string url)
        {
            // An empty url leaves the control blank.
            if (string.IsNullOrEmpty(url)) return;

            // The null first argument lets WebView2 use the installed runtime.
            var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Variables.AppDataFolder, "video"));
            await wv2_YouTube.EnsureCoreWebView2Async(env);
            await wv2_YouTube.EnsureCoreWebView2Async();

            wv2_YouTube?.CoreWebView2.Navigate(url);
        }
    }
}
