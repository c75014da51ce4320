/*
 * Defines CalendarMark, a highlighted date that applies to one year-month, to a month-day every
 * year, or to a day every month, and that round-trips through XML attributes. It also defines
 * CalendarPanel, a WPF control that lists the project's calendars in a grid and lets weekday
 * checkboxes set each calendar's rest days. It paints on c_calendar the date intervals of the
 * selected activity, resource or resource group. Selecting a calendar, activity or resource pushes
 * state into c_calendar through Restore, BoldDay, AddInterval, ExcludeFromInterval and
 * ConsolidateItervals. SetProject has to run first, since activity selection, calendar deletion
 * and list refresh read the Project field it sets. Lock stays true while checkboxes are set from
 * code, so that Cm_Checked, if it runs meanwhile, passes false as BoldDay's third argument.
 */
using Smart.Dialogos;
using Smart.Objetos;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml;
namespace Smart.Paneles
{
    public class CalendarMark
    {
        /// <summary>
        /// Only Regular, Anual and Monthly are set by the constructors; Custom can arrive only
        /// through FromXML, which rebuilds it as Monthly.
        /// </summary>
        public enum MarkType { Regular, Monthly, Anual, Custom }
        public int Year;
        public int Month;
        public int Day;
        public Brush Color;
        /// <summary>
        /// Every constructor overwrites this initializer, using Red when no brush is passed.
        /// </summary>
        public Brush Foreground = Brushes.Black;
        public MarkType Type;

        /// <summary>
        /// The key depends on the type: Regular combines year and month (Year 12, Month 3 gives
        /// 1203), Anual uses only the month, and Monthly or Custom use only the day. Two Regular
        /// marks in the same month therefore share an ID whatever their days.
        /// </summary>
        public int ID
        {
            get
            {
                if (Type == MarkType.Regular) return Year * 100 + Month;
                if (Type == MarkType.Anual) return Month;
                return Day;
            }
        }
        /// <summary>
        /// Regular mark for one specific year and month; Yellow background and Red foreground are
        /// used when the brushes are null.
        /// </summary>
        public CalendarMark(int Year, int Month, int Day, Brush Color = null, Brush Foreground = null)
        {
            this.Year = Year;
            this.Month = Month;
            this.Day = Day;
            this.Type = MarkType.Regular;
            this.Color = Color ?? Brushes.Yellow;
            this.Foreground = Foreground ?? Brushes.Red;
        }
        /// <summary>
        /// Anual mark repeating every year on this month and day; Year is left at 0.
        /// </summary>
        public CalendarMark(int Month, int Day, Brush Color = null, Brush Foreground = null)
        {
            this.Month = Month;
            this.Day = Day;
            this.Type = MarkType.Anual;
            this.Color = Color ?? Brushes.Yellow;
            this.Foreground = Foreground ?? Brushes.Red;
        }
        /// <summary>
        /// Monthly mark repeating on this day of every month; Year and Month are left at 0.
        /// </summary>
        public CalendarMark(int Day, Brush Color = null, Brush Foreground = null)
        {
            this.Day = Day;
            this.Type = MarkType.Monthly;
            this.Color = Color ?? Brushes.Yellow;
            this.Foreground = Foreground ?? Brushes.Red;
        }


        /// <summary>
        /// Writes one CalendarMark element with Year, Month, Day and Type attributes under Parent.
        /// Fields a type does not use are written as 0. The brushes are not written, so a loaded
        /// mark gets the constructor defaults.
        /// </summary>
        public void Save(XmlDocument Document, XmlNode Parent)
        {
            XmlNode Elemento = Document.CreateElement("CalendarMark");

            XmlAttribute PropYear = Document.CreateAttribute("Year");
            PropYear.Value = Year.ToString();
            Elemento.Attributes.Append(PropYear);

            XmlAttribute PropMonth = Document.CreateAttribute("Month");
            PropMonth.Value = Month.ToString();
            Elemento.Attributes.Append(PropMonth);

            XmlAttribute PropDay = Document.CreateAttribute("Day");
            PropDay.Value = Day.ToString();
            Elemento.Attributes.Append(PropDay);

            XmlAttribute PropType = Document.CreateAttribute("Type");
            PropType.Value = Type.ToString();
            Elemento.Attributes.Append(PropType);

            Parent.AppendChild(Elemento);
        }

