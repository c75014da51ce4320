/*
 * Shows a strip of small icons beside a Gantt activity: overconsumption markers at activity and
 * project level, and pins for forced start dates. The constructor builds the icons, places them in
 * a one-row grid and calls UpdateIcons. UpdateIcons sets each icon's visibility from the
 * activity's state and totals ControlWidth. Clicks on the clickable icons go through
 * Option_MouseDown, which raises SelectedOption with the activity and the matching
 * GanttMenuOptions value.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace Smart.UI
{
    public class GanttMenu : Grid
    {
        /// <summary>
        /// Signature for SelectedOption: the handler receives the activity this menu was built for
        /// and the option for the icon that was clicked.
        /// </summary>
        public delegate void SelectedOptionHandler(Objetos.Activity Activity, GanttMenu.GanttMenuOptions GanttMenuOption);

        private readonly Rectangle ProjectOverConsumptionIcon;
        private readonly Rectangle ActivityOverConsuptionIcon;
        private readonly Rectangle UserStarDatePin;
        private readonly Rectangle SbaStarDatePin;
        private readonly Rectangle OptPin;
        private readonly Objetos.Activity Activity;
        public double Top { get => Canvas.GetTop(this); set => Canvas.SetTop(this, value); }
        public double Left { get => Canvas.GetLeft(this); set => Canvas.SetLeft(this, value); }
        /// <summary>
        /// Sum of the widths of the icons that UpdateIcons chose to show; it is reset to zero on
        /// every call.
        /// </summary>
        public double ControlWidth;
        public double Scale = 1;
        public event SelectedOptionHandler SelectedOption;
        public GanttMenu(Objetos.Activity Activity)
        {
            this.Activity = Activity;

            RowDefinitions.Add(new RowDefinition());
            ColumnDefinitions.Add(new ColumnDefinition());
            ColumnDefinitions.Add(new ColumnDefinition());
            ColumnDefinitions.Add(new ColumnDefinition());
            ColumnDefinitions.Add(new ColumnDefinition());

            UserStarDatePin = new Rectangle
            {
                Fill = new ImageBrush(new BitmapImage(new Uri("pack://application:,,,/Lanravio;component/img/chincheta.png"))),
                Height = 20,
                Width = 20,
            };
            UserStarDatePin.MouseDown += Option_MouseDown;
            UserStarDatePin.ToolTip = Lanravio.Properties.Resources.Forced_start_of_the_activity;

            // No MouseDown handler is attached to this pin, so it only shows its tooltip.
            SbaStarDatePin = new Rectangle
            {
                Fill = new ImageBrush(new BitmapImage(new Uri("pack://application:,,,/Lanravio;component/img/PinPoint.png"))),
                Height = 20,
                Width = 20,
            };
            SbaStarDatePin.ToolTip = Lanravio.Properties.Resources.Forced_start_of_the_Sub_activity;

            OptPin = new Rectangle
            {
                Fill = new ImageBrush(new BitmapImage(new Uri("pack://application:,,,/Lanravio;component/img/chincheta.png"))),
                Height = 20,
                Width = 20,
            };
            OptPin.MouseDown += Option_MouseDown;

            ProjectOverConsumptionIcon = new Rectangle
            {
                Fill = new ImageBrush(new BitmapImage(new Uri("pack://application:,,,/Lanravio;component/img/Hombre_rojo.png"))),
                Height = 20,
                Width = 20,
                ToolTip = Lanravio.Properties.Resources.Overconsumption_at_the_project_level_with_other_activities
            };
            ProjectOverConsumptionIcon.MouseDown += Option_MouseDown;

            ActivityOverConsuptionIcon = new Rectangle
            {
                Fill = new ImageBrush(new BitmapImage(new Uri("pack://application:,,,/Lanravio;component/img/Hombre_negro.png"))),
                Height = 20,
                Width = 20,
                ToolTip = Lanravio.Properties.Resources.Overconsumption_at_the_activity_level,
            };
            ActivityOverConsuptionIcon.MouseDown += Option_MouseDown;

            SetRow(ProjectOverConsumptionIcon, 0);
            SetRow(SbaStarDatePin, 0);
            SetRow(UserStarDatePin, 0);
            SetRow(OptPin, 0);
            SetRow(ActivityOverConsuptionIcon, 0);

            SetColumn(ProjectOverConsumptionIcon, 0);
            SetColumn(ActivityOverConsuptionIcon, 1);
            SetColumn(OptPin, 2);
            SetColumn(SbaStarDatePin, 3);
            SetColumn(UserStarDatePin, 4);

            Children.Add(ProjectOverConsumptionIcon);
            Children.Add(ActivityOverConsuptionIcon);
            Children.Add(OptPin);
            Children.Add(SbaStarDatePin);
            Children.Add(UserStarDatePin);

            // OptPin starts hidden, and UpdateIcons never changes its visibility.
            OptPin.Visibility = Visibility.Hidden;

            UpdateIcons();
        }


        /// <summary>
        /// Marks the press as handled before anything else, so it does not bubble to the elements
        /// that contain the menu. It then maps the clicked icon to an option. A click on OptPin
        /// matches no branch and raises nothing.
        /// </summary>
        private void Option_MouseDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            if (sender == UserStarDatePin)
            {
                SelectedOption(Activity, GanttMenuOptions.UserStarDate);
            }
            else if (sender == ProjectOverConsumptionIcon)
            {
                SelectedOption(Activity, GanttMenuOptions.ProjectOverconsumption);
            }
            else if (sender == ActivityOverConsuptionIcon)
            {
                SelectedOption(Activity, GanttMenuOptions.ActivityOverconsuption);
            }
        }

        public enum GanttMenuOptions
        {
            ProjectOverconsumption,
            ActivityOverconsuption,
            UserStarDate,
        }

        /// <summary>
        /// Recomputes each icon's visibility from the current Activity fields, so calling this
        /// again after the activity changes refreshes the strip.
        /// </summary>
        public void UpdateIcons()
        {
            ControlWidth = 0;


            // si está completada no se muestran
            // si no esta consumiendo más de lo disponible no se muestran
            // No es subactividad
            if (Activity.Tpcexecuted < 99.999 && Activity.OverConsumptionByActivity && Activity.IsFinal && !Activity.IsSubActivity && Activity.Tpcexecuted < 100)
            {
                // When Gantt_Show_Overconsumption is off the icon is Collapsed, but ControlWidth
                // still grows by 20.
                ActivityOverConsuptionIcon.Visibility = Objetos.Variables.Gantt_Show_Overconsumption ? Visibility.Visible : Visibility.Collapsed;
                string tooltip = "";
                int MaxLength = 50;
                // Builds one tooltip line for each resource whose MaxConsumption exceeds its
                // MaximunAvalability. Each line holds a bullet and the ID, an extra tab when the
                // ID is shorter than 10 characters, and the name cut to 50 characters with " ..."
                // appended when longer. A 60-character name keeps its first 50 characters.
                foreach (Objetos.ActivityResource Re in Activity.Resources)
                    if (Re.MaxConsumption > Re.Resource.MaximunAvalability)
                        tooltip += " · " + Re.Resource.ID + "\t" + (Re.Resource.ID.Length < 10 ? "\t" : "") + Re.Resource.Name.Substring(0, Math.Min(Re.Resource.Name.Length, MaxLength)) + (Re.Resource.Name.Length > MaxLength ? " ..." : "") + "\n";
                ActivityOverConsuptionIcon.ToolTip = Lanravio.Properties.Resources.Overconsumption_at_the_activity_level + "\n" + tooltip;
                ControlWidth += 20;
            }
            else
            {
                ActivityOverConsuptionIcon.Visibility = Visibility.Hidden;
            }

            // Uses the same visibility rules as the activity-level icon, but is driven by
            // OverConsumptionByProject and keeps the fixed tooltip set in the constructor.
            if (Activity.Tpcexecuted < 99.999 && Activity.OverConsumptionByProject && Activity.IsFinal && !Activity.IsSubActivity && Activity.Tpcexecuted < 100)
            {
                ProjectOverConsumptionIcon.Visibility = Objetos.Variables.Gantt_Show_Overconsumption ? Visibility.Visible : Visibility.Collapsed;
                ControlWidth += 20;
            }
            else
            {
                ProjectOverConsumptionIcon.Visibility = Visibility.Hidden;
            }

            // The user start pin and the sub-activity pin split on IsSubActivity, so at most one
            // of them is shown for a given activity.
            if (Activity.ForcedStart != null && Activity.IsFinal && !Activity.IsSubActivity)
            {
                UserStarDatePin.Visibility = Visibility.Visible;
                ControlWidth += 20;
            }
            else
            {
                UserStarDatePin.Visibility = Visibility.Hidden;
            }

            if (Activity.ForcedStart != null && Activity.IsFinal && Activity.IsSubActivity)
            {
                SbaStarDatePin.Visibility = Visibility.Visible;
                // The sub-activity pin adds 10 to ControlWidth, against 20 for each of the other
                // icons.
                ControlWidth += 10;
            }
            else
            {
                SbaStarDatePin.Visibility = Visibility.Hidden;
            }

        }
    }
}
