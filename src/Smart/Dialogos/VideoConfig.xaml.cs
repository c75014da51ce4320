/*
 * Edits the global video recording settings held in Variables. Instance fields snapshot those
 * settings when the dialog is created, the constructor stores the two source sizes statically and
 * fills the controls, and each control handler writes its value straight into Variables. Update
 * recomputes the output size: SetStandarResolution loads preset dimensions for Video_Standar, then
 * SetAdjustedResolution reshapes them to the aspect ratio of the chosen recording area. Closing
 * through the button keeps the edits; any other close makes CloseDialog put the snapshot back.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Smart.Objetos;

namespace Smart.Dialogos {
	/// <summary>
	/// Interaction logic for VideoConfig.xaml
	/// </summary>
	public partial class VideoConfig : Window {
		/// <summary>
		/// The presets offered in the combo box; each string must match a case label in
		/// SetStandarResolution to change the resolution.
		/// </summary>
		public String[] Videostandar = new String[] { "DVD", "HD Ready", "Full HD", "2K(UHD)", "Quad HD" };
		/// <summary>
		/// Field initializers run before the constructor body, capturing the settings as they were
		/// when the dialog opened so CloseDialog can restore them. The selected codec is not
		/// captured.
		/// </summary>
		int quality_level = Variables.Video_quality_level;
		string standar = Variables.Video_Standar;
		int video_hor = Variables.Video_Hor;
		int video_ver = Variables.Video_Ver;
		string yuv = Variables.Video_YUV;
		int framerate = Variables.Video_Framerate;
		double perbysecond = Variables.Video_Perbysecond;
		double aspect = Variables.Video_aspect;
		bool allwindows = Variables.RecordAllWindows;
		bool restore = true;

		/// <summary>
		/// Static so the static resolution methods can reach them; each new dialog overwrites them,
		/// so the last constructed dialog's sizes apply.
		/// </summary>
		static Size Source_pl_bim;
		static Size Source_pl_main;

		public VideoConfig(Size source_bim, Size source_main) {
			this.InitializeComponent();
			this.Owner = Application.Current.MainWindow;

			VideoConfig.Source_pl_bim = source_bim;
			VideoConfig.Source_pl_main = source_main;

			// Fills the list only when it is empty, so items are never added twice.
			if (this.cb_Video_Standar.Items.Count == 0) {
				for (int i = 0; i < this.Videostandar.Length; i++) {
					this.cb_Video_Standar.Items.Add(this.Videostandar[i]);
				}
			}

			this.cb_FFmpegFormat.ItemsSource = Variables.VideoCodecs;
			this.cb_FFmpegFormat.SelectedValue = Variables.VideoCodecSelected;
			this.ud_framerate.Value = Variables.Video_Framerate;
			this.ud_secondsbyper.Value = Variables.Video_Perbysecond;
			this.ud_vquality.Value = Variables.Video_quality_level;
			this.cb_Video_Standar.SelectedValue = Variables.Video_Standar;
		}

		private void Changed_Video_Standar(object sender, SelectionChangedEventArgs e) {
			Variables.Video_Standar = this.cb_Video_Standar.SelectedItem.ToString();
			Update();
		}

		private void Changed_Standar(object sender, RoutedEventArgs e) {
			this.cb_Video_Standar.IsEnabled = this.rb_standar.IsChecked.Value;
			// Switching to standard mode with nothing selected picks the first preset.
			if (this.cb_Video_Standar.SelectedIndex == -1) {
				this.cb_Video_Standar.SelectedIndex = 0;
			}
		}

		private void Changed_FFmpegFormat(Object sender, SelectionChangedEventArgs e) {
			Variables.VideoCodecSelected = this.cb_FFmpegFormat.SelectedItem as VideoCodec;
		}

		private void Changed_Framerate(object sender, RoutedPropertyChangedEventArgs<object> e) {
			// A cleared box is refilled from the stored global value instead of leaving the
			// setting empty.
			if (!this.ud_framerate.Value.HasValue) {
				this.ud_framerate.Value = Variables.Video_Framerate;
			} else {
				Variables.Video_Framerate = this.ud_framerate.Value.Value;
			}
		}

		private void Chanaged_Secondsbyper(Object sender, RoutedPropertyChangedEventArgs<object> e) {
			if (!this.ud_secondsbyper.Value.HasValue) {
				this.ud_secondsbyper.Value = Variables.Video_Perbysecond;
			} else {
				Variables.Video_Perbysecond = this.ud_secondsbyper.Value.Value;
			}
		}

		private void Chanaged_vq(object sender, RoutedPropertyChangedEventArgs<object> e) {
			var value = this.ud_vquality;
			if (!value.Value.HasValue) {
				value.Value = Variables.Video_quality_level;
			} else {
				Variables.Video_quality_level = value.Value.Value;
			}
		}

		private void Changed_RenderArea(Object sender, RoutedEventArgs e) {
			Variables.RecordAllWindows = this.rb_Complete.IsChecked.Value;
			Update();
		}

		private void Update() {
			// Reads the horizontal DPI of the screen; dividing by 96 gives the scale factor shown,
			// for example 144 dpi is shown as 150.00%.
			double dpi = System.Drawing.Graphics.FromHwnd(IntPtr.Zero).DpiX;
			var source_w = (int)(Variables.RecordAllWindows ? VideoConfig.Source_pl_main.Width : VideoConfig.Source_pl_bim.Width);
			var source_h = (int)(Variables.RecordAllWindows ? VideoConfig.Source_pl_main.Height : VideoConfig.Source_pl_bim.Height);
			this.tb_ScreenFactor.Text =
				Lanravio.Properties.Resources.Video_Config_Source_resolution + " " +
				source_w.ToString("N0") + " x " + source_h.ToString("N0") +
				" / dpi: " + dpi.ToString("N0") + " (" + (dpi / 96).ToString("P2") + ")";
			this.rb_Complete.FontWeight = Variables.RecordAllWindows ? FontWeights.DemiBold : FontWeights.Normal;
			this.rb_Only3D.FontWeight = !Variables.RecordAllWindows ? FontWeights.DemiBold : FontWeights.Normal;
			this.rb_Complete.Foreground = Variables.RecordAllWindows ? Brushes.Red : Brushes.Black;
			this.rb_Only3D.Foreground = !Variables.RecordAllWindows ? Brushes.Red : Brushes.Black;

			// Order matters: the preset is loaded first, then the adjustment overwrites one of its
			// dimensions.
			SetStandarResolution();
			SetAdjustedResolution();

			this.Video_Hor.Text = Variables.Video_Hor.ToString("N2");
			this.Video_Ver.Text = Variables.Video_Ver.ToString("N2");
		}

		public static void SetStandarResolution() {
			// Unknown names fall to default and leave the current dimensions untouched.
			switch (Variables.Video_Standar) {
				case "DVD":
					Variables.Video_Hor = 740;
					Variables.Video_Ver = 480;
					break;
				case "HD Ready":
					Variables.Video_Hor = 1280;
					Variables.Video_Ver = 720;
					break;
				case "Full HD":
					Variables.Video_Hor = 1920;
					Variables.Video_Ver = 1080;
					break;
				case "2K(UHD)":
					Variables.Video_Hor = 2048;
					Variables.Video_Ver = 1080;
					break;
				case "Quad HD":
					Variables.Video_Hor = 2560;
					Variables.Video_Ver = 1440;
					break;
				case "4K (UHDV)":
					Variables.Video_Hor = 3840;
					Variables.Video_Ver = 2160;
					break;
				case "Full 4K":
					Variables.Video_Hor = 4096;
					Variables.Video_Ver = 2160;
					break;
				case "8K":
					Variables.Video_Hor = 7680;
					Variables.Video_Ver = 4320;
					break;
				default:
					break;
			}
		}

		public static void SetAdjustedResolution() {
			// Uses the whole window's size or only the 3D view's size, following RecordAllWindows.
			var source_w = Variables.RecordAllWindows ? VideoConfig.Source_pl_main.Width : VideoConfig.Source_pl_bim.Width;
			var source_h = Variables.RecordAllWindows ? VideoConfig.Source_pl_main.Height : VideoConfig.Source_pl_bim.Height;

			// Keeps the longer preset side and derives the other from the source ratio. Example:
			// Full HD 1920x1080 with a 1000x800 source gives a height of 1920*800/1000 = 1536.
			if (Variables.Video_Hor > Variables.Video_Ver) {
				Variables.Video_Ver = (int)(Variables.Video_Hor * source_h / source_w);
			} else {
				Variables.Video_Hor = (int)(Variables.Video_Ver * source_w / source_h);
			}
			// The cast avoids integer division: 1920/1536 gives 1.25 rather than 1.
			Variables.Video_aspect = (double)Variables.Video_Hor / Variables.Video_Ver;
		}

		private void Closebybutton(Object sender, RoutedEventArgs e) {
			// Clearing the flag before Close tells CloseDialog to keep the edited settings.
			this.restore = false;
			this.Close();
		}

		private void CloseDialog(Object sender, EventArgs e) {
			// Every close other than the button restores the values captured at construction,
			// undoing the edits made live in Variables.
			if (this.restore) {
				Variables.Video_quality_level = quality_level;
				Variables.Video_Standar = standar;
				Variables.Video_Hor = video_hor;
				Variables.Video_Ver = video_ver;
				Variables.Video_YUV = yuv;
				Variables.Video_Framerate = framerate;
				Variables.Video_Perbysecond = perbysecond;
				Variables.Video_aspect = aspect;
				Variables.RecordAllWindows = allwindows;

			}
		}
	}
}
