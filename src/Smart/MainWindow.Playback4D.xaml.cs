/*
 * Drives the 4D construction playback of the IFC model from the ribbon buttons: play, pause, step
 * forward, step back, stop and record. Each handler first refuses to act while
 * Variables.Processing or Variables.IsProcessing_IFC is set, or while any task in ListtasksLink is
 * unfinished. The handlers then set shared flags in Variables (IFC_Play4D, Pause4D_Active,
 * Stop4D_Active, IFCNext_4D, IFCPrevious_4D, isRecording) and the dates pl_bim.CurrentDate and
 * pl_bim.Final4D before calling pl_bim.IFCPlay_4D. Recording sets isRecording and starts playback.
 * The later stop encodes the captured images into a video on a background worker. Render mode,
 * speed, step size and video settings are kept in Variables for the playback to read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Smart.Objetos;
using System.Windows.Media;
using Microsoft.Win32;
using System.IO;
using System.Windows.Controls.Primitives;
using System.Threading.Tasks;
using System.Diagnostics;

namespace Smart
{
    /// <summary>
    /// Lógica de interacción para MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region IFC/4D
               
           
        /// <summary>
        /// Play button handler; while playback is already running it acts as a pause toggle instead
        /// of restarting.
        /// </summary>
        private void IFCPlay_4D(object sender, RoutedEventArgs e)
        {
            if (Variables.Processing || Variables.IsProcessing_IFC)
            {
                // Unchecks the button so it doesn't stay shown as playing when the request is
                // refused.
                bt_IFCPlay_4D.IsChecked = false;
                System.Media.SystemSounds.Asterisk.Play();
                MessageBox.Show(Lanravio.Properties.Resources.Lanravio_is_processing,
                    Lanravio.Properties.Resources.Processing, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Task.WhenAll over a snapshot of ListtasksLink is completed at once only when every
            // listed task has already finished, or when the list is empty; the check does not
            // wait.
            Variables.IFC_MatchingObjectsCompleted = Task.WhenAll(ListtasksLink.ToArray()).IsCompleted;

            if (!Variables.IFC_MatchingObjectsCompleted)
            {
                MessageBox.Show(Lanravio.Properties.Resources.Lanravio_is_still_processing_the_IFC_file_, 
                                Lanravio.Properties.Resources.Lanravio_is_processing, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // When the source is not the current schedule, a baseline must be chosen before
            // playback.
            if (!Variables.IFC_Source4D_Current && Proyect.CurrentBaseLine == null)
            {
                MessageBox.Show(Lanravio.Properties.Resources.Go_to_the_Control_panel_and_select_the_desired_Baseline_, 
                    Lanravio.Properties.Resources.No_Baseline_selected_, MessageBoxButton.OK, MessageBoxImage.Warning);
                IFCStop_4D();
                return;
            }

            // The question is asked only when no IFC model is loaded, because && stops early;
            // answering Yes continues without a model.
            if (Proyect.IFCModel == null &&
                MessageBox.Show(Lanravio.Properties.Resources.IFC_4D_No_Models + "\n" + Lanravio.Properties.Resources.Do_you_want_to_proceed, 
                    Lanravio.Properties.Resources.IFC_4D_Error_Cap,MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.No)
            {
                IFCStop_4D();
                return;
            }

            if (!Variables.IFC_Play4D)
            {
                // Any return value other than "Ok" aborts the start and resets the controls
                // through IFCStop_4D.
                if (pl_bim.Inicializa_IFCPlay_4D() != "Ok")
                {
                    IFCStop_4D();
                    return;                       
                }

                // When parsing fails, TryParse writes DateTime.MinValue into the field, and the
                // clamps below then replace it.
                if (From4D != null && From4D.Text != "")
                    DateTime.TryParse(From4D.Text, out pl_bim.CurrentDate);
                if (To4D != null && To4D.Text != "")
                    DateTime.TryParse(To4D.Text, out pl_bim.Final4D);

                // Example: with ProjectStart on 1 March and an empty or unparsable From date,
                // CurrentDate becomes 28 February, one day before the start.
                if (pl_bim.CurrentDate < Proyect.ProjectStart) pl_bim.CurrentDate = Proyect.ProjectStart.AddDays(-1);
                // An end date before the project start, MinValue included, falls back to
                // ProjectFinish.
                if (pl_bim.Final4D < Proyect.ProjectStart) pl_bim.Final4D = Proyect.ProjectFinish;
            }
            else
            {
                IFCPause_4D();
                return;
            }

            // Marks playback as running and not paused before pl_bim.IFCPlay_4D is called, and
            // syncs the three toggle buttons to that state.
            Variables.IFC_Play4D = true;
            Variables.Pause4D_Active = false;
            Variables.Stop4D_Active = false;
            bt_IFCPlay_4D.IsChecked = true;
            bt_IFCPause_4D.IsChecked = false;
            bt_IFCStop_4D.IsChecked = false;
            pl_bim.IFCPlay_4D();
        }

        /// <summary>
        /// Starts a recording: it asks for a target file, prepares the viewer and resolution, then
        /// starts playback with isRecording set so that IFCStop_4D later builds the video.
        /// </summary>
        private void IFCRecord_4D(object sender, RoutedEventArgs e)
        {
            if (Variables.Processing || Variables.IsProcessing_IFC)
            {
                MessageBox.Show(Lanravio.Properties.Resources.Lanravio_is_processing,
                    Lanravio.Properties.Resources.Processing, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // With fast rendering on, the user must confirm before recording; No cancels the whole
            // recording.
            if (Variables.FastRender && MessageBox.Show(Lanravio.Properties.Resources.IFC_4D_FastRender_Alert_Text +
                Lanravio.Properties.Resources.Do_you_want_to_proceed,
                Lanravio.Properties.Resources.IFC_4D_FastRender_Alert_Cap, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No)
            {
                return;
            }

            Variables.IFC_MatchingObjectsCompleted = Task.WhenAll(ListtasksLink.ToArray()).IsCompleted;

            if (!Variables.IFC_MatchingObjectsCompleted)
            {
                MessageBox.Show(Lanravio.Properties.Resources.Lanravio_is_still_processing_the_IFC_file_, 
                                Lanravio.Properties.Resources.Lanravio_is_processing, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Recording is silently abandoned when InvalidASCIICodes reports a problem with the
            // main window title.
            if (Proyect.InvalidASCIICodes(Application.Current.MainWindow.Title))
            {
                return;
            }

            // The file types offered come from the selected codec's filter.
            SaveFileDialog saveFileDialog = new SaveFileDialog
            {
                Filter = Variables.VideoCodecSelected.Filter
            };

            if (saveFileDialog.ShowDialog() == true)
            {
                // isRecording is set and the image directory is cleared before playback starts, so
                // only frames from this run are left when IFCStop_4D encodes them.
                pl_bim.OcultaAyudas(true);
                Dialogos.VideoConfig.SetStandarResolution();
                Dialogos.VideoConfig.SetAdjustedResolution();
                VideoFileName = saveFileDialog.FileName;
                Variables.isRecording = true;
                pl_bim.ClearImgDir();
                // If playback is already running, this call toggles pause instead of starting a
                // fresh run.
                IFCPlay_4D(null, null);
            }
        }

        /// <summary>
        /// Keeps the viewer at the video aspect ratio: for example, an actual width of 1280 with a
        /// Video_aspect of 16/9 gives a height of 720.
        /// </summary>
        public void VideoPanelAdjust(object sender, RoutedEventArgs e)
        {
            pl_bim.Width = pl_bim.ActualWidth;
            pl_bim.Height = pl_bim.Width / Variables.Video_aspect;
        }

        /// <summary>
        /// Pause button handler; it adds the processing and linking checks, then calls the shared
        /// pause toggle.
        /// </summary>
        private void IFCPause_4D(object sender, RoutedEventArgs e)
        {
            if (Variables.Processing || Variables.IsProcessing_IFC)
            {
                System.Media.SystemSounds.Asterisk.Play();
                return;
            }

            Variables.IFC_MatchingObjectsCompleted = Task.WhenAll(ListtasksLink.ToArray()).IsCompleted;

            if (!Variables.IFC_MatchingObjectsCompleted)
            {
                MessageBox.Show(Lanravio.Properties.Resources.Lanravio_is_still_processing_the_IFC_file_, 
                                Lanravio.Properties.Resources.Lanravio_is_processing, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            IFCPause_4D();
        }

        /// <summary>
        /// Flips Pause4D_Active only while playback is running; otherwise it just unchecks Stop and
        /// returns.
        /// </summary>
        private void IFCPause_4D()
        {
            bt_IFCStop_4D.IsChecked = false;
            if (Variables.IFC_Play4D == false)
                return;

            if (Variables.Pause4D_Active)
            {
                Variables.Pause4D_Active = false;
                bt_IFCPause_4D.IsChecked = false;       //Play
            }
            else
            {
                Variables.Pause4D_Active = true;
                bt_IFCPause_4D.IsChecked = true;        //Pause
            }
        }
                
        /// <summary>
        /// Steps the 4D date forward by one unit of IFC_4D_Step and shows that single frame,
        /// leaving playback paused.
        /// </summary>
        private void IFCNext_4D(object sender, RoutedEventArgs e)
        {
            if (Variables.Processing || Variables.IsProcessing_IFC)
            {
                System.Media.SystemSounds.Asterisk.Play();
                return;
            }
            Variables.IFC_MatchingObjectsCompleted = Task.WhenAll(ListtasksLink.ToArray()).IsCompleted;

            if (!Variables.IFC_MatchingObjectsCompleted)
            {
                MessageBox.Show(Lanravio.Properties.Resources.Lanravio_is_still_processing_the_IFC_file_, 
                    Lanravio.Properties.Resources.Lanravio_is_processing, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Stepping turns off highlighting of the selected activity, hiding of unrelated
            // objects and showing of unassigned objects.
            Variables.IFC_HighlightSelectedActivity = false;
            Variables.IFC_HiddeNoRealtedObjects = false;
            Variables.IFC_ShowUnassignedObjects = false;

            if (!Variables.IFC_Play4D)
            {
                pl_bim.Inicializa_IFCPlay_4D();

                // Starts one day before the From date, or before the project start, so that a
                // daily step lands exactly on that date: From 10 March gives CurrentDate 9 March,
                // and Next shows 10 March.
                pl_bim.CurrentDate = Proyect.ProjectStart.AddDays(-1);
                if (!(From4D is null) && From4D.SelectedDate != null)
                {
                    DateTime.TryParse(From4D.Text, out pl_bim.CurrentDate);
                    // A failed parse leaves MinValue, which is not shifted; the clamp on the next
                    // line then replaces it.
                    if (pl_bim.CurrentDate > DateTime.MinValue) pl_bim.CurrentDate = pl_bim.CurrentDate.AddDays(-1);
                }
                if (pl_bim.CurrentDate < Proyect.ProjectStart) pl_bim.CurrentDate = Proyect.ProjectStart.AddDays(-1);

                if (!(To4D is null) && To4D.Text != "")
                    DateTime.TryParse(To4D.Text, out pl_bim.Final4D);
                if (pl_bim.Final4D < Proyect.ProjectStart) pl_bim.Final4D = Proyect.ProjectFinish;
            }

            // Refuses to move once CurrentDate has reached or passed Final4D, so the end date is
            // the last frame shown.
            if (pl_bim.CurrentDate >= pl_bim.Final4D)
            {
                System.Media.SystemSounds.Asterisk.Play();
                return;
            }

            Variables.IFC_Play4D = true;
            // The state is set to playing but paused, so pl_bim.IFCPlay_4D renders the new date
            // without running on; IFCNext_4D tells it the direction.
            Variables.Pause4D_Active = true;
            Variables.IFCNext_4D = true;
            Variables.IFCPrevious_4D = false;
            bt_IFCPlay_4D.IsChecked = true;
            bt_IFCPause_4D.IsChecked = true;
            bt_IFCStop_4D.IsChecked = false;
            // Step 1 is one day, 2 is seven days and 3 is one calendar month; AddMonths clamps the
            // day, so 31 January becomes 28 or 29 February.
            if (Variables.IFC_4D_Step == 1)
            {
                pl_bim.CurrentDate = pl_bim.CurrentDate.AddDays(1);
            }
            else if (Variables.IFC_4D_Step == 2)
            {
                pl_bim.CurrentDate = pl_bim.CurrentDate.AddDays(7);
            }
            else if (Variables.IFC_4D_Step == 3)
            {
                pl_bim.CurrentDate = pl_bim.CurrentDate.AddMonths(1);
            }

            pl_bim.IFCPlay_4D();
        }

        /// <summary>
        /// Steps the 4D date back by one unit of IFC_4D_Step, mirroring IFCNext_4D.
        /// </summary>
        private void IFCPrevious_4D(object sender, RoutedEventArgs e)
        {
            if (Variables.Processing || Variables.IsProcessing_IFC)
            {
                System.Media.SystemSounds.Asterisk.Play();
                return;
            }
            Variables.IFC_MatchingObjectsCompleted = Task.WhenAll(ListtasksLink.ToArray()).IsCompleted;

            if (!Variables.IFC_MatchingObjectsCompleted)
            {
                MessageBox.Show(Lanravio.Properties.Resources.Lanravio_is_still_processing_the_IFC_file_, 
                    Lanravio.Properties.Resources.Lanravio_is_processing, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            Variables.IFC_HighlightSelectedActivity = false;
            Variables.IFC_HiddeNoRealtedObjects = false;
            Variables.IFC_ShowUnassignedObjects = false;

            if (!Variables.IFC_Play4D)
            {
                pl_bim.Inicializa_IFCPlay_4D();
                if (!(From4D is null) && From4D.SelectedDate != null)
                {
                    DateTime.TryParse(From4D.Text, out pl_bim.CurrentDate);
                    // The From date is shifted back one day here as well; the clamp below then
                    // raises anything before ProjectStart to ProjectStart itself, not to the day
                    // before.
                    if (pl_bim.CurrentDate > DateTime.MinValue) pl_bim.CurrentDate = pl_bim.CurrentDate.AddDays(-1);
                }

                if (!(To4D is null) && To4D.Text != "")
                    DateTime.TryParse(To4D.Text, out pl_bim.Final4D);

                if (pl_bim.CurrentDate < Proyect.ProjectStart) pl_bim.CurrentDate = Proyect.ProjectStart;
                if (pl_bim.Final4D < Proyect.ProjectStart) pl_bim.Final4D = Proyect.ProjectFinish;
            }

            // The lower limit is the From picker's date, or ProjectStart when no date is picked.
            DateTime MinDate = (From4D is null || From4D.SelectedDate == null) ? Proyect.ProjectStart : From4D.SelectedDate.Value;
            // Example: MinDate is 1 January; at 2 January one day back equals MinDate, so the step
            // runs, while at 1 January it beeps.
            if (pl_bim.CurrentDate.AddDays(-1) < MinDate)
            {
                System.Media.SystemSounds.Asterisk.Play();
                return;
            }

            Variables.IFC_Play4D = true;
            Variables.Pause4D_Active = true;
            Variables.IFCNext_4D = false;
            // Setting IFCPrevious_4D and clearing IFCNext_4D tells pl_bim.IFCPlay_4D which
            // direction the frame was stepped in.
            Variables.IFCPrevious_4D = true;
            bt_IFCPlay_4D.IsChecked = true;
            bt_IFCPause_4D.IsChecked = true;
            bt_IFCStop_4D.IsChecked = false;
            if (Variables.IFC_4D_Step == 1)
            {
                pl_bim.CurrentDate = pl_bim.CurrentDate.AddDays(-1);
            }
            else if (Variables.IFC_4D_Step == 2)
            {
                pl_bim.CurrentDate = pl_bim.CurrentDate.AddDays(-7);
            }
            else if (Variables.IFC_4D_Step == 3)
            {
                pl_bim.CurrentDate = pl_bim.CurrentDate.AddMonths(-1);
            }

            pl_bim.IFCPlay_4D();
        }

        /// <summary>
        /// Stop button handler; it adds the linking-task check in front of the shared stop routine.
        /// </summary>
        private void IFCStop_4D(object sender, RoutedEventArgs e)
        {
            if (Variables.Processing || Variables.IsProcessing_IFC)
            {
                System.Media.SystemSounds.Asterisk.Play();
                return;
            }
            Variables.IFC_MatchingObjectsCompleted = Task.WhenAll(ListtasksLink.ToArray()).IsCompleted;

            if (!Variables.IFC_MatchingObjectsCompleted)
            {
                MessageBox.Show(Lanravio.Properties.Resources.Lanravio_is_still_processing_the_IFC_file_, 
                    Lanravio.Properties.Resources.Lanravio_is_processing, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            IFCStop_4D();
        }

        /// <summary>
        /// Ends playback, resets the view to the project start and, if a recording was running,
        /// encodes the captured frames into VideoFileName.
        /// </summary>
        private void IFCStop_4D()
        {
            if (Variables.Processing || Variables.IsProcessing_IFC)
            {
                System.Media.SystemSounds.Asterisk.Play();
                return;
            }

            // Stop4D_Active is set and the play and pause flags are cleared before any view
            // changes, and all four toggles, Record included, are unchecked.
            Variables.IFC_Play4D = false;
            Variables.Pause4D_Active = false;
            Variables.Stop4D_Active = true;
            bt_IFCStop_4D.IsChecked = false;
            bt_IFCPlay_4D.IsChecked = false;
            bt_IFCPause_4D.IsChecked = false;
            bt_IFCRecord_4D.IsChecked = false;

            if (Variables.Pause4D_Active == false)
            {
                // Returns the model, the Gantt panel and the IFC manager options to the project
                // start date and hides the 4D date markers.
                pl_bim.CurrentDate = Proyect.ProjectStart;
                pl_bim.rht_4D.Visibility = Visibility.Hidden;
                GoToDate(pl_bim.CurrentDate, false);
                IFCManagerOptions_Changed(null, null);
                pn_gantt.Date4DRec.Visibility = Visibility.Collapsed;
                pn_gantt.Date4DLine.Visibility = Visibility.Collapsed;
            }

                        
            // Encoding runs only when a recording was active and a codec is selected.
            if (Variables.isRecording && Variables.VideoCodecSelected != null)
            {
                pl_bim.OcultaAyudas(false);
                // isRecording is cleared before the worker starts, so a second stop call does not
                // start another encode.
                Variables.isRecording = false;
                BackgroundWorker bw = new BackgroundWorker();
                Dialogos.DialogoProgreso dp = new Dialogos.DialogoProgreso(Lanravio.Properties.Resources.Processing_video,Lanravio.Properties.Resources.Processing_video, false);
                // Runs on the worker thread: it builds the video from the frame list in images.txt
                // using the stored codec, frame and resolution settings, then clears the image
                // directory and hands the result to the completion handler.
                bw.DoWork += (sender, e) =>
                {
                    var VideoResult = Lanravio.Objetos.Video4D.VideoFromImages(
                        Variables.recordDir + "images.txt", 
                        VideoFileName, Variables.VideoCodecSelected,
                        Variables.Video_Perbysecond,
                        Variables.Video_Framerate, Variables.Video_YUV,
                        Variables.Video_Hor, Variables.Video_Ver);
                    pl_bim.ClearImgDir();
                    e.Result = VideoResult;
                };
                // Runs after DoWork ends; it closes the progress dialog first, and an exception
                // thrown in DoWork arrives here as e.Error and is shown instead of a result.
                bw.RunWorkerCompleted += (sender, e) =>
                {
                    dp.Close();
                    if (e.Error != null)
                    {
                        MessageBox.Show(e.Error.Message, Lanravio.Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Stop);
                        return;
                    }
                    if (e.Result is Lanravio.Objetos.Video4D.Video4DResult videoresult)
                    {
                        // Shows the success text or the encoder's ErrorMessage, then tries to open
                        // VideoFileName through Process.Start; an exception there is shown in a
                        // message box.
                        MessageBox.Show(videoresult.Succes ? Lanravio.Properties.Resources.Video_successfully_processed_ : videoresult.ErrorMessage,
                                Lanravio.Properties.Resources.Video_generator, MessageBoxButton.OK, MessageBoxImage.Information);
                        try
                        {
                            Process.Start(VideoFileName);
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show(ex.Message, Lanravio.Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Stop);
                        }
                    }
                };
                // The progress dialog is shown and given its owner before the worker starts, so
                // the completion handler always has an open dialog to close.
                dp.Show();
                dp.SetOwner();
                bw.RunWorkerAsync();
            }
            GoToSelectedActivity(null, null);
        }

        /// <summary>
        /// Switching the 4D source stops playback first; a null IsChecked on IFC_Current counts as
        /// false.
        /// </summary>
        private void Source_4D(object sender, RoutedEventArgs e)
        {
            IFCStop_4D();
            Variables.IFC_Source4D_Current = ((ToggleButton)IFC_Current).IsChecked.GetValueOrDefault();
        }

        /// <summary>
        /// Maps the displayed step text, compared with the localized Weeks and Months strings, to
        /// IFC_4D_Step: Weeks 2, Months 3, anything else 1 (days).
        /// </summary>
        private void Step_4D(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (cb_step4D.SelectionBoxItem.ToString() == Lanravio.Properties.Resources.Weeks)
                Variables.IFC_4D_Step = 2;
            else if (cb_step4D.SelectionBoxItem.ToString() == Lanravio.Properties.Resources.Months)
                Variables.IFC_4D_Step = 3;
            else
                Variables.IFC_4D_Step = 1;
        }

        /// <summary>
        /// The radio buttons are tested in the order Slow, Mediun, Fast, and each checked one
        /// overwrites the speed, so Fast wins if several are checked; with none checked the speed
        /// is left unchanged.
        /// </summary>
        public void IFCSpeed_Changed(object sender, RoutedEventArgs e)
        {
            if (IFC_4DSpeed_Slow.IsChecked.GetValueOrDefault())
                Proyect.SimulationSpeep = Variables.Slow;

            if (IFC_4DSpeed_Mediun.IsChecked.GetValueOrDefault())
                Proyect.SimulationSpeep = Variables.Medium;

            if (IFC_4DSpeed_Fast.IsChecked.GetValueOrDefault())
                Proyect.SimulationSpeep = Variables.Fast;
        }

        #endregion IFC/4D

        private void Render_Speed(object sender, RoutedEventArgs e)
        {
            Render_Speed(true);
        }

        /// <summary>
        /// When cambiar is true the FastRender flag is flipped first; when false the current mode
        /// is only reapplied to the three drawing controls and the ribbon button.
        /// </summary>
        private void Render_Speed(bool cambiar)
        {
            if (cambiar)
            {
                Variables.FastRender = !Variables.FastRender;
            }
            if (Variables.FastRender == false)
            {
                pl_bim.DrawingControl_Main.ForceRenderBothSides = true;
                pl_bim.DrawingControl_SecondaryUp.ForceRenderBothSides = true;
                pl_bim.DrawingControl_SecondaryDown.ForceRenderBothSides = true;
                cb_RenderSpeed.Label = Lanravio.Properties.Resources.Detailed_Render;
                cb_RenderSpeed.Background = Brushes.PaleGreen;

                if (Proyect != null)
                {
                    // Leaving fast mode clears wpfmesh on each activity whose IsFinal is set; this
                    // is skipped when no project is loaded.
                    foreach (Activity a in Proyect.AllActivites.Where(x => x.IsFinal))
                    {
                        a.wpfmesh = null;
                    }
                }
            }
            else
            {
                pl_bim.DrawingControl_Main.ForceRenderBothSides = false;
                pl_bim.DrawingControl_SecondaryUp.ForceRenderBothSides = false;
                pl_bim.DrawingControl_SecondaryDown.ForceRenderBothSides = false;
                cb_RenderSpeed.Label = Lanravio.Properties.Resources.Fast_Render;
                cb_RenderSpeed.Background = Brushes.Yellow;
            }
            // Refreshes the context selection after the render settings change.
            pl_bim.Update_Context_Selection(null);
        }
        /// <summary>
        /// Toggles the work-in-progress highlight, stopping any playback or stepping first, and
        /// swaps the ribbon icon to match.
        /// </summary>
        private void IFCShowYellows_4D(object sender, RoutedEventArgs e)
        {
            if (Variables.IFC_Play4D || Variables.IFCNext_4D || Variables.IFCPrevious_4D)
            {
                IFCStop_4D();
            }
            pl_bim.Show_yellows_4D = pl_bim.Show_yellows_4D ? false : true;

            var UpIcon = new System.Windows.Media.Imaging.BitmapImage();
            var DownIcon = new System.Windows.Media.Imaging.BitmapImage();
            // BitmapImage needs UriSource set between BeginInit and EndInit.
            DownIcon.BeginInit();
            DownIcon.UriSource = new Uri($"/img/helmet_01.png", UriKind.RelativeOrAbsolute);
            DownIcon.EndInit();
            UpIcon.BeginInit();
            UpIcon.UriSource = new Uri("/img/helmet_02.png", UriKind.RelativeOrAbsolute);
            UpIcon.EndInit();

            // helmet_02 is shown while the highlight is on and helmet_01 while it is off.
            HighLightWIP.LargeImageSource = pl_bim.Show_yellows_4D ? UpIcon : DownIcon;
        }

        /// <summary>
        /// Opens the video settings dialog modally with the viewer's and the window's render sizes,
        /// and checks whichever radio button matches RecordAllWindows.
        /// </summary>
        private void VideoSetting(object sender, RoutedEventArgs e)
        {
            Dialogos.VideoConfig video = new Dialogos.VideoConfig(pl_bim.RenderSize, this.RenderSize);
            video.rb_Complete.IsChecked = Variables.RecordAllWindows;
            video.rb_Only3D.IsChecked = !Variables.RecordAllWindows;
            video.ShowDialog();
        }



    }


}