        /// <summary>
        /// A missing attribute makes the indexer return null and the Value access throw; a
        /// non-numeric value makes int.Parse throw, and an unknown type name makes Enum.Parse
        /// throw.
        /// </summary>
        public static CalendarMark FromXML(XmlNode Node)
        {
            int Year = int.Parse(Node.Attributes["Year"].Value);
            int Month = int.Parse(Node.Attributes["Month"].Value);
            int Day = int.Parse(Node.Attributes["Day"].Value);
            MarkType Type = (MarkType)Enum.Parse(typeof(MarkType), Node.Attributes["Type"].Value);

            CalendarMark Output;
            // The constructor is picked by type so only the fields that type uses are carried
            // over; every type other than Regular or Anual goes through the day-only constructor
            // and becomes Monthly.
            if (Type == MarkType.Regular) Output = new CalendarMark(Year, Month, Day);
            else if (Type == MarkType.Anual) Output = new CalendarMark(Month, Day);
            else Output = new CalendarMark(Day);

            return Output;
        }
    }

    /// <summary>
    /// Lógica de interacción para CalendarPanel.xaml
    /// </summary>
    public partial class CalendarPanel : UserControl
    {
        private Calendario selected_calendar = null;

        /// <summary>
        /// SetProject replaces this with the project's own list, so adding or removing calendars
        /// elsewhere changes what the panel holds.
        /// </summary>
        public List<Calendario> Calendars { get; set; }

        /// <summary>
        /// Assigning the current calendar returns at once. Assigning null stores it but leaves
        /// c_calendar and the checkboxes as they were.
        /// </summary>
        public Calendario SelectedCalendar
        {
            get => selected_calendar;
            set
            {
                if (selected_calendar == value) return;
                selected_calendar = value;
                if (selected_calendar != null)
                {
                    c_calendar.Restore(selected_calendar);
                    Lock = true;
                    // A checked box means a working day, the inverse of RestDays; index 0 is
                    // Sunday through 6 for Saturday, matching BoldDay's first argument.
                    cm_sunday.IsChecked = !selected_calendar.RestDays[0];
                    c_calendar.BoldDay(0, (bool)cm_sunday.IsChecked, false);
                    cm_monday.IsChecked = !selected_calendar.RestDays[1];
                    c_calendar.BoldDay(1, (bool)cm_monday.IsChecked, false);
                    cm_tuesday.IsChecked = !selected_calendar.RestDays[2];
                    c_calendar.BoldDay(2, (bool)cm_tuesday.IsChecked, false);
                    cm_wensday.IsChecked = !selected_calendar.RestDays[3];
                    c_calendar.BoldDay(3, (bool)cm_wensday.IsChecked, false);
                    cm_thursday.IsChecked = !selected_calendar.RestDays[4];
                    c_calendar.BoldDay(4, (bool)cm_thursday.IsChecked, false);
                    cm_friday.IsChecked = !selected_calendar.RestDays[5];
                    c_calendar.BoldDay(5, (bool)cm_friday.IsChecked, false);
                    cm_saturday.IsChecked = !selected_calendar.RestDays[6];
                    c_calendar.BoldDay(6, (bool)cm_saturday.IsChecked, false);
                    Lock = false;
                    // Intervals are repainted after Restore because Restore may reset what
                    // c_calendar shows.
                    UpdateActivity();
                    // If selecting the grid row runs SelectionChanged, the equality check at the
                    // top of this setter stops the loop.
                    dg_calendars.SelectedItem = selected_calendar;
                }
            }
        }


        public Activity SelectedActivity
        {
            get => selected_activity;
            set
            {
                // Null is ignored, so the activity cannot be cleared here; only the
                // SelectedResource setter clears it.
                if (value == null || selected_activity == value) return;
                selected_activity = value;
                tb_selected_activity.Text = selected_activity == null ? "" : selected_activity.Id;
                // An activity without its own calendar falls back to the project's first calendar,
                // which requires SetProject to have run.
                tb_selected_calendar.Text = selected_activity.Calendar != null ? selected_activity.Calendar.Name : Project.Calendars[0].Name;
                dg_calendars.SelectedItem = selected_activity.Calendar != null ? selected_activity.Calendar : Project.Calendars[0];
                // The resource field is cleared directly, so UpdateResource does not run and the
                // next call paints the activity.
                selected_resource = null;
                if (selected_activity != null) gb_1.Header = Lanravio.Properties.Resources.Selected_Activity;
                UpdateActivity();
            }
        }

        Activity selected_activity;
        Proyect Project;


        public Resource SelectedResource
        {
            get => selected_resource;
            // There is no equality check, so assigning the same resource repaints it. Null is
            // accepted and leads UpdateResource to clear the intervals and redraw the marks.
            set
            {

                selected_resource = value;
                selected_activity = null;
                tb_selected_activity.Text = selected_resource == null ? "" : selected_resource.ID;
                if (selected_resource != null) gb_1.Header = Lanravio.Properties.Resources.Selected_Resource;
                UpdateResource();
            }
        }

