/*
 * Collects budget export options in a dialog that is hidden rather than closed, so one instance
 * can be shown again and its public fields read after each use. Res is true only after the confirm
 * button and false after a window close. Each time the window becomes visible, Validate re-checks
 * the global view flags in Variables. It may uncheck the activity image option and explain why,
 * then calls Update to repaint the opacity label and the three indicator rectangles. The slider
 * writes straight into Variables.ModelOpacity, and both Validate and Update raise
 * UpdateModelOpacity so a subscriber can apply the new opacity.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Smart.Objetos;

namespace Smart.Dialogos {
	/// <summary>
	/// Interaction logic for ExportBudgetOptions.xaml
	/// </summary>
	public partial class ExportBudgetOptions : Window {
		public string LostModels;
		/// <summary>
		/// Starts false in the constructor, becomes true only in Button_Click and is reset to false
		/// when the user closes the window, so a caller can tell confirm from cancel after each
		/// showing.
		/// </summary>
		public bool? Res;
		/// <summary>
		/// Recomputed on every Validate; true when at least one of the two view flags that make
		/// activity images possible is on.
		/// </summary>
		private bool ImagesEnabled = true;
		/// <summary>
		/// Read by Validate: while false, the activity image checkbox is disabled and forced
		/// unchecked.
		/// </summary>
		public bool ValidProjectName = true;
		/// <summary>
		/// Raised at the end of Validate and again inside Update, so one Validate raises it twice.
		/// </summary>
		public event ModelOpacity_Handler UpdateModelOpacity;
		public delegate void ModelOpacity_Handler();

		public ExportBudgetOptions() {
			this.InitializeComponent();

			this.Res = false;
		}

		private void sl_opacity_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
			// Skips the global write, repaint and event when the slider already matches the stored
			// opacity.
			if (Variables.ModelOpacity == this.sl_opacity.Value) {
				return;
			}

			Variables.ModelOpacity = this.sl_opacity.Value;
			this.Update();
		}

		private void Update() {
			// Resets all borders to 1 first, so only the rectangle chosen by the branch below ends
			// up with thickness 2.
			this.bd_mid.StrokeThickness = this.bd_left.StrokeThickness = this.bd_right.StrokeThickness = 1;
			this.sl_opacity.IsEnabled = this.cb_ActivityImage.IsChecked.Value;
			if (Variables.IFC_HiddeNoRealtedObjects) {
				this.lb_opacity.Content =
					Lanravio.Properties.Resources.Export_Budget_Model_Opacity + ": " + Variables.ModelOpacity.ToString("P0") + " " +
					Lanravio.Properties.Resources.Export_Budget_Model_Opacity_Recomendation_1;
				Rectangle rmid = this.bd_mid,
					rleft = this.bd_left,
					rright = this.bd_right;

				// While unrelated objects are hidden, values below 0.75 are flagged. Example: 0.70
				// with images on gives yellow, but 0.749 rounds to 0.75 and gives white.
				var color = Math.Round(this.sl_opacity.Value, 2) < 0.75 && this.cb_ActivityImage.IsChecked.Value ? Brushes.Yellow : Brushes.White;
				rleft.Fill = rmid.Fill = rright.Fill = color;
				this.bd_right.StrokeThickness = 2;
				this.bd_right.Stroke = Brushes.Green;
				this.bd_left.Stroke = Brushes.Red;
			} else {
				this.lb_opacity.Content =
					Lanravio.Properties.Resources.Export_Budget_Model_Opacity + ": " + Variables.ModelOpacity.ToString("P0") + " " +
						Lanravio.Properties.Resources.Export_Budget_Model_Opacity_Recomendation_2;
				Rectangle rmid = this.bd_mid,
					rleft = this.bd_left,
					rright = this.bd_right;

				// In the other view mode the check is mirrored: values above 0.25 are flagged.
				// Example: 0.30 gives yellow, while 0.251 rounds to 0.25 and stays white.
				var color = Math.Round(this.sl_opacity.Value, 2) > 0.25 && this.cb_ActivityImage.IsChecked.Value ? Brushes.Yellow : Brushes.White;
				rleft.Fill = rmid.Fill = rright.Fill = color;
				this.bd_left.StrokeThickness = 2;
				this.bd_left.Stroke = Brushes.Green;
				this.bd_right.Stroke = Brushes.Red;
			}

			this.UpdateModelOpacity?.Invoke();
		}

		private void Button_Click(object sender, RoutedEventArgs e) {
			// The warning is informational only; Res is set true whatever the user does with the
			// message box.
			if (this.cb_ActivityImage.IsChecked.Value) {
				MessageBox.Show(Lanravio.Properties.Resources.BoQ_Images_Alert_Text_1 +
					"\r\n" + Lanravio.Properties.Resources.BoQ_Images_Alert_Text_2 +
					"\r\n" + Lanravio.Properties.Resources.BoQ_Images_Alert_Text_3
					, Lanravio.Properties.Resources.BoQ_Images_Alert_Cap, MessageBoxButton.OK, MessageBoxImage.Warning);
			}
			this.Res = true;
			// Hiding keeps the instance and all checkbox states alive for the caller to read and
			// for the next showing.
			this.Hide();
		}

		private void cb_Sum_Element_Checked(object sender, RoutedEventArgs e) {
			this.cb_ID.IsEnabled = this.cb_Sum_Element.IsChecked.Value;
		}

		private void cb_Sum_Level_Checked(object sender, RoutedEventArgs e) {
			this.cb_ID.IsEnabled = this.cb_Sum_Element.IsChecked.Value;
		}

		private void cb_ActivityImage_Checked(object sender, RoutedEventArgs e) {
			this.Validate();
		}

		/// <summary>
		/// Checks whether activity snapshots are possible in the current visual context. It runs
		/// each time the window becomes visible, because the global view flags may have changed
		/// while the dialog was hidden.
		/// </summary>
		private void Validate() {
			if (Variables.IsRotating) {
				if (this.cb_ActivityImage.IsChecked.Value) {
					MessageBox.Show(Lanravio.Properties.Resources.BoQ_Rotating_Text_1, Lanravio.Properties.Resources.BoQ_Rotating_Cap
						, MessageBoxButton.OK, MessageBoxImage.Warning);
					this.cb_ActivityImage.IsChecked = false;
				}
			}

			// Images are allowed only when hiding unrelated objects or highlighting the selected
			// activity is on.
			this.ImagesEnabled = Variables.IFC_HiddeNoRealtedObjects || Variables.IFC_HighlightSelectedActivity;
			this.lb_warning.Visibility = this.ImagesEnabled ? Visibility.Hidden : Visibility.Visible;
			this.cb_ActivityImage.IsEnabled = this.ImagesEnabled && this.ValidProjectName;
			if (!this.ValidProjectName) {
				this.cb_ActivityImage.IsChecked = false;
			}
			if (!this.ImagesEnabled) {
				// Builds the explanation from the flags that are currently on, adding one
				// bracketed item per active flag, followed by fixed guidance text.
				var msg = Lanravio.Properties.Resources.Budget_Not_Valid_Visual_Context_Text_1 + '\n';
				if (Variables.IFC_ShowUnassignedObjects) {
					msg +=
						"\t• [" + Lanravio.Properties.Resources.Budget_Not_Valid_Visual_Context_Text_2 + "]";
				}
				if (Variables.IFC_ShowBaseLine) {
					msg +=
						"\t• [" + Lanravio.Properties.Resources.Budget_Not_Valid_Visual_Context_Text_3 + " # ]";
				}
				if (Variables.IFC_ShowControl) {
					msg +=
						"\t• [" + Lanravio.Properties.Resources.Budget_Not_Valid_Visual_Context_Text_4 + " # ]";
				}
				if (Variables.IFC_ShowActual) {
					msg +=
						"\t• [" + Lanravio.Properties.Resources.Budget_Not_Valid_Visual_Context_Text_5 + "]";
				}
				msg +=
					"\n\n" + Lanravio.Properties.Resources.Budget_Not_Valid_Visual_Context_Text_6;
				msg +=
					"\n\n" + Lanravio.Properties.Resources.Budget_Not_Valid_Visual_Context_Text_7;
				msg +=
						"\n\t• " + Lanravio.Properties.Resources.Budget_Not_Valid_Visual_Context_Text_8;
				msg +=
						"\n\t• " + Lanravio.Properties.Resources.Budget_Not_Valid_Visual_Context_Text_9;

				MessageBox.Show(msg, Lanravio.Properties.Resources.Budget_Not_Valid_Visual_Context_Cap,
					MessageBoxButton.OK, MessageBoxImage.Information);
				// Unchecks the image option after explaining why images are not possible in the
				// current view.
				this.cb_ActivityImage.IsChecked = false;
			}
			this.UpdateModelOpacity?.Invoke();

			this.Update();
		}

		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e) {
			// A title-bar close is treated as cancel: the close is cancelled and the window only
			// hidden, so the same instance stays usable.
			this.Res = false;
			this.Hide();
			e.Cancel = true;
		}

		private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) {
			if (this.IsVisible) {
				this.Validate();
			}
		}

		private void cb_PricesDetailed_Changed(object sender, RoutedEventArgs e) {
			// Turning detailed prices off clears and disables both dependent options; turning it
			// back on re-enables them but leaves them unchecked.
			if (this.cb_PricesDetailed.IsChecked.Value == false) {
				this.cb_PricedResources.IsChecked = false;
				this.cb_PricedResources.IsEnabled = false;
				this.cb_OnlyResourcesInUse.IsChecked = false;
				this.cb_OnlyResourcesInUse.IsEnabled = false;
			} else {
				this.cb_PricedResources.IsEnabled = true;
				this.cb_OnlyResourcesInUse.IsEnabled = true;
			}
		}
	}
}
