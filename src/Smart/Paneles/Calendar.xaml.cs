/*
 * Shows half a year as a 2-by-3 grid of MonthCalendar panels and lets the user mark non-working
 * days on them through a right-click menu. Marks are kept in four stores: one-off dates keyed by
 * Year*100+Month, dates that recur every year keyed by month, day numbers that recur every month,
 * and per-day custom marks that paint an activity's date span. UpdateMarks paints every store onto
 * the visible months through MonthCalendar.MarkDay. Removal unpaints single cells through
 * UnMarkDay, so each change is followed by UpdateMarks to redraw what remains. Changes are
 * announced through the CalendarUpdated event, and Restore swaps in the stores of a Calendario
 * object whose rest-day table also limits which days can be selected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Smart.Objetos;
using Smart.Reports;

namespace Smart.Paneles
{
    /// <summary>
    /// Lógica de interacción para Calendar.xaml
    /// </summary>
    public partial class Calendar : UserControl
    {
        /// <summary>
        /// One-off marks grouped in lists. UpdateMarks, IsMarked and RemoveMark look a list up by
        /// Year*100+Month, e.g. 202403 for March 2024, while Add_Daily_Mark files new marks under
        /// the mark's ID.
        /// </summary>
        public Dictionary<int, List<CalendarMark>> DayMarks { get; private set; }
        /// <summary>
        /// Marks that repeat every year, grouped by month number 1–12 and told apart within a list
        /// by day.
        /// </summary>
        public Dictionary<int, List<CalendarMark>> YearlyMarks { get; private set; }
        /// <summary>
        /// Day-of-month numbers that repeat in every month, so each one is painted into all six
        /// visible panels.
        /// </summary>
        public List<CalendarMark> MonthlyMarks { get; private set; }
        /// <summary>
        /// Marks painted for an activity's date span, keyed like DayMarks by Year*100+Month.
        /// UpdateInterval builds them and ClearInterval empties them.
        /// </summary>
        public Dictionary<int, List<CalendarMark>> CustomMarks;
        public delegate void CalendarUpdatedHandler(string Event);
        /// <summary>
        /// Raised with a short event name, such as "AddDailyMark" or "RemoveMark", after the marks
        /// change.
        /// </summary>
        public event CalendarUpdatedHandler CalendarUpdated;
        /// <summary>
        /// One right-click delegate, created once and passed to every panel, so all date cells
        /// share the same handler.
        /// </summary>
        readonly MouseButtonEventHandler showMenuHandler;
        private const int calendar_rows = 2;
        private const int calendar_columns = 3;
        /// <summary>
        /// Panels indexed [row, column]; the panel at [r, c] shows month period*6 + r*3 + c + 1.
        /// </summary>
        private readonly MonthCalendar[,] calendars;
        /// <summary>
        /// Day cell last chosen by right-click; the context-menu actions read their date from it.
        /// </summary>
        private CalendarDay SelectedDay;
        private int year;
        /// <summary>
        /// Half of the year on screen: 0 for January–June, 1 for July–December.
        /// </summary>
        private int period;
        private Proyect Project;
        /// <summary>
        /// Set only by Restore. While it is null, the rest-day filter in ShowMenu and RemoveMark is
        /// skipped.
        /// </summary>
        private Calendario CCalendar;

        public Calendar()
        {
            InitializeComponent();
            DateTime Today = DateTime.Today;
            year = Today.Year;
            // Months 1–6 give period 0 and months 7–12 give period 1, so in August the label reads
            // e.g. "2024-2".
            period = (Today.Month <= 6) ? 0 : 1;
            tb_period.Text = year + "-" + (period + 1);

            DayMarks = new Dictionary<int, List<CalendarMark>>();
            YearlyMarks = new Dictionary<int, List<CalendarMark>>();
            MonthlyMarks = new List<CalendarMark>();
            CustomMarks = new Dictionary<int, List<CalendarMark>>();
            calendars = new MonthCalendar[calendar_rows, calendar_columns];
            // Rows and columns are added in code, so the grid's shape follows the two constants.
            for (int c = 0; c < calendar_columns; c++)
            {
                g_calendar.ColumnDefinitions.Add(new ColumnDefinition());
            }
            for (int r = 0; r < calendar_rows; r++)
            {
                g_calendar.RowDefinitions.Add(new RowDefinition());
            }
            showMenuHandler = ShowMenu;
            for (int r = 0; r < calendar_rows; r++)
            {
                for (int c = 0; c < calendar_columns; c++)
                {
                    // Example: period 1, row 1, column 2 gives 6 + 3 + 2 + 1 = 12, so that panel
                    // shows December.
                    MonthCalendar calendar = new MonthCalendar(period * 6 + r * 3 + c + 1, year, showMenuHandler);
                    Grid.SetRow(calendar, r);
                    Grid.SetColumn(calendar, c);
                    g_calendar.Children.Add(calendar);
                    calendars[r, c] = calendar;
                }
            }
        }

        public void SetProject(Proyect project)
        {
            Project = project;
        }

        /// <summary>
        /// Adds a mark for one calendar date. A second mark on the same date is refused with an
        /// error box, and no event is raised for it.
        /// </summary>
        public void Add_Daily_Mark(int Year, int Month, int Day)
        {
            CalendarMark cm = new CalendarMark(Year, Month, Day, null, null);
            if (!DayMarks.ContainsKey(cm.ID))
            {
                DayMarks[cm.ID] = new List<CalendarMark>();
            }
            // A mark counts as a duplicate when both its key and its day of the month match.
            if (!DayMarks[cm.ID].Any(x => x.ID == cm.ID && x.Day == cm.Day))
            {
                DayMarks[cm.ID].Add(cm);
                CalendarUpdated.Invoke("AddDailyMark");
            }
            else
            {
                MessageBox.Show(
                    Lanravio.Properties.Resources.Dialog_Calendar_Add_Exception_Error_Text_1,
                    Lanravio.Properties.Resources.Dialog_Calendar_Add_Exception_Error_Cap,
                    MessageBoxButton.OK, MessageBoxImage.Hand
                    );
            }
        }

        /// <summary>
        /// Adds a day number that is marked in every month. Duplicates are found by comparing mark
        /// IDs and are refused with the same error box.
        /// </summary>
        public void Add_Monthly_Mark(int Day)
        {
            CalendarMark cm = new CalendarMark(Day, null, null);
            if (!MonthlyMarks.Any(x => x.ID == cm.ID))
            {
                MonthlyMarks.Add(cm);
                CalendarUpdated.Invoke("AddMonthlyMark");
            }
            else
            {
                MessageBox.Show(
                    Lanravio.Properties.Resources.Dialog_Calendar_Add_Exception_Error_Text_1,
                    Lanravio.Properties.Resources.Dialog_Calendar_Add_Exception_Error_Cap,
                    MessageBoxButton.OK, MessageBoxImage.Hand
                    );
            }
        }

        /// <summary>
        /// Adds a month-and-day pair that recurs every year. It is filed under the mark's ID, while
        /// UpdateMarks, IsMarked and RemoveMark look these lists up by month number.
        /// </summary>
        public void Add_Yearly_Mark(int Month, int Day)
        {
            CalendarMark cm = new CalendarMark(Month, Day, null, null);
            if (!YearlyMarks.ContainsKey(cm.ID))
            {
                YearlyMarks[cm.ID] = new List<CalendarMark>();
            }
            // Every mark in this list shares the same month ID, so only the day comparison
            // tells entries apart.
            if (!YearlyMarks[cm.ID].Any(x => x.ID == cm.ID && x.Day == cm.Day))
            {
                YearlyMarks[cm.ID].Add(cm);
                CalendarUpdated.Invoke("AddAnualMark");
            }
            else
            {
                MessageBox.Show(
                    Lanravio.Properties.Resources.Dialog_Calendar_Add_Exception_Error_Text_1,
                    Lanravio.Properties.Resources.Dialog_Calendar_Add_Exception_Error_Cap,
                    MessageBoxButton.OK, MessageBoxImage.Hand
                    );
            }
        }

        /// <summary>
        /// Paints the stored marks onto all six panels in a fixed order: one-off dates, yearly
        /// dates, monthly days, then custom interval marks. Nothing is cleared first, so a later
        /// store wins the background on a shared day. Marks that have been removed must already
        /// have been unpainted through UnMarkDay.
        /// </summary>
        public void UpdateMarks()
        {
            for (int r = 0; r < calendar_rows; r++)
            {
                for (int c = 0; c < calendar_columns; c++)
                {
                    MonthCalendar cal = calendars[r, c];
                    // Only the marks for the panel's own year and month are fetched, e.g. key
                    // 202407 for July 2024.
                    List<CalendarMark> marks = DayMarks.ContainsKey(cal.Year * 100 + cal.Month) ? DayMarks[cal.Year * 100 + cal.Month] : null;
                    if (marks != null)
                    {
                        MarkDays(marks, cal);
                    }
                    marks = YearlyMarks.ContainsKey(cal.Month) ? YearlyMarks[cal.Month] : null;
                    if (marks != null)
                    {
                        MarkDays(marks, cal);
                    }
                    // Monthly marks go to every panel; MarkDay skips day numbers past a month's
                    // end, such as 31 in April.
                    marks = MonthlyMarks;
                    if (marks != null)
                    {
                        MarkDays(marks, cal);
                    }
                    // Custom marks come last, so an activity's colour covers the background of the
                    // day. MarkDays keeps the current text colour when a one-off or yearly mark
                    // shares that day.
                    marks = CustomMarks.ContainsKey(cal.Year * 100 + cal.Month) ? CustomMarks[cal.Year * 100 + cal.Month] : null;
                    if (marks != null)
                    {
                        MarkDays(marks, cal);
                    }
                }
            }
        }

        /// <summary>
        /// Right-click handler for date cells. It restores the previous selection's mark colour,
        /// then selects the clicked cell, highlights it light blue and opens the context menu.
        /// </summary>
        private void ShowMenu(object sender, MouseEventArgs e)
        {
            CalendarDay SD = (CalendarDay)sender;
            if (SD == null)
            {
                return;
            }
            else if (SD.Year < 1000 || (CCalendar != null && !CCalendar.RestDays[(int)new DateTime(SD.Year, SD.Month, SD.Day).DayOfWeek]))
            {
                return;
            }
            // MouseButtonState has only these two values, so the menu opens on every right-click
            // that passes the checks above.
            if (e.LeftButton == MouseButtonState.Pressed || e.LeftButton == MouseButtonState.Released)
            {
                cm_general.IsOpen = true;
            }
            if (SelectedDay != null)
            {
                // MarkColor holds the cell's resting background, so assigning it back undoes the
                // blue highlight.
                SelectedDay.Background = SelectedDay.MarkColor;
            }
            SelectedDay = SD;
            SD.Background = Brushes.LightBlue;
        }

        /// <summary>
        /// Restores the selected cell's mark colour but leaves SelectedDay set, so a later action
        /// can still read the date.
        /// </summary>
        private void HideMenu(object sender, RoutedEventArgs e)
        {
            if (SelectedDay != null)
            {
                SelectedDay.Background = SelectedDay.MarkColor;
            }
        }

        /// <summary>
        /// Menu action: marks the selected date as a one-off non-working day and repaints.
        /// </summary>
        private void SetNotWorkingDay(object sender, RoutedEventArgs e)
        {
            this.Add_Daily_Mark(SelectedDay.Year, SelectedDay.Month, SelectedDay.Day);
            this.UpdateMarks();
        }

        /// <summary>
        /// Menu action: adds a yearly mark for the selected month and day, so that date is marked
        /// in every year.
        /// </summary>
        private void SetNotWorkingDayMonthly(object sender, RoutedEventArgs e)
        {
            this.Add_Yearly_Mark(SelectedDay.Month, SelectedDay.Day);
            this.UpdateMarks();
        }

        /// <summary>
        /// Menu action: adds a monthly mark for the selected day number, so that day is marked in
        /// every month.
        /// </summary>
        private void SetNotWorkingDayAnual(object sender, RoutedEventArgs e)
        {
            this.Add_Monthly_Mark(SelectedDay.Day);
            this.UpdateMarks();
        }

        /// <summary>
        /// After a Yes/No confirmation, removes the stored marks on the selected date: at most one
        /// one-off mark, one yearly mark and one monthly mark, each unpainted before it is removed.
        /// UpdateMarks then repaints whatever still covers that day, such as a custom interval
        /// mark, and the event is raised.
        /// </summary>
        public void RemoveMark(object sender, RoutedEventArgs e)
        {
            // Same filter as ShowMenu, so filler cells and days whose weekday is not flagged in
            // RestDays are left alone.
            if (SelectedDay.Year < 1000 || (CCalendar != null && !CCalendar.RestDays[(int)new DateTime(SelectedDay.Year, SelectedDay.Month, SelectedDay.Day).DayOfWeek]))
            {
                return;
            }
            int ym = SelectedDay.Year * 100 + SelectedDay.Month;
            if (MessageBox.Show(
                Lanravio.Properties.Resources.Dialog_Calendar_Remove_Exception_Text_1,
                Lanravio.Properties.Resources.Dialog_Calendar_Remove_Exception_Cap,
                MessageBoxButton.YesNo, MessageBoxImage.Hand
                ) == MessageBoxResult.No)
            {
                return;
            }
            if (DayMarks.ContainsKey(ym))
            {
                List<CalendarMark> list = DayMarks[ym];
                for (int cm = 0; cm < list.Count; cm++)
                {
                    if (list[cm].Day == SelectedDay.Day)
                    {
                        // The key variable is reused as a panel slot: month minus one, modulo six,
                        // picks the panel, e.g. August gives 7 % 6 = 1, which is row 0, column 1.
                        ym = (SelectedDay.Month - 1) % (calendar_columns * calendar_rows);
                        calendars[ym / calendar_columns, ym % calendar_columns].UnMarkDay(list[cm]);
                        // The break right after RemoveAt stops the loop, so removing an item while
                        // indexing the list never skips an entry.
                        list.RemoveAt(cm);
                        break;
                    }
                }
            }
            // Yearly marks are keyed by month alone.
            ym = (SelectedDay.Month);
            if (YearlyMarks.ContainsKey(ym))
            {
                List<CalendarMark> list = YearlyMarks[ym];
                for (int cm = 0; cm < list.Count; cm++)
                {
                    if (list[cm].Day == SelectedDay.Day)
                    {
                        ym = (SelectedDay.Month - 1) % (calendar_columns * calendar_rows);
                        calendars[ym / calendar_columns, ym % calendar_columns].UnMarkDay(list[cm]);
                        list.RemoveAt(cm);
                        break;
                    }
                }
            }
            {
                // A monthly day number shows in every panel, so it is unpainted from all six.
                List<CalendarMark> list = MonthlyMarks;
                for (int cm = 0; cm < list.Count; cm++)
                {
                    if (list[cm].Day == SelectedDay.Day)
                    {
                        for (int r = 0; r < calendar_rows; r++)
                        {
                            for (int c = 0; c < calendar_columns; c++)
                            {
                                calendars[r, c].UnMarkDay(list[cm]);
                            }
                        }
                        list.RemoveAt(cm);
                        break;
                    }
                }
            }
            UpdateMarks();
            CalendarUpdated.Invoke("RemoveMark");
        }

        /// <summary>
        /// Unpaints every custom mark, empties CustomMarks and forgets the pending interval. Each
        /// mark's month modulo six decides which panel slot is cleared, e.g. a mark for month 2 or
        /// month 8 clears row 0, column 1.
        /// </summary>
        public void ClearInterval()
        {
            foreach (int ym in CustomMarks.Keys)
            {
                foreach (CalendarMark cm in CustomMarks[ym])
                {
                    int m = (cm.Month - 1) % (calendar_columns * calendar_rows);
                    calendars[m / calendar_columns, m % calendar_columns].UnMarkDay(cm);
                }
            }
            CustomMarks.Clear();
            interval_start_date = null;
            interval_duration = 0;
        }

        /// <summary>
        /// Start and length of the interval last given to AddInterval; a null start means none is
        /// pending. ClearInterval and ConsolidateItervals reset both fields.
        /// </summary>
        DateTime? interval_start_date;
        int interval_duration = 0;

        /// <summary>
        /// Records an activity's span and adds its custom marks without clearing earlier ones, so
        /// several activities can be painted together. The marks are drawn only when UpdateMarks
        /// runs, for instance through ConsolidateItervals.
        /// </summary>
        public void AddInterval(Activity act, DateTime StartDate, int Duration, Brush Color = null)
        {
            interval_start_date = StartDate;
            interval_duration = Duration;
            this.UpdateInterval(act, false, Color);
        }

        /// <summary>
        /// Drops the custom mark for day StartDate + Index, e.g. start 30 January with Index 3
        /// removes 2 February from key Year*100+2. Only the first mark found on that day is
        /// removed, and the panels are not repainted here.
        /// </summary>
        public void ExcludeFromInterval(DateTime StartDate, int Index)
        {
            DateTime date = StartDate.AddDays(Index);
            int ym = date.Year * 100 + date.Month;
            if (CustomMarks.ContainsKey(ym))
            {
                List<CalendarMark> marks = CustomMarks[ym];
                for (int r = 0; r < marks.Count; r++)
                {
                    if (marks[r].Day == date.Day)
                    {
                        marks.RemoveAt(r);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Ends the pending interval so a later clear or rebuild will not reuse it, then repaints
        /// so the custom marks appear.
        /// </summary>
        public void ConsolidateItervals()
        {
            interval_start_date = null;
            interval_duration = 0;
            this.UpdateMarks();
        }

        /// <summary>
        /// Turns the pending interval into one custom mark per day, crossing month and year ends as
        /// needed.
        /// </summary>
        private void UpdateInterval(Activity act, bool Clear = true, Brush Color = null)
        {
            if (!interval_start_date.HasValue)
            {
                return;
            }
            // Start and length are copied before ClearInterval runs, because it resets both
            // fields; without these copies the loop would see a zero duration.
            DateTime date = interval_start_date.Value;
            int duration = interval_duration;
            if (Clear)
            {
                this.ClearInterval();
            }
            int id;
            CalendarMark cm;
            // n counts the days from 1 to decide which of them are drawn as progress.
            int n = 1;
            while (duration > 0)
            {
                id = date.Year * 100 + date.Month;
                if (!CustomMarks.ContainsKey(id))
                {
                    CustomMarks[id] = new List<CalendarMark>();
                }
                // When progress display is on, the first executed days get the progress look.
                // RealExecutedDays 2.5 stays 2.5 after rounding and is truncated to 2, so days 1
                // and 2 are drawn beige with grey text.
                bool progress = Variables.Gantt_Show_ActivityProgres && n <= (int)Math.Round(act.RealExecutedDays, 2);
                Brush tposition = progress ? Brushes.LightGray : Brushes.Black;
                // Each day's colour comes from the progress state or from act.Brush. If act.Brush
                // is null, the mark falls back to yellow below.
                Color = progress ? Brushes.Beige : act.Brush;
                n++;
                // The mark is tagged Custom, so MarkDay leaves the font weight alone and MarkDays
                // can keep existing text colours.
                CustomMarks[id].Add(cm = new CalendarMark(date.Year, date.Month, date.Day, Color ?? Brushes.Yellow, tposition)); cm.Type = CalendarMark.MarkType.Custom;
                duration--;
                date = date.AddDays(1);
            }
        }

        /// <summary>
        /// Steps back half a year: from the first half to the second half of the previous year,
        /// otherwise to the first half of the same year. It then relabels and repaints.
        /// </summary>
        private void PreviousPeriod(object sender, RoutedEventArgs e)
        {
            if (period == 0)
            {
                year--;
                period = 1;
            }
            else
            {
                period = 0;
            }
            for (int r = 0; r < calendar_rows; r++)
            {
                for (int c = 0; c < calendar_columns; c++)
                {
                    calendars[r, c].SetMonth(period * 6 + r * 3 + c + 1, year);
                }
            }
            tb_period.Text = year + "-" + (period + 1);
            UpdateMarks();
        }

        /// <summary>
        /// Steps forward half a year, moving into the next year after the second half.
        /// </summary>
        private void NextPeriod(object sender, RoutedEventArgs e)
        {
            if (period == 1)
            {
                year++;
                period = 0;
            }
            else
            {
                period = 1;
            }
            tb_period.Text = year + "-" + (period + 1);
            for (int r = 0; r < calendar_rows; r++)
            {
                for (int c = 0; c < calendar_columns; c++)
                {
                    calendars[r, c].SetMonth(period * 6 + r * 3 + c + 1, year);
                }
            }
            UpdateMarks();
        }

        /// <summary>
        /// Shows the half-year that holds Date and repaints; e.g. 15 September 2024 shows
        /// July–December 2024.
        /// </summary>
        public void GoToDate(DateTime Date)
        {
            year = Date.Year;
            period = (Date.Month <= 6) ? 0 : 1;
            tb_period.Text = year + "-" + (period + 1);
            for (int r = 0; r < calendar_rows; r++)
            {
                for (int c = 0; c < calendar_columns; c++)
                {
                    calendars[r, c].SetMonth(period * 6 + r * 3 + c + 1, year);
                }
            }
            UpdateMarks();
        }

        /// <summary>
        /// Tells whether a date is covered by a one-off, yearly or monthly mark; custom interval
        /// marks are not consulted. Within each list only the day is compared, because the list was
        /// already chosen by year and month, or by month alone.
        /// </summary>
        public bool IsMarked(int Year, int Month, int Day)
        {
            List<CalendarMark> marks = DayMarks.ContainsKey(Year * 100 + Month) ? DayMarks[Year * 100 + Month] : null;
            if (marks != null)
            {
                for (int c = 0; c < marks.Count; c++)
                {
                    if (marks[c].Day == Day)
                    {
                        return true;
                    }
                }
            }
            marks = YearlyMarks.ContainsKey(Month) ? YearlyMarks[Month] : null;
            if (marks != null)
            {
                for (int c = 0; c < marks.Count; c++)
                {
                    if (marks[c].Day == Day)
                    {
                        return true;
                    }
                }
            }
            marks = MonthlyMarks;
            if (marks != null)
            {
                for (int c = 0; c < marks.Count; c++)
                {
                    if (marks[c].Day == Day)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Loads a saved Calendario: its rest-day table starts filtering selection, and its three
        /// mark stores replace the ones held here. The view returns to today's half-year and any
        /// interval is discarded. SetMonth resets the panels, and the marks appear when UpdateMarks
        /// next runs.
        /// </summary>
        public void Restore(Calendario calendar)
        {
            this.CCalendar = calendar;
            DateTime Today = DateTime.Today;
            year = Today.Year;
            period = (Today.Month <= 6) ? 0 : 1;
            tb_period.Text = year + "-" + (period + 1);

            DayMarks = calendar.YearMonthMarks;
            YearlyMarks = calendar.MonthMarks;
            MonthlyMarks = calendar.Marks;
            for (int r = 0; r < calendar_rows; r++)
            {
                for (int c = 0; c < calendar_columns; c++)
                {
                    calendars[r, c].SetMonth(period * 6 + r * 3 + c + 1, year);
                }
            }
            interval_start_date = null;
            ClearInterval();
        }

        /// <summary>
        /// Gives one weekday column (0 for Sunday through 6 for Saturday) a permanent bold, grey
        /// look in every panel. With Complete true it also raises the event and repaints the marks,
        /// because UpdateBold has replaced their backgrounds with grey.
        /// </summary>
        public void BoldDay(int day, bool bold = true, bool Complete = true)
        {
            for (int r = 0; r < calendar_rows; r++)
            {
                for (int c = 0; c < calendars.GetLength(1); c++)
                {
                    calendars[r, c].BoldDay(day, bold);
                }
            }
            if (Complete)
            {
                this.CalendarUpdated.Invoke("BoldDay");
                this.UpdateMarks();
            }
        }

        /// <summary>
        /// Override decides only whether the mark's text colour is applied; the background always
        /// takes the mark's colour. It is true for every non-custom mark. A custom mark applies its
        /// text colour only when no one-off or yearly mark shares its date.
        /// </summary>
        public void MarkDays(List<CalendarMark> Marks, MonthCalendar Calendar)
        {
            for (int x = 0; x < Marks.Count; x++)
            {
                Calendar.MarkDay(Marks[x], (Marks[x].Type != CalendarMark.MarkType.Custom || (!this.ExisitsAnualMark(Marks[x]) && !this.ExisitsDailyMark(Marks[x]))));
            }
        }

        /// <summary>
        /// True when a one-off mark exists for the same year, month and day; the loop stops at the
        /// first match.
        /// </summary>
        private bool ExisitsDailyMark(CalendarMark Mark)
        {
            bool flag = false;
            int ym = Mark.Year * 100 + Mark.Month;
            if (DayMarks.ContainsKey(ym))
            {
                List<CalendarMark> list = DayMarks[ym];
                for (int cm = 0; cm < list.Count && !flag; cm++)
                {
                    if (list[cm].Day == Mark.Day)
                    {
                        flag = true;
                    }
                }
            }
            return flag;
        }

        /// <summary>
        /// True when a yearly mark exists for the same month and day, whatever the year.
        /// </summary>
        private bool ExisitsAnualMark(CalendarMark Mark)
        {
            bool flag = false;
            int ym = Mark.Month;
            if (YearlyMarks.ContainsKey(ym))
            {
                List<CalendarMark> list = YearlyMarks[ym];
                for (int cm = 0; cm < list.Count && !flag; cm++)
                {
                    if (list[cm].Day == Mark.Day)
                    {
                        flag = true;
                    }
                }
            }
            return flag;
        }

        /// <summary>
        /// Lets other code raise CalendarUpdated with its own event name.
        /// </summary>
        public void CallUpdate(string Event)
        {
            this.CalendarUpdated.Invoke(Event);
        }

        /// <summary>
        /// Exports the project calendar to an .xlsx file. Without permission to save, it shows why
        /// and calls license validation instead. Otherwise it asks for a path named after the
        /// project, writes the report and opens it, and shows any exception's message in a box.
        /// </summary>
        private void ExportoExcel(object sender, RoutedEventArgs e)
        {
            // The message differs between an expired trial and any other licence state.
            if (!Variables.Permiteguardar)
            {
                if (Variables.Status == Variables.ValidationStatus.ExpiredTrial)
                {
                    MessageBox.Show(Lanravio.Properties.Resources.Trial_Expired_Text_1, Lanravio.Properties.Resources.License_Error_Cap, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else
                {
                    MessageBox.Show(Lanravio.Properties.Resources.License_Error_Text_1 + "\n" + Lanravio.Properties.Resources.License_Error_Text_2, Lanravio.Properties.Resources.License_Error_Cap, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                MainWindow.ValidateLicense(false);
                return;
            }
            Microsoft.Win32.SaveFileDialog sfd = new Microsoft.Win32.SaveFileDialog
            {
                FileName = Project.Name + " - " + Lanravio.Properties.Resources.Calendar,
                DefaultExt = ".xlsx",
                Filter = "Excel Files (.xlsx)|*.xlsx"
            };
            if (sfd.ShowDialog() == true)
            {
                try
                {
                    CalendarReport.CreateCalendarReport(Project, sfd.FileName);
                    Proyect.ShowExcelFile(sfd.FileName);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, Lanravio.Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }
        }
    }

    /// <summary>
    /// One month panel: a title row, a row of weekday names, then six week rows of seven
    /// CalendarDay cells, with Sunday first. The days array holds only the date cells.
    /// UpdateCalendar sets month_start and mont_end, which MarkDay and UnMarkDay use to find a
    /// day's cell.
    /// </summary>
    public class MonthCalendar : Border
    {
        public int Month { get { return month; } }
        public int Year { get { return year; } }
        private int month;
        private readonly Grid grid;
        private int year;
        private readonly CalendarDay[,] days;
        private readonly TextBlock tb_month_name;
        private int month_start;
        private int mont_end;

        public MonthCalendar(int Month, int Year, MouseButtonEventHandler showMenuHandler) : base()
        {
            // Six week rows are enough: a 31-day month that starts on a Saturday ends in the sixth
            // week.
            days = new CalendarDay[6, 7];
            grid = new Grid();
            base.Child = grid;
            BorderBrush = Brushes.Black;
            BorderThickness = new Thickness(1);
            Padding = new Thickness(5);
            for (int c = 0; c < 7; c++)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition());
            }
            // Eight grid rows: the title, the weekday names, then six weeks.
            for (int r = 0; r < 8; r++)
            {
                grid.RowDefinitions.Add(new RowDefinition());
            }
            // A month outside 1–12 falls back to January here; SetMonth has no such check.
            if (Month <= 0 || Month > 12)
            {
                month = 1;
            }
            else
            {
                month = Month;
            }
            year = Year;
            tb_month_name = new TextBlock()
            {
                FontWeight = FontWeights.Bold,
                TextAlignment = TextAlignment.Center
            };
            Grid.SetColumn(tb_month_name, 0);
            Grid.SetRow(tb_month_name, 0);
            Grid.SetColumnSpan(tb_month_name, 7);
            grid.Children.Add(tb_month_name);

            CalendarDay day;
            for (int r = 1; r < 8; r++)
            {
                for (int c = 0; c < 7; c++)
                {
                    day = new CalendarDay();
                    Grid.SetRow(day, r);
                    Grid.SetColumn(day, c);

                    // Row 1 holds the weekday names. These cells get no mouse handlers and no slot
                    // in days, so only date cells can open the menu.
                    if (r == 1)
                    {
                        day.Text = DayName(c);
                    }
                    else
                    {
                        day.TextAlignment = TextAlignment.Center;
                        day.MouseEnter += (sender, even) =>
                        {
                            ((CalendarDay)sender).ShowBorder(true);
                        };
                        day.MouseLeave += (sender, even) =>
                        {
                            ((CalendarDay)sender).ShowBorder(false);
                        };
                        day.MouseRightButtonDown += showMenuHandler;
                        // Grid row r maps to days row r - 2 because the first two grid rows are
                        // headers.
                        days[r - 2, c] = day;
                    }
                    grid.Children.Add(day);
                    day.HorizontalAlignment = HorizontalAlignment.Stretch;
                    day.VerticalAlignment = VerticalAlignment.Stretch;
                    day.Padding = new Thickness(3, 3, 3, 3);
                }
            }
            UpdateCalendar();
        }

        /// <summary>
        /// Refills all 42 cells for the current month, resetting each one to white, black and
        /// normal weight. Leading cells show the previous month's last days, then come dates 1 to
        /// the month's length, then the next month's first days. Only real dates get SetDate;
        /// filler cells get Year 0, which ShowMenu and RemoveMark use to ignore them.
        /// </summary>
        public void UpdateCalendar()
        {
            tb_month_name.Text = MonthName(month);
            int n, d = 1;
            DateTime bod = new DateTime(year, month, 1);
            CalendarDay day;
            // DayOfWeek counts Sunday as 0, which matches the header of column 0.
            month_start = (int)bod.DayOfWeek;
            mont_end = DateTime.DaysInMonth(year, month);
            for (int r = 0; r < 6; r++)
            {
                for (int c = 0; c < 7; c++)
                {
                    // month_start is at most 6, and n exceeds it in every row after the first, so
                    // only the first-row cells before the first weekday become leading filler.
                    // Example: a month that begins on a Wednesday (3) fills columns 0–2 of row 0
                    // with the previous month.
                    n = r * 6 + (c + 1);
                    day = days[r, c];
                    day.MarkColor = Brushes.White;
                    day.Foreground = Brushes.Black;
                    day.FontWeight = FontWeights.Normal;
                    if (d > mont_end)
                    {
                        day.Year = 0;
                        // d keeps counting after the month ends, so d - mont_end shows 1, 2, 3 for
                        // the next month; e.g. d 31 in a 30-day month shows 1.
                        day.Text = (d++ - mont_end).ToString();
                        day.Foreground = Brushes.LightGray;
                    }
                    else if (n > month_start)
                    {
                        day.SetDate(year, month, d);
                        day.Text = (d++).ToString();
                    }
                    else
                    {
                        day.Year = 0;
                        // Here n - month_start - 1 equals c - month_start, a negative offset from
                        // the 1st: with month_start 3, column 0 shows the date three days before
                        // the 1st.
                        day.Text = bod.AddDays(n - month_start - 1).Day.ToString();
                        day.Foreground = Brushes.LightGray;
                    }
                    // Permanently bold columns get their bold, grey look back after the reset
                    // above.
                    if (day.PermaBold)
                    {
                        day.UpdateBold();
                    }
                }
            }
        }

        /// <summary>
        /// Maps a column index to the localized short weekday name, with 0 for Sunday; any other
        /// value gives null.
        /// </summary>
        public static string DayName(int day)
        {
            if (day == 1)
            {
                return Lanravio.Properties.Resources.Mo;
            }
            else if (day == 2)
            {
                return Lanravio.Properties.Resources.Tu;
            }
            else if (day == 3)
            {
                return Lanravio.Properties.Resources.We;
            }
            else if (day == 4)
            {
                return Lanravio.Properties.Resources.Th;
            }
            else if (day == 5)
            {
                return Lanravio.Properties.Resources.Fr;
            }
            else if (day == 6)
            {
                return Lanravio.Properties.Resources.Sa;
            }
            else if (day == 0)
            {
                return Lanravio.Properties.Resources.Su;
            }
            return null;
        }

        /// <summary>
        /// Maps month number 1–12 to its localized name; any other value gives null.
        /// </summary>
        public static string MonthName(int month)
        {
            if (month == 1)
            {
                return Lanravio.Properties.Resources.January;
            }
            else if (month == 2)
            {
                return Lanravio.Properties.Resources.February;
            }
            else if (month == 3)
            {
                return Lanravio.Properties.Resources.March;
            }
            else if (month == 4)
            {
                return Lanravio.Properties.Resources.April;
            }
            else if (month == 5)
            {
                return Lanravio.Properties.Resources.May;
            }
            else if (month == 6)
            {
                return Lanravio.Properties.Resources.June;
            }
            else if (month == 7)
            {
                return Lanravio.Properties.Resources.July;
            }
            else if (month == 8)
            {
                return Lanravio.Properties.Resources.August;
            }
            else if (month == 9)
            {
                return Lanravio.Properties.Resources.September;
            }
            else if (month == 10)
            {
                return Lanravio.Properties.Resources.October;
            }
            else if (month == 11)
            {
                return Lanravio.Properties.Resources.November;
            }
            else if (month == 12)
            {
                return Lanravio.Properties.Resources.December;
            }
            return null;
        }

        /// <summary>
        /// Colours the cell for Mark.Day in this panel's month and ignores day numbers past the
        /// month's end. With month_start 3, day 1 lands in row 0, column 3, and day 31 in row (31 +
        /// 2) / 7 = 4, column 33 % 7 = 5. Only the day is used, so the caller must choose the panel
        /// for the mark's month.
        /// </summary>
        public void MarkDay(CalendarMark Mark, bool Override = true)
        {
            if (Mark.Day > mont_end)
            {
                return;
            }
            CalendarDay day = days[(Mark.Day + month_start - 1) / 7, (Mark.Day + month_start - 1) % 7];
            day.MarkColor = Mark.Color;
            // With Override false the cell keeps its current text colour.
            if (Override)
            {
                day.Foreground = Mark.Foreground;
            }
            // Only non-custom marks turn the text bold.
            if (Mark.Type != CalendarMark.MarkType.Custom)
            {
                day.FontWeight = FontWeights.Bold;
            }
        }

        /// <summary>
        /// Returns the cell for Mark.Day to plain white, normal and black, using the same position
        /// formula as MarkDay. If the cell's column is permanently bold, the grey bold look is
        /// restored instead.
        /// </summary>
        public void UnMarkDay(CalendarMark Mark)
        {
            if (Mark.Day > mont_end)
            {
                return;
            }
            CalendarDay day = days[(Mark.Day + month_start - 1) / 7, (Mark.Day + month_start - 1) % 7];
            if (day.PermaBold)
            {
                day.UpdateBold();
                return;
            }
            day.MarkColor = Brushes.White;
            day.FontWeight = FontWeights.Normal;
            day.Foreground = Brushes.Black;
        }

        /// <summary>
        /// Switches the panel to another month and refills it; marks have to be painted again
        /// afterwards.
        /// </summary>
        public void SetMonth(int Month, int Year)
        {
            year = Year;
            month = Month;
            UpdateCalendar();
        }

        /// <summary>
        /// day is a weekday column from 0 to 6; every week row in that column gets the flag and has
        /// its look updated.
        /// </summary>
        public void BoldDay(int day, bool bold = true)
        {
            for (int r = 0; r < 6; r++)
            {
                days[r, day].PermaBold = bold;
                days[r, day].UpdateBold();
            }
        }
    }

    /// <summary>
    /// One day cell: a bordered TextBlock with the date it shows, a resting mark colour and a
    /// permanent-bold flag. Year is 0 for cells that show another month's days.
    /// </summary>
    public class CalendarDay : Border
    {
        public bool PermaBold;
        public int Year;
        public int Month;
        public int Day;
        private readonly TextBlock TextBlock;
        /// <summary>
        /// The border shown while the pointer is not over the cell: red for today, transparent
        /// otherwise.
        /// </summary>
        private Brush DefaultBursh;

        public CalendarDay()
        {
            TextBlock = new TextBlock();
            Child = TextBlock;
            BorderThickness = new Thickness(1, 1, 1, 1);
            DefaultBursh = Brushes.Transparent;
        }

        public string Text { get { return TextBlock.Text; } set { TextBlock.Text = value; } }
        public TextAlignment TextAlignment { get { return TextBlock.TextAlignment; } set { TextBlock.TextAlignment = value; } }
        public Brush Foreground { get { return TextBlock.Foreground; } set { TextBlock.Foreground = value; } }
        public FontWeight FontWeight { get { return TextBlock.FontWeight; } set { TextBlock.FontWeight = value; } }
        private Brush mark_color = Brushes.White;
        /// <summary>
        /// Setting MarkColor also sets Background, so MarkColor is the colour to go back to after a
        /// temporary highlight.
        /// </summary>
        public Brush MarkColor { get { return mark_color; } set { mark_color = value; this.Background = value; } }

        /// <summary>
        /// Stores the date the cell shows and gives the cell a red border when that date is today.
        /// </summary>
        public void SetDate(int Year, int Month, int Day)
        {
            this.Year = Year;
            this.Month = Month;
            this.Day = Day;
            DateTime Today = DateTime.Today;
            if (Today.Day == Day && Today.Month == Month && Today.Year == Year)
            {
                DefaultBursh = Brushes.Red;
            }
            else
            {
                DefaultBursh = Brushes.Transparent;
            }
            BorderBrush = DefaultBursh;
        }

        /// <summary>
        /// Black border while the pointer is over the cell, otherwise back to the default border.
        /// </summary>
        public void ShowBorder(bool Show)
        {
            BorderBrush = (Show) ? Brushes.Black : DefaultBursh;
        }

        /// <summary>
        /// Sets Background directly and leaves MarkColor unchanged, so a later MarkColor assignment
        /// can replace the grey.
        /// </summary>
        public void UpdateBold()
        {
            FontWeight = (PermaBold) ? FontWeights.Bold : FontWeights.Normal;
            Background = (PermaBold) ? Brushes.LightGray : Brushes.White;
        }
    }
}
