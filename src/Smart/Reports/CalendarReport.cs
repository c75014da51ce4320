/*
 * Writes an Excel workbook with one sheet per project calendar, each showing every month from the
 * project's start month through its finish month as small month grids. CreateCalendarReport walks
 * the months and places the grids three across. AddCaldenarMonth draws one grid, asking
 * GetDayColor for each day's font colour based on the calendar's marks and rest days.
 */
using ClosedXML.Excel;
using Smart.Objetos;
using Smart.Paneles;
using System;
using System.Collections.Generic;

namespace Smart.Reports
{
    public static class CalendarReport
    {
        public static void CreateCalendarReport(Proyect project, String filePath)
        {
            XLWorkbook Workbook =  new XLWorkbook();
            IXLWorksheet worksheet;

            DateTime calendarDate;
            // calendarEnd is the first day of the project's start month and calendarStart is the
            // first day of its finish month; the loop below runs from the former up to and
            // including the latter, so both partial months get a grid.
            DateTime calendarEnd = new DateTime(project.ProjectStart.Year, project.ProjectStart.Month, 1);
            DateTime calendarStart = new DateTime(project.ProjectFinish.Year, project.ProjectFinish.Month, 1);
            int column;
            int row = 2;
            // mrow and mcol are the top-left cell of the first grid; row and column are reset to
            // them for each calendar, so every sheet starts at B2.
            int mrow = 2;
            int mcol = 2;
            
            for (var calIndex = 0; calIndex < project.Calendars.Count; calIndex++)
            {
                worksheet = Workbook.Worksheets.Add(project.Calendars[calIndex].Name);
                worksheet.ShowGridLines = false;
                calendarDate = calendarEnd;
                worksheet.Columns(2, 24).Width = 5;
                row = mrow;
                column = mcol;
                while (calendarDate <= calendarStart)
                {
                    AddCaldenarMonth(worksheet, project.Calendars[calIndex], calendarDate.Year, calendarDate.Month, row, column);
                    calendarDate = calendarDate.AddMonths(1);
                    // Each grid is seven columns wide, so stepping 8 leaves one blank column:
                    // grids start at columns 2, 10 and 18, and the next step to 26 passes 24 and
                    // wraps to a new band. A grid is eight rows tall (title, day names, six
                    // weeks), so row += 9 leaves one blank row.
                    column += 8;
                    if (column > 24)
                    {
                        column = mcol;
                        row += 9;
                    }
                }
            }
            Workbook.ShowGridLines = false;
            Workbook.SaveAs(filePath);
        }

        static void AddCaldenarMonth(IXLWorksheet worksheet, Calendario calendar, int year, int month, int irow, int icolumn)
        {
            int irowcal = irow;
            int icolumncial = icolumn;

            DateTime d = new DateTime(year, month, 1);
            // Moves d back to the Sunday on or before the 1st, since DayOfWeek counts Sunday as 0;
            // for a month starting on a Wednesday, d steps back 3 days. Six weeks of seven days
            // from there reach past the last day of any month.
            d = d.AddDays(-(int)d.DayOfWeek);
            IXLRange range;
            int mes, ano;
            XLColor day_color;

            range = worksheet.Range(irow, icolumn, irow, icolumn + 6);
            range.Merge();
            range.FormulaA1 = "=\"" + MonthCalendar.MonthName(month) + " - " + year.ToString() + "\"";
            range.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            range.Style.Font.Bold = true;

            irowcal += 1;

            worksheet.Cell(irowcal, icolumncial++).Value = MonthCalendar.DayName(0);                               // Sun
            worksheet.Cell(irowcal, icolumncial++).Value = MonthCalendar.DayName(1);                               // Mon
            worksheet.Cell(irowcal, icolumncial++).Value = MonthCalendar.DayName(2);                               // Tue
            worksheet.Cell(irowcal, icolumncial++).Value = MonthCalendar.DayName(3);                               // Wed
            worksheet.Cell(irowcal, icolumncial++).Value = MonthCalendar.DayName(4);                               // Thu
            worksheet.Cell(irowcal, icolumncial++).Value = MonthCalendar.DayName(5);                               // Fri
            worksheet.Cell(irowcal, icolumncial++).Value = MonthCalendar.DayName(6);                               // Sat
            
            range = worksheet.Range(irowcal, icolumn, irowcal, icolumncial-1);
            range.Style.Font.Bold = true;
            range.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;

            // Days of neighbouring months are left blank but still advance both the column and d,
            // which keeps each weekday in its column.
            for (int w = 0; w < 6; w++)
            {
                irowcal += 1;
                icolumncial = icolumn;
                for (int b = 0; b < 7; b++)
                {
                    mes = d.Month;
                    ano = d.Year;
                    if ((mes) == month)
                    {
                        day_color = GetDayColor(ano, mes, d.Day, calendar);
                        if(day_color != null)
                        {
                            worksheet.Cell(irowcal, icolumncial).Style.Fill.BackgroundColor = XLColor.LightGray;
                            worksheet.Cell(irowcal, icolumncial).Style.Font.FontColor = day_color;
                            worksheet.Cell(irowcal, icolumncial).Style.Font.Bold = true;
                        }

                        worksheet.Cell(irowcal, icolumncial++).Value = d.Day;      
                    }
                    else
                    {
                        icolumncial++;
                    }
                    d = d.AddDays(1);
                }
            }

            range = worksheet.Range(irow, icolumn, irowcal, icolumncial - 1);
            range.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            range.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        }

        /// <summary>
        /// Checks marks from most to least specific and returns the first match. A mark for this
        /// exact year and month (keyed as Year*100+Month, so month 7 of year Y is Y*100+7) gives
        /// orange, a mark for this month in any year gives red, and a mark for the day number alone
        /// gives green. An unmarked working day gives black and an unmarked rest day gives null,
        /// which the caller leaves unstyled.
        /// </summary>
        public static XLColor GetDayColor(int Year, int Month, int Day, Calendario calendar)
        {
            List<CalendarMark> markers;
            if (calendar.YearMonthMarks.ContainsKey(Year * 100 + Month))
            {
                markers = calendar.YearMonthMarks[Year * 100 + Month];
            }
            else markers = null;

            if (markers != null)
            {   
                for (int i = 0; i < markers.Count; i++)
                {
                    if (markers[i].Day == Day)
                    {
                        return XLColor.Orange;
                    }
                }
            }

            if (calendar.MonthMarks.ContainsKey(Month))
            {
                markers = calendar.MonthMarks[Month];
            }
            else markers = null;
            if (markers != null)
            {    
                for (int i = 0; i < markers.Count; i++)
                {
                    if (markers[i].Day == Day)
                    {
                        return XLColor.Red;
                    }
                }
            }

            markers = calendar.Marks;
            if (markers != null)
            {    
                for (int i = 0; i < markers.Count; i++)
                {
                    if (markers[i].Day == Day)
                    {
                        return XLColor.Green;
                    }
                }
            }

            if (!calendar.RestDays[(int)new DateTime(Year, Month, Day).DayOfWeek])
            {
                return XLColor.Black;
            }

            return null;

        }
    }
}