        Resource selected_resource = null;

        public string SelectedType { get; set; } = null;

        bool Lock;
        public CalendarPanel()
        {

            InitializeComponent();
            Calendars = new List<Calendario>();
            Lock = false;
        }

        public void SetProject(Proyect Project)
        {
            // Without calendars nothing is set, not even Project, so the members that read Project
            // fail until a project with calendars is given.
            if (Project.Calendars == null || Project.Calendars.Count == 0) return;
            Calendars = Project.Calendars;
            this.DataContext = Project;
            this.Project = Project;
            Calendario d = Calendars[0];
            dg_calendars.ItemsSource = Calendars;
            SelectedCalendar = d;
            // SelectedCalendar returns early when the first calendar was already selected, so the
            // checkbox sync is repeated here to be sure the boxes match it.
            Lock = true;
            cm_sunday.IsChecked = !d.RestDays[0];
            c_calendar.BoldDay(0, (bool)cm_sunday.IsChecked, false);
            cm_monday.IsChecked = !d.RestDays[1];
            c_calendar.BoldDay(1, (bool)cm_monday.IsChecked, false);
            cm_tuesday.IsChecked = !d.RestDays[2];
            c_calendar.BoldDay(2, (bool)cm_tuesday.IsChecked, false);
            cm_wensday.IsChecked = !d.RestDays[3];
            c_calendar.BoldDay(3, (bool)cm_wensday.IsChecked, false);
            cm_thursday.IsChecked = !d.RestDays[4];
            c_calendar.BoldDay(4, (bool)cm_thursday.IsChecked, false);
            cm_friday.IsChecked = !d.RestDays[5];
            c_calendar.BoldDay(5, (bool)cm_friday.IsChecked, false);
            cm_saturday.IsChecked = !d.RestDays[6];
            c_calendar.BoldDay(6, (bool)cm_saturday.IsChecked, false);
            Lock = false;
            // c_calendar receives the project only after the calendar and rest days are in place.
            c_calendar.SetProject(Project);
        }



        public void UpdateCalendar()
        {
            if (selected_activity != null && selected_activity.Calendar != null)
            {
                dg_calendars.SelectedItem = selected_activity.Calendar;
            }
        }

        /// <summary>
        /// The grid is rebound only when the selected activity has its own calendar; otherwise the
        /// list shown is left unchanged.
        /// </summary>
        public void UpdateCalendarList()
        {
            if (SelectedActivity != null && SelectedActivity.Calendar != null)
            {
                dg_calendars.ItemsSource = Project.Calendars;
                SelectedCalendar = SelectedActivity.Calendar;
            }
        }

