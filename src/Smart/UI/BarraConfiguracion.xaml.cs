/*
 * Draws a vertical level scale on a WPF Canvas: a background panel, a y axis, an optional section
 * image, and for each level a right-aligned name label with a dashed horizontal line. ResetLevels
 * rebuilds the labels and lines from the shared level collection. UpdateSize then places them by
 * scaling each level's Position into the band between the top and bottom margins.
 * LevelPropertyChanged keeps label text matched to level names.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Smart.UI
{
    public class LOBLevels : Canvas
    {
        private readonly System.Windows.Shapes.Line yAxis;
        private readonly System.Windows.Shapes.Rectangle Back;
        private readonly System.Windows.Shapes.Rectangle BackSection;
        /// <summary>
        /// Held by reference from the constructor argument; Labels and LevelLines are parallel to
        /// it by index once ResetLevels has run.
        /// </summary>
        private readonly ObservableCollection<Objetos.DLevel> Levels;
        private readonly System.Collections.Generic.List<TextBlock> Labels;
        private readonly System.Collections.Generic.List<System.Windows.Shapes.Line> LevelLines;

        public double Top {
            get { return GetTop(this); }
            set { SetTop(this, value); }
        }
        public double Left {
            get { return GetLeft(this); }
            set { SetLeft(this, value); }
        }
        /// <summary>
        /// Vertical pixels per unit of Position, set by UpdateSize; it is negative so that larger
        /// positions are drawn higher up.
        /// </summary>
        public double LevelConstant;
        public double LevelMax;
        public double LevelMin;
        public LOBLevels (ObservableCollection<Objetos.DLevel> Levels)
        {
            yAxis = new System.Windows.Shapes.Line();
            Back = new System.Windows.Shapes.Rectangle();
            BackSection = new System.Windows.Shapes.Rectangle();
            Back.Fill = Application.Current.Resources["br_panel_niveles"] as SolidColorBrush;
            yAxis.Stroke = System.Windows.Media.Brushes.Black;
            yAxis.StrokeThickness = 1;
            Children.Add(yAxis);
            Back.Width = 88;
            SetLeft(BackSection, 88);
            Children.Add(Back);
            Children.Add(BackSection);
            this.Levels = Levels;
            Labels = new System.Collections.Generic.List<TextBlock>();
            LevelLines = new System.Collections.Generic.List<System.Windows.Shapes.Line>();
        }

        /// <summary>
        /// Update the label of a level whose name changed.
        /// </summary>
        /// <param name="Level">Level that was updated</param>
        /// <param name="Property">Property that was updated</param>
        public void LevelPropertyChanged (Objetos.DLevel Level, string Property)
        {
            if (Property == "Name")
            {
                // The label is found by the level's index, which is only correct if ResetLevels
                // ran after the collection last changed.
                Labels[Levels.IndexOf(Level)].Text = Level.Name;
            }
        }

        /// <summary>
        /// Update the configuration bar height and recalculated all the levels position conserving the proportion between them.
        /// </summary>
        public void UpdateSize (double Height, double TotalWidth)
        {
            // A height that cannot hold both margins leaves every size and position unchanged.
            if (Height <= Objetos.Variables.MargenInfLOB + Objetos.Variables.MargenSupLOB)
            {
                return;
            }

            // The axis sits 5 px inside the right edge of the 88 px background panel.
            yAxis.X1 = Back.Width - 5;
            yAxis.Y1 = Objetos.Variables.MargenSupLOB;
            yAxis.X2 = Back.Width - 5;
            yAxis.Y2 = Height - Objetos.Variables.MargenInfLOB;
            this.Height = Height;
            this.Width = TotalWidth;
            Back.Height = Height;
            BackSection.Height = Height - Objetos.Variables.MargenInfLOB - Objetos.Variables.MargenSupLOB;
            SetTop(BackSection, Objetos.Variables.MargenSupLOB);
            // Starting from the opposite extremes lets the first level set both LevelMax and
            // LevelMin.
            LevelMax = double.MinValue;
            LevelMin = double.MaxValue;
            LevelConstant = 0;
            // Positioning is skipped when there are fewer than two levels or when the labels are
            // out of step with the levels.
            if (Levels.Count > 1 && Levels.Count == Labels.Count)
            {
                for (int i = 0; i < Levels.Count; i++)
                {
                    if (Levels[i].Position > LevelMax)
                    {
                        LevelMax = Levels[i].Position;
                    }
                    if (Levels[i].Position < LevelMin)
                    {
                        LevelMin = Levels[i].Position;
                    }
                }
                // Example: with Height 500, top margin 40, bottom margin 60 and positions 0 and
                // 10, the constant is -400/10 = -40. Position 0 then lands at 500 + 0 - 60 = 440,
                // the axis bottom, and position 10 at 500 - 400 - 60 = 40, the axis top.
                LevelConstant = -(Height - Objetos.Variables.MargenSupLOB - Objetos.Variables.MargenInfLOB) / (LevelMax - LevelMin);
                // When every position is equal, the range is zero, so the division yields infinity
                // or NaN. With the fallback of 1, every level lands at Height minus the bottom
                // margin.
                if (double.IsInfinity(LevelConstant) || double.IsNaN(LevelConstant))
                {
                    LevelConstant = 1f;
                }

                double Lvl_Y;
                for (int i = 0; i < Labels.Count; i++)
                {
                    Lvl_Y = Height + ((Levels[i].Position - LevelMin) * LevelConstant - Objetos.Variables.MargenInfLOB);
                    // Centres the label on its line using ActualHeight, which is 0 until WPF has
                    // laid the label out.
                    SetTop(Labels[i], Lvl_Y - Labels[i].ActualHeight / 2);
                    LevelLines[i].Y1 = LevelLines[i].Y2 = Lvl_Y;
                    LevelLines[i].X2 = TotalWidth; 
                }

                if (BackSection.Fill != null)
                {
                    // Expects the fill to be an ImageBrush over a BitmapImage, and keeps the
                    // image's aspect ratio at the new height.
                    BitmapImage BImage = (BitmapImage)((ImageBrush)BackSection.Fill).ImageSource;
                    BackSection.Width = BackSection.Height * BImage.Width / BImage.Height;
                }
            }
        }

        public void SetSectionImage(ImageBrush Brush, double Height, double Width)
        {
            BackSection.Fill = Brush;
            // The width follows the given image proportions at the current BackSection height,
            // which UpdateSize sets.
            BackSection.Width = BackSection.Height * Width / Height;
        }

        public void RemoveSectionImage()
        {
            BackSection.Fill = null;
        }

        public void ShowBackgroundImage()
        {
            // Each call flips between visible and collapsed, and the result is recorded in the
            // shared ShowLOBBackground flag.
            BackSection.Visibility = BackSection.Visibility != Visibility.Visible ? Visibility.Visible : Visibility.Collapsed;
            Objetos.Variables.ShowLOBBackground = BackSection.Visibility == Visibility.Visible;
        }

        public void ResetLevels()
        {
            foreach (TextBlock tB in Labels)
            {
                Children.Remove(tB);
            }

            foreach (System.Windows.Shapes.Line line in LevelLines)
            {
                Children.Remove(line);
            }



            // One dash pattern of 2 on, 2 off is shared by every level line.
            System.Windows.Media.DoubleCollection dashArray = new System.Windows.Media.DoubleCollection { 2, 2 };

            Labels.Clear();
            LevelLines.Clear();
            for (int i = 0; i < Levels.Count; i++)
            {
                // Labels start 5 px from the left and are 60 px wide, so they end at 65. Each line
                // therefore starts at 67, 2 px past its label.
                Labels.Add(new TextBlock { Text = Levels[i].Name, Width = 60, TextAlignment = TextAlignment.Right });
                SetLeft(Labels[i], 5);
                System.Windows.Shapes.Line newLine = new System.Windows.Shapes.Line { StrokeThickness = 1, Stroke = System.Windows.Media.Brushes.Black };
                newLine.X1 = 7 + Labels[i].Width;
                newLine.StrokeDashArray = dashArray;
                LevelLines.Add(newLine);
                Children.Add(Labels[i]);
                Children.Add(newLine);
            }
        }
    }
}
