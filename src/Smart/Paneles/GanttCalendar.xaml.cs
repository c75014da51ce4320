/*
 * Builds and zooms a three-row date header on the g_daily_calendar grid, with one 22-pixel column
 * per day. DrawCalendar picks a Monday start and creates the rows, then AppendDays rebuilds every
 * CalendarItem list (days, day names, week ranges, week names, months, quarters, years) and calls
 * ResetZoom, which puts the items of the current ZoomLevel into the grid. Resize later scales the
 * column widths and maps Scale to one of seven zoom levels, moving items between rows, swapping
 * captions and adding or removing them from the grid's children. ZoomLevel and Scale persist
 * across rebuilds, so a redrawn header keeps the current zoom.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace Smart.Paneles;

/// <summary>
/// Lógica de interacción para GanttCalendar.xaml
/// </summary>
public partial class GanttCalendar
{
    /// <summary>
    /// Every item is created once per AppendDays and kept here while it is off the grid, so zooming
    /// only moves existing items in and out of g_daily_calendar.Children. DayList and DayNameList,
    /// and WeekList and WeekNameList, are filled in pairs and have equal counts, which Resize and
    /// ResetZoom rely on when they index one list by the other's count.
    /// </summary>
    private readonly List<CalendarItem> DayList;
    private readonly List<CalendarItem> DayNameList;
    private readonly List<CalendarItem> WeekList;
    private readonly List<CalendarItem> WeekNameList;
    private readonly List<CalendarItem> MonthList;
    private readonly List<CalendarItem> QuarterList;
    private readonly List<CalendarItem> YearList;
    /// <summary>
    /// 1 is the day layout (widest) and 7 shows bare month numbers (narrowest); it starts at 1 to
    /// match the day layout ResetZoom builds first.
    /// </summary>
    private int ZoomLevel;
    /// <summary>
    /// Last factor passed to Resize; ResetZoom reuses it so rebuilt columns keep the current width.
    /// </summary>
    private double Scale;
    /// <summary>
    /// First drawn day, a Monday after DrawCalendar; once AppendDays has run, CaledarFinishDate is
    /// the day after the last column.
    /// </summary>
    public DateTime CaledarStartDate;
    public DateTime CaledarFinishDate;
    /// <summary>
    /// Unscaled header width, column count × 22, e.g. 105 days give 2310.
    /// </summary>
    public double Length;

    /// <summary>
    /// Right and bottom border, used to close a Sunday or a multi-day span; t0001 draws only the
    /// bottom line.
    /// </summary>
    private Thickness t0011 = new(0, 0, 1, 1);
    private Thickness t0001 = new(0, 0, 0, 1);
    public GanttCalendar()
    {
        InitializeComponent();
        DayList = [];
        WeekList = [];
        DayNameList = [];
        WeekNameList = [];
        MonthList = [];
        YearList = [];
        QuarterList = [];
        ZoomLevel = 1;
        Scale = 1;
    }

    /// <summary>
    /// Places the first column 30 days before StartDate and resets the finish to the start, so
    /// AppendDays draws exactly the requested days from scratch; the return value is the column
    /// count.
    /// </summary>
    public int DrawCalendar(DateTime StartDate, int Days = -1)
    {
        CaledarStartDate = StartDate.AddDays(-30);
        // Steps back to a Monday so the first column opens a week, e.g. if StartDate − 30 days is
        // a Thursday, three more days are removed.
        while (CaledarStartDate.DayOfWeek != DayOfWeek.Monday)
            CaledarStartDate = CaledarStartDate.AddDays(-1);
        CaledarFinishDate = CaledarStartDate;
        // The three rows are created once; later redraws keep them and rebuild only columns and
        // children.
        if (g_daily_calendar.RowDefinitions.Count == 0)
        {
            g_daily_calendar.RowDefinitions.Add(new RowDefinition());
            g_daily_calendar.RowDefinitions.Add(new RowDefinition());
            g_daily_calendar.RowDefinitions.Add(new RowDefinition());
        }
        // The count is at least Objetos.Variables.Days, so the default −1 leaves it to that
        // setting.
        return AppendDays(Math.Max(Objetos.Variables.Days, Days));
    }

    /// <summary>
    /// Rebuilds the whole header for the days already drawn plus Days more, rounded up to whole
    /// weeks, and returns the new column total. The gap between CaledarFinishDate and
    /// CaledarStartDate is the number of days drawn so far, so a second call extends the header;
    /// e.g. with 105 drawn and Days = 10 the result is 14 + 105 = 119 columns. All lists and grid
    /// children are cleared first, so nothing from the previous layout is reused.
    /// </summary>
    public int AppendDays(int Days)
    {
        g_daily_calendar.ColumnDefinitions.Clear();
        g_daily_calendar.Children.Clear();
        DayList.Clear();
        WeekList.Clear();
        DayNameList.Clear();
        WeekNameList.Clear();
        MonthList.Clear();
        YearList.Clear();
        QuarterList.Clear();
        // Rounds up to a multiple of 7: 100 gives 98 + 7 = 105, 70 stays 70; with the Monday start
        // this makes the last column a Sunday.
        var k = Days % 7 == 0 ? Days / 7 * 7 : Days / 7 * 7 + 7;
        Days = k + (int)(CaledarFinishDate - CaledarStartDate).TotalDays;
        // The loop advances this by one day per column, ending one day past the last column.
        CaledarFinishDate = CaledarStartDate;
        var d1 = CaledarStartDate;
        CalendarItem item;
        CalendarItem item2 = null;
        CalendarItem item3 = null;
        var weekp = 0;
        var k2 = 0;
        // k2 is 0, so k1 is both the day index and the grid column.
        for (var k1 = k2; k1 < k2 + Days; k1++)
        {
            CaledarFinishDate = CaledarFinishDate.AddDays(1);
            weekp++;
            g_daily_calendar.ColumnDefinitions.Add(new ColumnDefinition()
            {
                Width = new GridLength(22)
            });
            // Day number padded to two digits; Level = 3 in the initializer copies Text3 into the
            // caption, so it has to come after the Text fields.
            item = new CalendarItem(10)
            {
                Text1 = d1.Day < 10 ? "0" + d1.Day : d1.Day.ToString(),
                Text2 = d1.Day < 10 ? "0" + d1.Day : d1.Day.ToString(),
                Text3 = d1.Day < 10 ? "0" + d1.Day : d1.Day.ToString(),
                Level = 3,
            };
            // Sundays get a right border to mark the end of each week.
            item.BorderThickness = d1.DayOfWeek == DayOfWeek.Sunday ? t0011 : t0001;
            Grid.SetColumn(item, k1);
            Grid.SetRow(item, 2);
            DayList.Add(item);
            // Opens a week: item2 is the week name for row 1 and item3 the week range for row 2,
            // both starting at this column with no span until the week closes; the k1 == 0 test
            // covers a start that is not a Monday.
            if (d1.DayOfWeek == DayOfWeek.Monday || k1 == 0)
            {
                item2 = new CalendarItem(10);
                // Weeks start on Monday and week 1 is the first week with at least four days in
                // the year.
                var weekNumber = CultureInfo.InvariantCulture.Calendar.GetWeekOfYear(d1, CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
                item2.Text1 = Lanravio.Properties.Resources.Week + " " + weekNumber;
                item2.Text2 = Lanravio.Properties.Resources.Week_corto + " " + weekNumber;
                item2.Text3 = weekNumber.ToString();
                // Level 2 sets the caption to Text2, so the next line restores the long form.
                item2.Level = 2;
                item2.Text = Lanravio.Properties.Resources.Week + " " + weekNumber;
                item2.BorderThickness = new Thickness(0, 0, 1, 1);
                Grid.SetColumn(item2, k1);
                Grid.SetRow(item2, 1);
                // item3 starts with the Monday's day number, e.g. "06".
                item3 = new CalendarItem(10)
                {
                    Text = item.Text,
                    BorderThickness = new Thickness(0, 0, 1, 1)
                };
                Grid.SetColumn(item3, k1);
                Grid.SetRow(item3, 2);
            }
            else if (d1.DayOfWeek == DayOfWeek.Sunday || k1 == Days + k2 - 1)
            {
                // Closes the open week on Sunday or on the last column: item3 becomes e.g. "06 -
                // 12", and both items span the weekp columns counted since the week opened, 7 for
                // a full week. Only closed weeks are added to the lists.
                item3.Text = item3.Text + " - " + item.Text;
                // All three captions get the range, so later Level changes keep it.
                item3.Text1 = item3.Text2 = item3.Text3 = item3.Text;
                item3.Level = 3;
                Grid.SetColumnSpan(item3, weekp);
                WeekList.Add(item3);
                Grid.SetColumnSpan(item2, weekp);
                WeekNameList.Add(item2);
                weekp = 0;
            }
            // Day-name cell for row 1; item is reassigned here, so the week range above was built
            // from the day-number cell first.
            item = new CalendarItem(10)
            {
                Text1 = DayName((int)d1.DayOfWeek),
                Text2 = DayName((int)d1.DayOfWeek),
                Text3 = DayName((int)d1.DayOfWeek),
                Level = 2
            };
            item.BorderThickness = d1.DayOfWeek == DayOfWeek.Sunday ? t0011 : t0001;
            Grid.SetColumn(item, k1);
            Grid.SetRow(item, 1);
            DayNameList.Add(item);
            d1 = d1.AddDays(1);
        }

        // d3 is back at the first column's date and d1 is the day after the last column, so rows
        // counts the months from the first through d1's month; when the last column is a month end
        // this includes one extra month, which the loop meets with zero width.
        var d3 = CaledarFinishDate.AddDays(-Days);
        // e.g. from January 13 to May 1 of one year: 0 × 12 + 5 − 1 + 1 = 5 months.
        var rows = (d1.Year - d3.Year) * 12 + d1.Month - d3.Month + 1;
        // w2 is the grid column where the current month starts; wy and wq below count the columns
        // of the year and quarter spans still open.
        var w2 = k2;
        d1 = d3;
        CalendarItem item4 = null;
        CalendarItem item5 = null;
        var wy = 0;
        var wq = 0;
        for (var i = 0; i < rows; i++)
        {
            var d5 = new DateTime(d1.Year, d1.Month, 1);
            // Columns from d1 to the end of its month: a first month starting on the 13th of a
            // 31-day month gives 19, and later months start on the 1st and get their full length.
            var dif = (int)(d5.AddMonths(1) - d1).TotalDays;
            // The last month is clipped to the columns left, e.g. 5 left in a 30-day month gives
            // 5, none left gives 0.
            if (dif + w2 > Days + k2)
                dif = Days + k2 - w2;

            // Zero width means every column is already assigned, as on the extra month after a
            // month-end finish; the open year and quarter spans are closed and the loop stops.
            if (dif == 0)
            {
                if (wy != 0)
                {
                    Grid.SetColumnSpan(item4, wy);
                    YearList.Add(item4);
                }

                if (wq == 0) break;
                item5.Text = item5.Text + " - " + item5.Text;
                Grid.SetColumnSpan(item5, wq);
                QuarterList.Add(item5);
                break;
            }

            // Month cell for row 0 spanning its dif columns; Text3 holds the bare month number
            // shown at the narrowest zoom.
            var item6 = new CalendarItem
            {
                Text1 = MonthName(d1.Month) + "-" + d1.Year,
                Text2 = MonthName(d1.Month) + "-" + d1.Year,
                Text3 = d1.Month.ToString(),
                Level = 1,
                BorderThickness = t0011
            };
            Grid.SetColumn(item6, w2);
            Grid.SetRow(item6, 0);
            Grid.SetColumnSpan(item6, dif);
            MonthList.Add(item6);
            wy += dif;
            wq += dif;
            // Opens a quarter at the first month drawn or at January, April, July or October,
            // where (Month − 1) % 3 == 0.
            if (i == 0 || (d1.Month - 1) % 3 == 0)
            {
                item5 = new CalendarItem()
                {
                    Text1 = ShortMonthName(d1.Month),
                    Text2 = ShortMonthName(d1.Month),
                    Text3 = ShortMonthName(d1.Month),
                    Level = 2,
                    BorderThickness = t0011
                };
                Grid.SetColumn(item5, w2);
                Grid.SetRow(item5, 1);
            }
            // Closes at March, June, September, December or the last month, adding the closing
            // month, e.g. "Jan - Mar"; a quarter entered in February reads "Feb - Mar".
            if ((d1.Month - 1) % 3 == 2 || i == rows - 1)
            {
                item5.Text = item5.Text + " - " + ShortMonthName(d1.Month);
                Grid.SetColumnSpan(item5, wq);
                QuarterList.Add(item5);
                wq = 0;
            }

            // Year cells open at January or the first month drawn and close at December or the
            // last month, spanning the wy columns counted meanwhile.
            if (d5.Month == 1 || i == 0)
            {
                item4 = new CalendarItem
                {
                    Text1 = d5.Year.ToString(),
                    Text2 = d5.Year.ToString(),
                    Text3 = d5.Year.ToString(),
                    Level = 1,
                    BorderThickness = t0011
                };
                Grid.SetColumn(item4, w2);
                Grid.SetRow(item4, 0);
            }
            if (d5.Month == 12 || i == rows - 1)
            {
                Grid.SetColumnSpan(item4, wy);
                YearList.Add(item4);
                wy = 0;
            }

            // The next month starts right after this one, both in columns and in dates.
            w2 += dif;
            d1 = d1.AddDays(dif);
        }
        // AppendDays emptied the grid, so ResetZoom must re-add the items for the current zoom
        // level.
        ResetZoom();
        return Days;
    }

    /// <summary>
    /// Sets column widths to 22 × Scale while Length stays unscaled, then maps Scale to a zoom
    /// level: 0.75 and up is level 1, and lower bands lead step by step to level 7 below 0.09. The
    /// bands are disjoint and a branch runs only when the level changes. The branches for levels 2,
    /// 3, 5 and 6 move rows or grid children only when coming from a neighbouring level they test
    /// for (e.g. 6 from 7 or 5); level 1 resets its layout from any level. A negative Scale matches
    /// no band.
    /// </summary>
    public void Resize(double Scale)
    {
        this.Scale = Scale;
        Length = g_daily_calendar.ColumnDefinitions.Count * 22;
        foreach (var c in g_daily_calendar.ColumnDefinitions)
        {
            c.Width = new GridLength(22 * Scale);
        }

        // Level 7 changes only the month captions, to bare month numbers, and uses the year,
        // quarter and month rows of level 6.
        if (Scale >= 0 && Scale < 0.09 && ZoomLevel != 7)
        {
            for (var i = 0; i < MonthList.Count; i++)
                MonthList[i].Text = MonthList[i].Text3;
            ZoomLevel = 7;
        }
        else if (Scale >= 0.09 && Scale < 0.13 && ZoomLevel != 6)
        {
            // Level 6 (0.09–0.13): coming from 7, months return to the name-year caption.
            if (ZoomLevel == 7)
            {
                for (var i = 0; i < MonthList.Count; i++)
                    MonthList[i].Text = MonthList[i].Text2;
            }
            else if (ZoomLevel == 5)
            {
                // Coming from 5: quarters join row 1, week names leave, and months drop to row 2
                // with level-3 styling.
                for (var i = 0; i < QuarterList.Count; i++)
                    g_daily_calendar.Children.Add(QuarterList[i]);
                for (var i = 0; i < WeekNameList.Count; i++)
                    g_daily_calendar.Children.Remove(WeekNameList[i]);
                for (var i = 0; i < MonthList.Count; i++)
                {
                    MonthList[i].Level = 3;
                    MonthList[i].Text = MonthList[i].Text2;
                    Grid.SetRow(MonthList[i], 2);
                }
            }
            ZoomLevel = 6;
        }
        else if (Scale >= 0.13 && Scale < 0.21 && ZoomLevel != 5)
        {
            // Level 5 (0.13–0.21), from 6: months move up to row 1, week numbers take row 2 and
            // quarters leave; Level is set before Text because a level change rewrites the
            // caption.
            if (ZoomLevel == 6)
            {
                for (var i = 0; i < MonthList.Count; i++)
                {
                    MonthList[i].Level = 2;
                    MonthList[i].Text = MonthList[i].Text1;
                    Grid.SetRow(MonthList[i], 1);
                }
                for (var i = 0; i < WeekNameList.Count; i++)
                {
                    WeekNameList[i].Level = 3;
                    WeekNameList[i].Text = WeekNameList[i].Text3;
                    g_daily_calendar.Children.Add(WeekNameList[i]);
                    Grid.SetRow(WeekNameList[i], 2);
                }
                for (var i = 0; i < QuarterList.Count; i++)
                    g_daily_calendar.Children.Remove(QuarterList[i]);
            }
            else if (ZoomLevel == 4)
            {
                // From 4 only the week captions shrink to bare numbers.
                for (var i = 0; i < WeekList.Count; i++)
                    WeekNameList[i].Text = WeekNameList[i].Text3;
            }
            ZoomLevel = 5;
        }
        // A second chain starts here, but its bands do not overlap the first chain's, so at most
        // one branch acts per call.
        if (Scale >= 0.21 && Scale < 0.35 && ZoomLevel != 4)
        {
            // Level 4 shares the rows of levels 3 and 5, so only the week captions change, to the
            // short form.
            for (var i = 0; i < WeekNameList.Count; i++)
                WeekNameList[i].Text = WeekNameList[i].Text2;
            ZoomLevel = 4;
        }
        else if (Scale >= 0.35 && Scale < 0.43 && ZoomLevel != 3)
        {
            // Level 3 (0.35–0.43): from 4 the week names regain the long caption.
            if (ZoomLevel == 4)
                for (var i = 0; i < WeekList.Count; i++)
                    WeekNameList[i].Text = WeekNameList[i].Text1;
            if (ZoomLevel == 2)
            {
                // From 2: years return to row 0, months drop to row 1, week ranges leave and week
                // names move to row 2.
                for (var i = 0; i < YearList.Count; i++)
                    g_daily_calendar.Children.Add(YearList[i]);
                for (var i = 0; i < MonthList.Count; i++)
                {
                    MonthList[i].Level = 2;
                    Grid.SetRow(MonthList[i], 1);
                }
                for (var i = 0; i < WeekList.Count; i++)
                {
                    g_daily_calendar.Children.Remove(WeekList[i]);
                    WeekNameList[i].Level = 3;
                    // Level = 3 writes Text3 into the caption, so the long Text1 has to be
                    // assigned after it.
                    WeekNameList[i].Text = WeekNameList[i].Text1;
                    Grid.SetRow(WeekNameList[i], 2);
                }
            }
            ZoomLevel = 3;
        }
        else if (Scale >= 0.43 && Scale < 0.75 && ZoomLevel != 2)
        {
            if (ZoomLevel == 1)
            {
                // Level 2 (0.43–0.75), from 1: the per-day cells leave, and week ranges and names
                // enter at the rows 2 and 1 they were given at creation.
                for (var i = 0; i < DayList.Count; i++)
                {
                    g_daily_calendar.Children.Remove(DayList[i]);
                    g_daily_calendar.Children.Remove(DayNameList[i]);
                }
                for (var i = 0; i < WeekList.Count; i++)
                {
                    WeekList[i].Level = 3;
                    WeekNameList[i].Level = 2;
                    g_daily_calendar.Children.Add(WeekList[i]);
                    g_daily_calendar.Children.Add(WeekNameList[i]);
                }
            }
            if (ZoomLevel == 3)
            {
                // From 3: years leave, months return to row 0, week names to row 1, and week
                // ranges come back into row 2.
                for (var i = 0; i < YearList.Count; i++)
                    g_daily_calendar.Children.Remove(YearList[i]);
                for (var i = 0; i < MonthList.Count; i++)
                {
                    MonthList[i].Level = 1;
                    Grid.SetRow(MonthList[i], 0);
                }
                for (var i = 0; i < WeekNameList.Count; i++)
                {
                    WeekNameList[i].Level = 2;
                    WeekNameList[i].Text = WeekNameList[i].Text1;
                    Grid.SetRow(WeekNameList[i], 1);
                    g_daily_calendar.Children.Add(WeekList[i]);
                }
            }
            ZoomLevel = 2;
        }
        else if (Scale >= 0.75 && ZoomLevel != 1)
        {
            // Level 1 resets the day layout: weeks, years and quarters are removed, days and day
            // names added, and months return to full captions in row 0.
            for (var i = 0; i < WeekList.Count; i++)
            {
                g_daily_calendar.Children.Remove(WeekList[i]);
                g_daily_calendar.Children.Remove(WeekNameList[i]);
            }
            for (var i = 0; i < DayList.Count; i++)
            {
                g_daily_calendar.Children.Add(DayList[i]);
                g_daily_calendar.Children.Add(DayNameList[i]);
            }
            for (var i = 0; i < YearList.Count; i++)
                g_daily_calendar.Children.Remove(YearList[i]);
            for (var i = 0; i < QuarterList.Count; i++)
                g_daily_calendar.Children.Remove(QuarterList[i]);
            for (var i = 0; i < MonthList.Count; i++)
            {
                MonthList[i].Level = 1;
                MonthList[i].Text = MonthList[i].Text1;
                Grid.SetRow(MonthList[i], 0);
            }
            ZoomLevel = 1;
        }
    }

    /// <summary>
    /// Re-adds to an emptied grid the items for the current ZoomLevel and sets their level, row and
    /// caption, after recomputing Length and the column widths from the stored Scale. It has to
    /// follow a clear of g_daily_calendar.Children, as in AppendDays, since each case only adds.
    /// Each case reproduces the layout Resize reaches for that level, e.g. level 2 has months in
    /// row 0, week names in row 1 and week ranges in row 2.
    /// </summary>
    public void ResetZoom()
    {
        Length = g_daily_calendar.ColumnDefinitions.Count * 22;
        foreach (var c in g_daily_calendar.ColumnDefinitions)
        {
            c.Width = new GridLength(22 * Scale);
        }

        switch (ZoomLevel)
        {
            case 7:
            {
                for (var i = 0; i < YearList.Count; i++)
                    g_daily_calendar.Children.Add(YearList[i]);
                for (var i = 0; i < QuarterList.Count; i++)
                {
                    // Quarter items were created at level 2, so this assignment returns early and
                    // their "Jan - Mar" caption survives.
                    QuarterList[i].Level = 2;
                    g_daily_calendar.Children.Add(QuarterList[i]);
                    Grid.SetRow(QuarterList[i], 1);
                }
                for (var i = 0; i < MonthList.Count; i++)
                {
                    MonthList[i].Level = 3;
                    // Narrowest zoom: month numbers in row 2 under the year and quarter rows.
                    MonthList[i].Text = MonthList[i].Text3;
                    g_daily_calendar.Children.Add(MonthList[i]);
                    Grid.SetRow(MonthList[i], 2);
                }
            }
                break;
            case 6:
            {
                for (var i = 0; i < YearList.Count; i++)
                    g_daily_calendar.Children.Add(YearList[i]);
                for (var i = 0; i < QuarterList.Count; i++)
                {
                    QuarterList[i].Level = 2;
                    Grid.SetRow(QuarterList[i], 1);
                    g_daily_calendar.Children.Add(QuarterList[i]);
                }
                for (var i = 0; i < MonthList.Count; i++)
                {
                    MonthList[i].Level = 3;
                    MonthList[i].Text = MonthList[i].Text2;
                    g_daily_calendar.Children.Add(MonthList[i]);
                    Grid.SetRow(MonthList[i], 2);
                }
            }
                break;
            case 5:
            {
                for (var i = 0; i < YearList.Count; i++)
                    g_daily_calendar.Children.Add(YearList[i]);
                for (var i = 0; i < MonthList.Count; i++)
                {
                    MonthList[i].Level = 2;
                    g_daily_calendar.Children.Add(MonthList[i]);
                    Grid.SetRow(MonthList[i], 1);
                }
                for (var i = 0; i < WeekList.Count; i++)
                {
                    // Week names in row 2 show the bare number; cases 4 and 3 differ only by using
                    // Text2 and Text1.
                    WeekNameList[i].Level = 3;
                    WeekNameList[i].Text = WeekNameList[i].Text3;
                    g_daily_calendar.Children.Add(WeekNameList[i]);
                    Grid.SetRow(WeekNameList[i], 2);
                }
            }
                break;
            case 4:
            {
                for (var i = 0; i < YearList.Count; i++)
                    g_daily_calendar.Children.Add(YearList[i]);
                for (var i = 0; i < MonthList.Count; i++)
                {
                    MonthList[i].Level = 2;
                    g_daily_calendar.Children.Add(MonthList[i]);
                    Grid.SetRow(MonthList[i], 1);
                }
                for (var i = 0; i < WeekList.Count; i++)
                {
                    WeekNameList[i].Level = 3;
                    WeekNameList[i].Text = WeekNameList[i].Text2;
                    g_daily_calendar.Children.Add(WeekNameList[i]);
                    Grid.SetRow(WeekNameList[i], 2);
                }
            }
                break;
            case 3:
            {
                for (var i = 0; i < YearList.Count; i++)
                    g_daily_calendar.Children.Add(YearList[i]);
                for (var i = 0; i < MonthList.Count; i++)
                {
                    MonthList[i].Level = 2;
                    g_daily_calendar.Children.Add(MonthList[i]);
                    Grid.SetRow(MonthList[i], 1);
                }
                for (var i = 0; i < WeekList.Count; i++)
                {
                    WeekNameList[i].Level = 3;
                    WeekNameList[i].Text = WeekNameList[i].Text1;
                    g_daily_calendar.Children.Add(WeekNameList[i]);
                    Grid.SetRow(WeekNameList[i], 2);
                }
            }
                break;
            case 2:
            {
                for (var i = 0; i < MonthList.Count; i++)
                {
                    MonthList[i].Level = 1;
                    g_daily_calendar.Children.Add(MonthList[i]);
                }
                // Week names and ranges keep the rows 1 and 2 given at creation, so only their
                // levels are set.
                for (var i = 0; i < WeekList.Count; i++)
                {
                    WeekNameList[i].Level = 2;
                    WeekList[i].Level = 3;
                    g_daily_calendar.Children.Add(WeekList[i]);
                    g_daily_calendar.Children.Add(WeekNameList[i]);
                }
            }
                break;
            case 1:
            {
                for (var i = 0; i < MonthList.Count; i++)
                {
                    MonthList[i].Level = 1;
                    g_daily_calendar.Children.Add(MonthList[i]);
                }
                // Day names go in row 1 and day numbers in row 2, the rows set when they were
                // created.
                for (var i = 0; i < DayList.Count; i++)
                {
                    g_daily_calendar.Children.Add(DayList[i]);
                    g_daily_calendar.Children.Add(DayNameList[i]);
                }
            }
                break;
        }
    }

    /// <summary>
    /// Maps a DayOfWeek value (0 = Sunday through 6 = Saturday) to the localized short day name;
    /// any other value gives null.
    /// </summary>
    public string DayName(int day)
    {
        switch (day)
        {
            case 1:
                return Lanravio.Properties.Resources.Mo;
            case 2:
                return Lanravio.Properties.Resources.Tu;
            case 3:
                return Lanravio.Properties.Resources.We;
            case 4:
                return Lanravio.Properties.Resources.Th;
            case 5:
                return Lanravio.Properties.Resources.Fr;
            case 6:
                return Lanravio.Properties.Resources.Sa;
            case 0:
                return Lanravio.Properties.Resources.Su;
            default: return null;
        }
    }

    /// <summary>
    /// Maps month 1–12 to the localized full name used in the month captions; other values give
    /// null.
    /// </summary>
    public string MonthName(int month)
    {
        switch (month)
        {
            case 1:
                return Lanravio.Properties.Resources.January;
            case 2:
                return Lanravio.Properties.Resources.February;
            case 3:
                return Lanravio.Properties.Resources.March;
            case 4:
                return Lanravio.Properties.Resources.April;
            case 5:
                return Lanravio.Properties.Resources.May;
            case 6:
                return Lanravio.Properties.Resources.June;
            case 7:
                return Lanravio.Properties.Resources.July;
            case 8:
                return Lanravio.Properties.Resources.August;
            case 9:
                return Lanravio.Properties.Resources.September;
            case 10:
                return Lanravio.Properties.Resources.October;
            case 11:
                return Lanravio.Properties.Resources.November;
            case 12:
                return Lanravio.Properties.Resources.December;
            default: return null;
        }
    }

    /// <summary>
    /// Maps month 1–12 to the localized short name used in the quarter captions; other values give
    /// null.
    /// </summary>
    public string ShortMonthName(int month)
    {
        switch (month)
        {
            case 1:
                return Lanravio.Properties.Resources.Jan;
            case 2:
                return Lanravio.Properties.Resources.Feb;
            case 3:
                return Lanravio.Properties.Resources.Mar;
            case 4:
                return Lanravio.Properties.Resources.Apr;
            case 5:
                return Lanravio.Properties.Resources.May_short;
            case 6:
                return Lanravio.Properties.Resources.Jun;
            case 7:
                return Lanravio.Properties.Resources.Jul;
            case 8:
                return Lanravio.Properties.Resources.Aug;
            case 9:
                return Lanravio.Properties.Resources.Sep;
            case 10:
                return Lanravio.Properties.Resources.Oct;
            case 11:
                return Lanravio.Properties.Resources.Nov;
            case 12:
                return Lanravio.Properties.Resources.Dec;
            default: return null;
        }
    }
}