        /// <summary>
        /// Sub-activities get a colour from their index within selected_activity, so a parent
        /// activity must be selected. With 4 ranges, 6 rows and index 9: range is floor(9/4) % 4 =
        /// 2 and row is 9 % 6 = 3, so each channel is rangosRGB[2] times MatrizRGB[3, channel].
        /// Otherwise the activity's own brush is returned.
        /// </summary>
        public Brush Compute_SubAct_Color(Activity act)
        {
            if (act.IsSubActivity && Variables.Show_SubAc_Color == true)
            {
                double indice = selected_activity.GetSubActIndex(act);
                double R, G, B;
                int num_rangos = (int)(Math.Floor(indice / Variables.rangosRGB.Count()) % Variables.rangosRGB.Count());
                int ind_columnaRGB = (int)(indice % Variables.FilasRGB);
                R = Variables.rangosRGB[num_rangos] * Variables.MatrizRGB[ind_columnaRGB, 0];
                G = Variables.rangosRGB[num_rangos] * Variables.MatrizRGB[ind_columnaRGB, 1];
                B = Variables.rangosRGB[num_rangos] * Variables.MatrizRGB[ind_columnaRGB, 2];
                Brush SubAct_Color = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, (byte)R, (byte)G, (byte)B));
                return SubAct_Color;
            }
            else
            return act.Brush;
            
        }

        
        /// <summary>
        /// Rebuilds c_calendar's intervals for the selected activity; each branch ends with
        /// ConsolidateItervals after all intervals and exclusions are added.
        /// </summary>
        public void UpdateActivity()
        {

            
            if (SelectedActivity != null && SelectedActivity.Calendar != null)
            {
                tb_selected_calendar.Text = selected_activity.Calendar.Name;
            }


            if (selected_activity != null)
            {
                Brush color = SelectedActivity.Brush;
                c_calendar.ClearInterval();

                // A discontinuous activity is drawn as two intervals around its break. With
                // real_duration 10, ContinuousGapStartingIndex 3 and ContinuousGap 2, the first
                // covers 3 days from StartDate and the second starts 5 days later and lasts 10 - 3
                // - 2 = 5 days.
                if (!selected_activity.Continuous && selected_activity.ContinuousGap > 0)  //actividad discontinua
                {
                    c_calendar.AddInterval(selected_activity, selected_activity.StartDate, (int)selected_activity.ContinuousGapStartingIndex, color);
                    c_calendar.AddInterval(selected_activity, selected_activity.StartDate.AddDays(selected_activity.ContinuousGapStartingIndex + selected_activity.ContinuousGap),
                        (int)selected_activity.real_duration - (int)selected_activity.ContinuousGapStartingIndex - (int)selected_activity.ContinuousGap, color);

                    for (int i = 0; i < selected_activity.Gaps.Count; i++)
                    {
                        c_calendar.ExcludeFromInterval(selected_activity.StartDate, selected_activity.Gaps[i]);
                    }

                    c_calendar.ConsolidateItervals();
                    return;
                }


                // A process is drawn through its sub-activities, each with its own colour and
                // gaps, not as one block.
                if (selected_activity.IsProcess)
                {
                    foreach (Activity act in selected_activity.SubActivities)
                    {
                        c_calendar.AddInterval(act, act.StartDate, act.real_duration, Compute_SubAct_Color(act));
                        for (int i = 0; i < act.Gaps.Count; i++) c_calendar.ExcludeFromInterval(act.StartDate, act.Gaps[i]);
                    }

                    c_calendar.ConsolidateItervals();
                    return;
                }

                c_calendar.AddInterval(selected_activity, selected_activity.StartDate, selected_activity.real_duration, color);
                // For a plain activity, gaps are removed only when it is final.
                if (selected_activity.IsFinal)
                    for (int i = 0; i < selected_activity.Gaps.Count; i++)
                        c_calendar.ExcludeFromInterval(selected_activity.StartDate, selected_activity.Gaps[i]);
                c_calendar.ConsolidateItervals();
            }
            else
            {
                // With no activity, only the marks are redrawn.
                c_calendar.ClearInterval();
                c_calendar.UpdateMarks();
            }
        }

        /// <summary>
        /// Draws every activity of the selected resource. Discontinuous ones are split as in
        /// UpdateActivity and use the application brush br_calendar_recurso; continuous ones pass a
        /// null brush. Gaps are not excluded here.
        /// </summary>
        private void UpdateResource()
        {
            if (selected_resource != null)
            {
                c_calendar.ClearInterval();

                foreach (Activity a in selected_resource.Activities)
                {
                    if (!a.Continuous && a.ContinuousGap > 0)  //actividad discontinua
                    {
                        c_calendar.AddInterval(selected_activity, a.StartDate, (int)a.ContinuousGapStartingIndex, (Brush)Application.Current.Resources["br_calendar_recurso"]);
                        c_calendar.AddInterval(selected_activity, a.StartDate.AddDays(a.ContinuousGapStartingIndex + a.ContinuousGap),
                            (int)a.real_duration - (int)a.ContinuousGapStartingIndex - (int)a.ContinuousGap, (Brush)Application.Current.Resources["br_calendar_recurso"]);
                    }
                    else c_calendar.AddInterval(selected_activity, a.StartDate, a.real_duration, null);
                }
                c_calendar.ConsolidateItervals();
            }
            else
            {
                c_calendar.ClearInterval();
                c_calendar.UpdateMarks();
            }
        }

        /// <summary>
        /// The sender picks the weekday; any box other than Monday to Saturday maps to 0, Sunday.
        /// </summary>
        private void Cm_Checked(object sender, RoutedEventArgs e)
        {
            if (selected_calendar == null) return;
            int pos = 0;
            if (sender == cm_monday) pos = 1;
            else if (sender == cm_tuesday) pos = 2;
            else if (sender == cm_wensday) pos = 3;
            else if (sender == cm_thursday) pos = 4;
            else if (sender == cm_friday) pos = 5;
            else if (sender == cm_saturday) pos = 6;

            CheckBox sent = (CheckBox)sender;
            // Working days are counted before this change is applied.
            int dias = 0;
            for (int i = 0; i < selected_calendar.RestDays.Length; i++)
                if (!selected_calendar.RestDays[i])
                    dias++;

            // Keeps at least one rest day: with six working days, checking the seventh box is
            // reverted before RestDays is written, so that day stays a rest day.
            if (dias >= 6)
                if (sent.IsChecked == true)
                {
                    sent.IsChecked = false;
                }

            selected_calendar.RestDays[pos] = !(sent.IsChecked == true);
            // The bold state is redrawn at once, and the last argument is false while Lock is held
            // by the code that syncs the boxes.
            c_calendar.BoldDay(pos, sent.IsChecked == true, !Lock);
        }

        /// <summary>
        /// Same drawing as UpdateResource, but over every activity of every resource in the set,
        /// consolidated once at the end. An empty set clears the intervals and redraws the marks.
        /// </summary>
        public void SelectGroup(HashSet<Resource> SelectedResources)
        {

            if (SelectedResources.Count > 0)
            {
                c_calendar.ClearInterval();

                
                foreach (Resource r in SelectedResources) {
                    foreach (Activity a in r.Activities)
                    {
                        if (!a.Continuous && a.ContinuousGap > 0)  //actividad discontinua
                        {
                            c_calendar.AddInterval(selected_activity, a.StartDate, (int)a.ContinuousGapStartingIndex, (Brush)Application.Current.Resources["br_calendar_recurso"]);
                            c_calendar.AddInterval(selected_activity, a.StartDate.AddDays(a.ContinuousGapStartingIndex + a.ContinuousGap),
                                (int)a.real_duration - (int)a.ContinuousGapStartingIndex - (int)a.ContinuousGap, (Brush)Application.Current.Resources["br_calendar_recurso"]);
                        }
                        else c_calendar.AddInterval(selected_activity, a.StartDate, a.real_duration, null);
                    }
                }
                c_calendar.ConsolidateItervals();
            }
            else
            {
                c_calendar.ClearInterval();
                c_calendar.UpdateMarks();
            }
        }

        private void SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A row that is not a Calendario, such as the new-item placeholder, yields null, which
            // the setter stores without touching the view.
            SelectedCalendar = dg_calendars.SelectedItem as Calendario;
        }

        private void DatePicker_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {

        }

        /// <summary>
        /// Forwards the changed field name so c_calendar can react to a new start date.
        /// </summary>
        private void SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            c_calendar.CallUpdate("StartDate");
        }

        private void Dg_calendars_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // The placeholder row of an editable grid is recognised by its ToString text and is
            // never deleted.
            if (dg_calendars.SelectedItem == null || dg_calendars.SelectedItem.ToString() == "{NewItemPlaceholder}") return;
            if (e.Key == System.Windows.Input.Key.Delete)
            {
                Calendario Selected = (Calendario)dg_calendars.SelectedItem;
                // Calendars named "Resources calendar" or "Project Calendar", and the first two
                // rows, are protected from deletion.
                if (Selected.Name == "Resources calendar" || Selected.Name == "Project Calendar" || dg_calendars.SelectedIndex <= 1)
                {
                    MessageBox.Show(Selected.Name + " " + Lanravio.Properties.Resources.cannot_be_deleted, Lanravio.Properties.Resources.Invalid_Operation);
                }
                else
                {
                    Project.RemoveCalendar(Selected);
                    // Setting ItemsSource to null and back forces the grid to refresh from the
                    // changed list.
                    dg_calendars.ItemsSource = null;
                    dg_calendars.ItemsSource = Project.Calendars;
                    // After removal the selection moves to the current activity's calendar, or to
                    // null when there is none.
                    SelectedCalendar = SelectedActivity?.Calendar;
                }
                // Delete is marked handled in both branches so the grid's own row deletion does
                // not also run.
                e.Handled = true;
            }
        }

        public void GoToDate(DateTime Date)
        {
            c_calendar.GoToDate(Date);
        }

        private void SelectedDeadLineChanged(object sender, SelectionChangedEventArgs e)
        {
            // Forwards the changed field name so c_calendar can react to a new deadline.
            c_calendar.CallUpdate("DeadLine");
        }

        private void Minimize(object sender, System.Windows.RoutedEventArgs e)
        {
            // Collapsing the first column to zero width hides the calendar list without removing
            // it.
            dg_cal.ColumnDefinitions[0].Width = new GridLength(0);
            bt_minimize.Visibility = Visibility.Hidden;
            bt_maximize.Visibility = Visibility.Visible;
        }

        private void Maximize(object sender, System.Windows.RoutedEventArgs e)
        {
            // Restores a fixed 200-unit width, not any width the column had before it was
            // minimised.
            dg_cal.ColumnDefinitions[0].Width = new GridLength(200);
            bt_minimize.Visibility = Visibility.Visible;
            bt_maximize.Visibility = Visibility.Hidden;
        }
    }
}
