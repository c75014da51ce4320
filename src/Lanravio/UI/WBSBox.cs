/*
 * Shows one Activity as a canvas the size of a WBS box, holding a border with the activity's Id
 * centred inside. Hovering switches the cursor to a hand. Update refreshes the text, because the
 * Id is copied into the TextBlock and is not bound.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Smart.Objetos;


namespace Lanravio.UI
{
    class WBSBox : Canvas
    {
        public Activity Activity;
        private readonly TextBlock TextBlockId;
        private readonly Border Border;

        /// <summary>
        /// Top and Left wrap the Canvas attached properties, so they place the box only when its
        /// parent is a Canvas.
        /// </summary>
        public double Top
        {
            get => Canvas.GetTop(this);
            set => Canvas.SetTop(this, value);
        }

        public double Left
        {
            get => Canvas.GetLeft(this);
            set => Canvas.SetLeft(this, value);
        }

        public WBSBox(Activity activity)
        {
            Activity = activity;
            Height = Variables.WBS_BoxHeigth;
            Width = Variables.WBS_BoxWidth;

            Border = new Border { Width = Variables.WBS_BoxWidth, Height = 44 };
            Children.Add(Border);

            TextBlockId = new TextBlock
            {
                Text = Activity.Id,

                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                FontSize = 12
            };
            Border.Child = TextBlockId;

            MouseEnter += MouseOverBox;
            MouseLeave += MouseLeaveBox;

            // Centres the 44-high border vertically: with a box height of 60 its top is 60/2 -
            // 44/2 = 8.
            Canvas.SetTop(Border, Variables.WBS_BoxHeigth / 2 - Border.Height / 2);
        }


        private void MouseOverBox(object sender, MouseEventArgs e)
        {
            // Mouse.OverrideCursor applies to the whole application, so MouseLeaveBox sets it back
            // to null.
            Mouse.OverrideCursor = Cursors.Hand;
        }

        private void MouseLeaveBox(object sender, MouseEventArgs e)
        {
            Mouse.OverrideCursor = null;
        }

        public void Update()
        {
            TextBlockId.Text = Activity.Id;
        }



    }
}
