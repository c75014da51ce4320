/*
 * Moves a section (cut) plane through the model shown in three xbim 3D drawing controls of a
 * PruebaBim panel. The constructor pads the model bounds by one unit, finds their centre and
 * starts in top-cut mode. The Front, Top and Side buttons each pick an axis-aligned normal and set
 * the slider range to that axis. The slider and the position boxes then move the plane along that
 * axis. Every change ends in Actualizar, which rotates the position and the normal by the angles
 * in the normal boxes and applies the result to the main control, and to the two secondary ones
 * unless a single view is shown. LockUpdate stops the handlers from re-entering each other when
 * one control writes to another.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using Smart.Objetos;
using Smart.Paneles;
using Xbim.Common.Geometry;
using Xbim.Presentation;
using System.Windows.Media.Media3D;
using System.Windows.Media;

namespace Smart.Dialogos
{
    public partial class CuttingPlane : Window
    {
        private readonly PruebaBim pBim;
        private readonly DrawingControl3D dc1;
        private readonly DrawingControl3D dc2;
        private readonly DrawingControl3D dc3;
        Point3D PlanePos;
        Point3D PlaneNor;

        Point3D Centroide;
        Point3D Min;
        Point3D Max;

        /// <summary>
        /// Static, so every instance shares it; the constructor sets it to true and ClosePanel sets
        /// it back to false.
        /// </summary>
        public static bool IsOpen;
        bool FrontCut_Active;
        bool TopCut_Active;
        bool SideCut_Active;
        /// <summary>
        /// Held true while code writes to the slider or the value boxes, so their change handlers
        /// return at once instead of recomputing the plane.
        /// </summary>
        bool LockUpdate;

        double OldValue;

        public CuttingPlane(PruebaBim pBim, XbimRect3D bounds)
        {
            IsOpen = true;
            InitializeComponent();
            Owner = Application.Current.MainWindow;
            this.pBim = pBim;
            this.dc1 = pBim.DrawingControl_Main;
            this.dc2 = pBim.DrawingControl_SecondaryUp;
            this.dc3 = pBim.DrawingControl_SecondaryDown;
            
            ShowCutPlane.Background = new SolidColorBrush(Color.FromRgb(198, 238, 198));
            HideCutPlane.Background = new SolidColorBrush(Color.FromRgb(255, 255, 255));

            bt_SideCut.Background = bt_TopCut.Background = bt_FrontCut.Background = new SolidColorBrush(Color.FromRgb(255, 255, 255));

            // The bounds are widened by 1 on every side so the slider can move the plane fully
            // clear of the model: Min.X 0 and Max.X 10 become -1 and 11, giving Centroide.X 5.
            Min = new Point3D(bounds.Min.X - 1, bounds.Min.Y - 1, bounds.Min.Z - 1);
            Max = new Point3D(bounds.Max.X + 1, bounds.Max.Y + 1, bounds.Max.Z + 1);
            Centroide = new Point3D((Max.X + Min.X) / 2, (Max.Y + Min.Y) / 2, (Max.Z + Min.Z) / 2);

            TopCut_Active = false;
            // TopCut_Active is false here, so TopCut takes its first-press branch: normal
            // (0,0,-1), slider over the Z range, plane at the centre Z.
            TopCut(null, null);
        }

        /// <summary>
        /// An empty, unstarted placeholder; each Actualizar call replaces it with a new task.
        /// </summary>
        private Task task = new Task(() => { });
        private void DoubleUpDown_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Value-changed events can fire while InitializeComponent is still building the
            // controls, so the handler does nothing until all of them exist.
            if (pXX == null || pYY == null || pZZ == null || slider == null) return;
            if (LockUpdate) return;
            if (e.NewValue == null) return;

            // Each case is chosen by the control's XAML name. The normal boxes only fall through
            // to Actualizar, which reads their values directly.
            switch (((System.Windows.FrameworkElement)sender).Name)
            {
                case "pXX":
                    // The position box sets one coordinate. The slider is mirrored only when this
                    // axis is the active cut, and it is written under the lock so CutSliderChanged
                    // returns without a second Actualizar.
                    PlanePos.X = (double)pXX.Value;
                    if (FrontCut_Active)
                    {
                        LockUpdate = true;
                        slider.Value = (double)e.NewValue;
                        LockUpdate = false;
                    }
                    break;
                case "pYY":
                    PlanePos.Y = (double)pYY.Value;
                    if (SideCut_Active)
                    {
                        LockUpdate = true;
                        slider.Value = (double)e.NewValue;
                        LockUpdate = false;
                    }
                    break;
                case "pZZ":
                    PlanePos.Z = (double)pZZ.Value;
                    if (TopCut_Active)
                    {
                        LockUpdate = true;
                        slider.Value = (double)e.NewValue;
                        LockUpdate = false;
                    }
                    break;
                case "nmXX":
                    break;
                case "nmYY":
                    break;
                case "nmZZ":
                    break;

            }

            ShowCutPlane.Background = new SolidColorBrush(Color.FromRgb(198, 238, 198));
            HideCutPlane.Background = new SolidColorBrush(Color.FromRgb(255, 255, 255));

            Actualizar();
        }

        private void Actualizar()
        {
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;

            // Returns before the lock is taken and before the wait cursor is reset when the normal
            // boxes are not built yet or are empty.
            if (nmXX == null || nmYY == null || nmZZ == null) return;
            if (nmXX.Value == null || nmYY.Value == null || nmZZ.Value == null) return;
            // Taken so that writing the position boxes below does not start
            // DoubleUpDown_ValueChanged again.
            LockUpdate = true;

            pXX.Value = PlanePos.X;
            pYY.Value = PlanePos.Y;
            pZZ.Value = PlanePos.Z;
            // Each normal box holds an angle in degrees, and 90 degrees means no turn about that
            // axis. For the front preset the normal (-1,0,0) shows 180, 90 and 90, so alpha is π/2
            // and beta and gamma are 0. A turn about X leaves (-1,0,0) and the position (x,0,0) as
            // they are, so each preset plane is applied unchanged.
            float alpha = (float)(((double)nmXX.Value - 90) * Math.PI / 180);
            float beta = (float)((double)(((double)nmYY.Value - 90) * Math.PI / 180));
            float gamma = (float)(((double)nmZZ.Value - 90) * Math.PI / 180);

            Point3D RotatedVector = Rotate(PlanePos, alpha, beta, gamma);
            Point3D RotatedNormal = Rotate(PlaneNor, alpha, beta, gamma);
            // The task runs off the UI thread and marshals back through Dispatcher.Invoke, because
            // SetCutPlane works on WPF controls. The position is passed relative to Centroide.
            task = new Task(() =>
            {
                Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(() =>
                {
                    this.dc1.SetCutPlane(RotatedVector.X - Centroide.X, RotatedVector.Y - Centroide.Y, RotatedVector.Z - Centroide.Z, RotatedNormal.X, RotatedNormal.Y, RotatedNormal.Z);
                    // The secondary controls are updated only when Variables.IFC_ShowSingle is
                    // false.
                    if (!Variables.IFC_ShowSingle) this.dc2.SetCutPlane(RotatedVector.X - Centroide.X, RotatedVector.Y - Centroide.Y, RotatedVector.Z - Centroide.Z, RotatedNormal.X, RotatedNormal.Y, RotatedNormal.Z);
                    if (!Variables.IFC_ShowSingle) this.dc3.SetCutPlane(RotatedVector.X - Centroide.X, RotatedVector.Y - Centroide.Y, RotatedVector.Z - Centroide.Z, RotatedNormal.X, RotatedNormal.Y, RotatedNormal.Z);
                }));
            });
            task.Start();

            // The lock is released and the cursor reset right after the task starts, which may be
            // before the plane has been applied.
            LockUpdate = false;
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
        }

        /// <summary>
        /// Applies the stored plane again after HidePlane, because PlanePos and PlaneNor are kept
        /// while the plane is hidden.
        /// </summary>
        private void ShowPlane(object sender, RoutedEventArgs e)
        {
            ShowCutPlane.Background = new SolidColorBrush(Color.FromRgb(198, 238, 198));
            HideCutPlane.Background = new SolidColorBrush(Color.FromRgb(255, 255, 255));
            Actualizar();
        }



        /// <summary>
        /// Clears all three controls regardless of IFC_ShowSingle and leaves the stored plane in
        /// place.
        /// </summary>
        public void HidePlane(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
            this.dc1.ClearCutPlane();
            this.dc2.ClearCutPlane();
            this.dc3.ClearCutPlane();

            ShowCutPlane.Background = new SolidColorBrush(Color.FromRgb(255, 255, 255));
            HideCutPlane.Background = new SolidColorBrush(Color.FromRgb(251, 199, 185));
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
        }
        /// <summary>
        /// Moves only the coordinate of the active axis. Every button handler leaves exactly one
        /// flag true, so at most one branch applies.
        /// </summary>
        private void CutSliderChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (LockUpdate) return;
            if (TopCut_Active) PlanePos.Z = slider.Value;
            else if (FrontCut_Active) PlanePos.X = slider.Value;
            else if (SideCut_Active) PlanePos.Y = slider.Value;
            ShowCutPlane.Background = new SolidColorBrush(Color.FromRgb(198, 238, 198));
            HideCutPlane.Background = new SolidColorBrush(Color.FromRgb(255, 255, 255));
            Actualizar();
            OldValue = slider.Value;
        }

        /// <summary>
        /// Rotates about the fixed X axis by alpha, then about Y by beta, then about Z by gamma.
        /// The order matters because rotations do not commute.
        /// </summary>
        private Point3D Rotate(Point3D point, double alpha, double beta, double gamma)
        {
            // Rotación en X
            double cosAlpha = Math.Cos(alpha);
            double sinAlpha = Math.Sin(alpha);

            double cosBeta = Math.Cos(beta);
            double sinBeta = Math.Sin(beta);

            double cosGamma = Math.Cos(gamma);
            double sinGamma = Math.Sin(gamma);

            double x1 = point.X;
            double y1 = point.Y;
            double z1 = point.Z;

            double x2 = x1;
            double y2 = y1 * cosAlpha - z1 * sinAlpha;
            double z2 = y1 * sinAlpha + z1 * cosAlpha;

            // Rotation about Y.
            double x3 = x2 * cosBeta + z2 * sinBeta;
            double y3 = y2;
            double z3 = -x2 * sinBeta + z2 * cosBeta;

            // Rotation about Z.
            double x4 = x3 * cosGamma - y3 * sinGamma;
            double y4 = x3 * sinGamma + y3 * cosGamma;
            double z4 = z3;

            return new Point3D(x4, y4, z4);
        }

        /// <summary>
        /// The first press sets the normal to (-1,0,0) and puts the plane at the centre X. Pressing
        /// again while front is active flips the normal's sign and keeps the position, so the other
        /// side of the plane is cut away.
        /// </summary>
        private void FrontCut(object sender, RoutedEventArgs e)
        {

            LockUpdate = true;
            bt_FrontCut.Background = new SolidColorBrush(Color.FromRgb(198, 238, 198));
            bt_TopCut.Background = bt_SideCut.Background = new SolidColorBrush(Color.FromRgb(255, 255, 255));

            PlaneNor = new Point3D(FrontCut_Active ? PlaneNor.X * -1 : -1, 0, 0);
            // The angles are the arccosine of each normal component, in degrees: (-1,0,0) gives
            // 180, 90 and 90.
            nmXX.Value = Math.Acos(PlaneNor.X) * 180 / Math.PI;
            nmYY.Value = Math.Acos(PlaneNor.Y) * 180 / Math.PI;
            nmZZ.Value = Math.Acos(PlaneNor.Z) * 180 / Math.PI;

            // These components of the normal are zero in this preset, so the plane's Y and Z go
            // back to 0.
            PlanePos.Y = PlaneNor.Y;
            PlanePos.Z = PlaneNor.Z;

            slider.Minimum = Min.X;
            slider.Maximum = Max.X;

            if (FrontCut_Active == false)
            {
                FrontCut_Active = true;
                PlanePos.X = Centroide.X;
                slider.Value = Centroide.X;
            }
            
            TopCut_Active = false;
            SideCut_Active = false;

            LockUpdate = false;
            Actualizar();
        }
        private void TopCut(object sender, RoutedEventArgs e)
        {
            LockUpdate = true;
            bt_FrontCut.Background = new SolidColorBrush(Color.FromRgb(255, 255, 255));
            bt_TopCut.Background = new SolidColorBrush(Color.FromRgb(198, 238, 198));
            bt_SideCut.Background = new SolidColorBrush(Color.FromRgb(255, 255, 255));

            // Same pattern as FrontCut on Z: (0,0,-1) first, flipped on a repeated press, with the
            // boxes showing 90, 90 and 180.
            PlaneNor = new Point3D(0, 0, TopCut_Active ? PlaneNor.Z * -1 : -1);
            nmXX.Value = Math.Acos(PlaneNor.X) * 180 / Math.PI;
            nmYY.Value = Math.Acos(PlaneNor.Y) * 180 / Math.PI;
            nmZZ.Value = Math.Acos(PlaneNor.Z) * 180 / Math.PI;

            PlanePos.X = PlaneNor.X;
            PlanePos.Y = PlaneNor.Y;

            slider.Minimum = Min.Z;
            slider.Maximum = Max.Z;

            if (TopCut_Active == false)
            {
                TopCut_Active = true;
                PlanePos.Z = Centroide.Z;
                slider.Value = Centroide.Z;
            }

            FrontCut_Active = false;
            SideCut_Active = false;

            LockUpdate = false;
            Actualizar();
        }
        private void SideCut(object sender, RoutedEventArgs e)
        {
            LockUpdate = true;
            bt_FrontCut.Background = bt_TopCut.Background = new SolidColorBrush(Color.FromRgb(255, 255, 255));
            bt_SideCut.Background = new SolidColorBrush(Color.FromRgb(198, 238, 198));

            // This preset starts from +1 on Y; the front and top presets start from -1. A repeated
            // press flips it.
            PlaneNor = new Point3D(0, SideCut_Active ? PlaneNor.Y * -1 : 1, 0);
            nmXX.Value = Math.Acos(PlaneNor.X) * 180 / Math.PI;
            nmYY.Value = Math.Acos(PlaneNor.Y) * 180 / Math.PI;
            nmZZ.Value = Math.Acos(PlaneNor.Z) * 180 / Math.PI;

            PlanePos.X = PlaneNor.X;
            PlanePos.Z = PlaneNor.Z;

            // The minimum is the lower of -Max.Y and Min.Y: with Min.Y -1 and Max.Y 11 the slider
            // runs from -11 to 11.
            slider.Minimum = Math.Min(-Max.Y, Min.Y);
            slider.Maximum = Max.Y;

            if (SideCut_Active == false)
            {
                SideCut_Active = true;
                PlanePos.Y = Centroide.Y;
                slider.Value = Centroide.Y;
            }

            FrontCut_Active = false;
            TopCut_Active = false;

            LockUpdate = false;
            Actualizar();
        }

        /// <summary>
        /// Clears the plane from all three controls and marks the dialog closed.
        /// </summary>
        private void ClosePanel(object sender, EventArgs e)
        {
            HidePlane(null, null);
            IsOpen = false;
        }
    }
}
