/*
 * Converts schedules both ways: two exporters write a project model as XML, one in the
 * APIBusinessObjects layout and one in the Project/Tasks layout, and ImportFile reads any file
 * MPXJ's UniversalProjectReader accepts into a new model. Each exporter numbers every object it
 * writes and keeps those numbers in a dictionary, so later assignments and links can refer back to
 * earlier elements. It then saves the XML, writes a log of lossy conversions beside it and opens
 * that log in Notepad. The importer copies calendars, then the task tree through CopyActivity and
 * ProcessChilds, and builds relations only once every task has a node.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using System.Collections.Generic;
using net.sf.mpxj.reader;
using member = Smart.Objetos;
using Smart.Objetos;
using Smart.Paneles;
using System.Linq;
using Lanravio.Properties;
using System.Diagnostics;

namespace Lanravio.Objetos
{
    /// <summary>
    /// All members are static. The one piece of state kept between calls is OutLineLevel, which
    /// ComputeNodeLevel accumulates into and WriteTask resets before each use.
    /// </summary>
    public class FileImporter
    {
        /// <summary>
        /// Running depth counter shared by ComputeNodeLevel's recursion. Because it is static, its
        /// value carries over from one call to the next, so a correct level depends on WriteTask
        /// setting it to 0 before each computation.
        /// </summary>
        private static int OutLineLevel;

        /// <summary>
        /// Writes prj to filename and returns the same prj object it was given. Every bool? flag is
        /// read through .Value when its section is reached, so a null flag throws
        /// InvalidOperationException at that point. ProjectID only appears in the log header. The
        /// method needs at least one calendar, one activity and a writable folder, and it reaches
        /// the file system twice: once to save the XML and once to write the log.
        /// </summary>
        public static Smart.Objetos.Proyect XML_Primavera_P6(string filename, Smart.Objetos.Proyect prj,string ProjectID = "",bool? ExportWBS = true, bool? ExportActivities = true, 
            bool? ExportResources = true, bool? ExportResourcesInUse = true, bool? ExportResourcesAll = true, bool? ExportAsigments = true)
        {
            // Keys are of mixed kinds: fixed names (CurrencyID, OBSID1, OBSID2, ProjectID),
            // calendar names with a prefix, the ChRes_ and Res_ resource keys, and raw activity
            // ids. An activity whose id equals one of the fixed keys, or the same id registered
            // twice, makes Add throw ArgumentException.
            Dictionary<string, int> ObjIds = new Dictionary<string, int>(); //Guarda el Id del objeto de cada activity en el xml

            // Create doc fichero
            XmlDocument doc = new XmlDocument();
            if (filename != null)
            {
                Uri URI;
                URI = new Uri(filename);
            }

            // The declaration node has no encoding until the cast below sets it to UTF-8. It is
            // appended before the root element because an XML declaration must be the document's
            // first node.
            XmlNode Xml_Node = doc.CreateNode(XmlNodeType.XmlDeclaration, string.Empty, string.Empty);

            doc.AppendChild(Xml_Node);
            ((XmlDeclaration)doc.FirstChild).Encoding = "UTF-8";

            // Atributos
            string fechaActual;
            string fechaInicio;
            string fechaFinal;
            string calname;
            string constraintdate;

            // Dates are formatted by hand with a fixed time part. fechaActual becomes every
            // resource rate's EffectiveDate. fechaInicio and fechaFinal hold the project dates at
            // first, and WriteActivity and WriteAssignment later overwrite them per activity.
            fechaActual = DateTime.Now.ToString("yyyy-MM-dd")+"T00:00:00";
            fechaInicio = prj.ProjectStart.ToString("yyyy-MM-dd") + "T00:00:00";
            // The project finish moves back one day and takes 16:00, so a ProjectFinish on day N
            // is written as day N - 1 at T16:00:00. This is the same convention WriteActivity uses
            // for each activity.
            fechaFinal = prj.ProjectFinish.AddDays(-1).ToString("yyyy-MM-dd") + "T16:00:00";
            // constraintdate stays empty here. Only WriteActivity sets it, and only for activities
            // with a forced start.
            constraintdate = "";

            // Define el namespace del documento
            string NameSpaceURI = "http://xmlns.oracle.com/Primavera/P6Professional/V8.2/API/BusinessObjects";
            string XSI = "http://www.w3.org/2001/XMLSchema-instance";
            // schemaLocation takes pairs of namespace and schema location separated by whitespace.
            // The \t is that separator between the two parts.
            string Primavera = "http://xmlns.oracle.com/Primavera/P6Professional/V8.2/API/BusinessObjects\thttp://xmlns.oracle.com/Primavera/P6Professional/V8.2/API/p6apibo.xsd";

            // Objeto Log para identificar los datos exportados
            List<string> Log_Export = new List<string>();
            // Log lines are collected in memory and written to disk only after the XML has been
            // saved. The header, the export options and the notes on relationship calendars come
            // first, then each exported section appends its own heading and incidences.
            Log_Export.Add(new string('*', 100));
            Log_Export.Add("Log Export from Lanravio Project PPM (r) to Primavera P6 Professional R8.2 and later");
            Log_Export.Add(new string('-', 100));
            // This reads the first entry of prj.Activities, so the export needs at least one
            // activity before anything else is written.
            Log_Export.Add("Lanravio Project ID: " + prj.Activities.First.Value.Id+" / "+ prj.Activities.First.Value.Name);
            Log_Export.Add("Primavera Project ID: " + ProjectID);
            Log_Export.Add(new string('-', 100));
            Log_Export.Add(DateTime.Now.ToLongDateString() + " / " + DateTime.Now.ToLongTimeString());
            Log_Export.Add(new string('-', 100));
            Log_Export.Add("Export Options:");
            Log_Export.Add("\tExport WBS: " + ExportWBS.ToString());
            Log_Export.Add("\tExport Activities: " + ExportActivities.ToString());
            // With resources on, the log shows In Use or All depending on ExportResourcesInUse.
            // Otherwise it prints ExportResources itself, which in this branch is always False.
            if(ExportResources.Value) { Log_Export.Add("\tExport Resources: " + (ExportResourcesInUse.Value ?"In Use":"All")); }
            else { Log_Export.Add("\tExport Resources: " + ExportResources.ToString()); }
            Log_Export.Add("\tExport Resource Assigments: " + ExportAsigments.ToString());

            Log_Export.Add(new string('-', 100));
            Log_Export.Add("* The long description of the activities are included in the Notebook Topic Description.");
            Log_Export.Add("* Resources have been exported to Lanravio_Resources.");
            Log_Export.Add(new string('-', 100));
            Log_Export.Add("* Please, verify how the following incidences affect your project schedule.");
            Log_Export.Add(new string('*', 100));
            Log_Export.Add("Incidences");
            Log_Export.Add(new string('*', 100));
            Log_Export.Add("Calendars for Relationships:");
            Log_Export.Add(new string('-', 100));
            Log_Export.Add("  Delays: Lanravio uses a 24/7 natural calendar without holidays.");
            Log_Export.Add("  FS retationships: Lanravio uses a 24/7 natural calendar without holidays.");
            Log_Export.Add("  SS retationships: Lanravio uses the Predecessor calendar.");
            Log_Export.Add("  FF retationships: Lanravio uses the Successor calendar.");
            Log_Export.Add("  SF retationships: Lanravio uses the Predecessor and Successor calendars.");

            XmlSchema s = new XmlSchema();
            s.Namespaces.Add("xmlns", NameSpaceURI);
            s.Namespaces.Add("xsi", XSI);
            doc.Schemas.Add(s);

            // The root element carries the default namespace, the xsi prefix and the
            // schemaLocation. Every other element is created by local name alone and appended
            // somewhere below it.
            XmlElement root = doc.CreateElement("APIBusinessObjects");
            root.SetAttribute("xmlns", NameSpaceURI);
            root.SetAttribute("xmlns:xsi", XSI);
            root.SetAttribute("xsi:schemaLocation", Primavera);
            doc.AppendChild(root);

            // ID del objeto
            int ID = 10;
            // DisplayCurrency
            XmlNode P6 = doc.CreateElement("DisplayCurrency");
            root.AppendChild(P6);

            // Currency
            for (int n = 0; n < 2; n++)
            {
                // The loop builds two identical Currency elements. Pass 0 nests one inside
                // DisplayCurrency and pass 1 puts one directly under the root. Both take their Id
                // and Name from Variables.ProjectCurrency and both use ObjectId 10.
                XmlNode Currency_Node = doc.CreateElement("Currency");
                if (n == 0) { P6.AppendChild(Currency_Node); }
                else { root.AppendChild(Currency_Node); }
                XmlNode Item_Node = doc.CreateElement("DecimalPlaces");
                Currency_Node.AppendChild(Item_Node);
                Item_Node.InnerText = "2";
                Item_Node = doc.CreateElement("DecimalSymbol");
                Currency_Node.AppendChild(Item_Node);
                Item_Node.InnerText = "Period";
                Item_Node = doc.CreateElement("DigitGroupingSymbol");
                Currency_Node.AppendChild(Item_Node);
                Item_Node.InnerText = "Comma";
                Item_Node = doc.CreateElement("ExchangeRate");
                Currency_Node.AppendChild(Item_Node);
                Item_Node.InnerText = "1";
                Item_Node = doc.CreateElement("Id");
                Currency_Node.AppendChild(Item_Node);
                Item_Node.InnerText = Variables.ProjectCurrency;
                Item_Node = doc.CreateElement("Name");
                Currency_Node.AppendChild(Item_Node);
                Item_Node.InnerText = Variables.ProjectCurrency;
                Item_Node = doc.CreateElement("NegativeSymbol");
                Currency_Node.AppendChild(Item_Node);
                Item_Node.InnerText = "(#1.1)";
                // The ContainsKey test keeps pass 1 from adding CurrencyID a second time, which
                // Dictionary.Add would reject. Both passes write the same ID, so the single entry
                // is correct for both Currency elements.
                if (!ObjIds.ContainsKey("CurrencyID")) { ObjIds.Add("CurrencyID", ID); }
                Item_Node = doc.CreateElement("ObjectId");
                Currency_Node.AppendChild(Item_Node);
                Item_Node.InnerText = ID.ToString();
                Item_Node = doc.CreateElement("PositiveSymbol");
                Currency_Node.AppendChild(Item_Node);
                Item_Node.InnerText = "#1.1";
                Item_Node = doc.CreateElement("Symbol");
                Currency_Node.AppendChild(Item_Node);
                Item_Node.InnerText = "$";
            }


            // OBS
            XmlAttribute attr;
            // ID restarts at a fixed value before each section, which gives these blocks: 10
            // currency, 20 and 25 OBS, 100 upward calendars, 125 resource root, 126 upward
            // chapters, 150 upward resources and then rates, 10000 project. After 10001, the
            // project WBS root, every WBS node, activity, assignment and relationship takes the
            // next number in turn.
            ID = 20;
            // Two top-level OBS nodes are written, both with a nil ParentObjectId. ObjectId 20 is
            // named Enterprise and has a nil GUID; ObjectId 25 gets a fresh GUID. Only OBSID2 (25)
            // is used later, as the OBS of the project and of every WBS node.
            XmlNode OBS = doc.CreateElement("OBS");
            root.AppendChild(OBS);
            XmlNode Item = doc.CreateElement("Description");
            OBS.AppendChild(Item);
            Item.InnerText = "Enterprise";

            Item = doc.CreateElement("GUID");
            OBS.AppendChild(Item);
            // CreateAttribute with the XSI namespace yields xsi:nil="true", the XML Schema
            // instance way of marking an element as present but having no value. The same pattern
            // is repeated wherever a field has nothing to carry.
            attr = doc.CreateAttribute("nil", XSI);
            attr.Value = "true";
            Item.Attributes.Append(attr);

            Item = doc.CreateElement("Name");
            OBS.AppendChild(Item);
            Item.InnerText = "Enterprise";

            ObjIds.Add("OBSID1", ID);

            Item = doc.CreateElement("ObjectId");
            OBS.AppendChild(Item);
            Item.InnerText = ID.ToString();
            Item = doc.CreateElement("ParentObjectId");
            OBS.AppendChild(Item);
            attr= doc.CreateAttribute("nil", XSI);
            attr.Value = "true";
            Item.Attributes.Append(attr);

            Item = doc.CreateElement("SequenceNumber");
            OBS.AppendChild(Item);
            Item.InnerText = "0";

            ID = 25;
            OBS = doc.CreateElement("OBS");
            root.AppendChild(OBS);
            Item = doc.CreateElement("Description");
            OBS.AppendChild(Item);
            Item.InnerText = "Lanravio Project PPM";

            Item = doc.CreateElement("GUID");
            OBS.AppendChild(Item);
            // GUIDs are written upper case inside braces. A new one is generated for each element,
            // so two exports of the same project never share GUIDs.
            Item.InnerText = "{"+Guid.NewGuid().ToString().ToUpper()+"}";

            Item = doc.CreateElement("Name");
            OBS.AppendChild(Item);
            Item.InnerText = "Lanravio Project PPM";

            ObjIds.Add("OBSID2", ID);

            Item = doc.CreateElement("ObjectId");
            OBS.AppendChild(Item);
            Item.InnerText = ID.ToString();
            Item = doc.CreateElement("ParentObjectId");
            OBS.AppendChild(Item);
            attr = doc.CreateAttribute("nil", XSI);
            attr.Value = "true";
            Item.Attributes.Append(attr);

            Item = doc.CreateElement("SequenceNumber");
            OBS.AppendChild(Item);
            Item.InnerText = "0";

            // Calendar ObjectIds count up from 100 in prj.Calendars order, and the log numbers
            // them from 0 through ID - 100. The resource block starts at 125, so 25 calendars fit
            // below it.
            ID = 100;
            Log_Export.Add(new string('-', 100));
            Log_Export.Add("Calendars");
            Log_Export.Add(new string('-', 100));
            calname = "";
            foreach (Calendario Calen in prj.Calendars)
            {
                // Every calendar is registered under "Lanravio " + name. Two calendars with the
                // same name make ObjIds.Add throw.
                calname = "Lanravio " + Calen.Name;
                Log_Export.Add("Calendar "+(ID - 100).ToString()+": [" + Calen.Name + "] exported as [" + calname + "]");
                XmlNode Calendar_Node = doc.CreateElement("Calendar");
                root.AppendChild(Calendar_Node);
                XmlNode Calendar_Item = doc.CreateElement("BaseCalendarObjectId");
                Calendar_Node.AppendChild(Calendar_Item);
                attr = doc.CreateAttribute("nil", XSI);
                attr.Value = "true";
                Calendar_Item.Attributes.Append(attr);
                // Hours per day, week, month and year are fixed values, not read from Calen. Only
                // the weekly pattern and the dated exceptions below come from the calendar itself.
                Calendar_Item = doc.CreateElement("HoursPerDay");
                Calendar_Node.AppendChild(Calendar_Item);
                Calendar_Item.InnerText = "8";
                Calendar_Item = doc.CreateElement("HoursPerMonth");
                Calendar_Node.AppendChild(Calendar_Item);
                Calendar_Item.InnerText = "172";
                Calendar_Item = doc.CreateElement("HoursPerWeek");
                Calendar_Node.AppendChild(Calendar_Item);
                Calendar_Item.InnerText = "40";
                Calendar_Item = doc.CreateElement("HoursPerYear");
                Calendar_Node.AppendChild(Calendar_Item);
                Calendar_Item.InnerText = "2000";
                Calendar_Item = doc.CreateElement("IsDefault");
                Calendar_Node.AppendChild(Calendar_Item);
                Calendar_Item.InnerText = "0";
                Calendar_Item = doc.CreateElement("IsPersonal");
                Calendar_Node.AppendChild(Calendar_Item);
                Calendar_Item.InnerText = "0";
                Calendar_Item = doc.CreateElement("Name");
                Calendar_Node.AppendChild(Calendar_Item);
                Calendar_Item.InnerText = calname;
                ObjIds.Add(calname, ID);

                Calendar_Item = doc.CreateElement("ObjectId");
                Calendar_Node.AppendChild(Calendar_Item);
                Calendar_Item.InnerText = ID.ToString();
                Calendar_Item = doc.CreateElement("ProjectObjectId");
                Calendar_Node.AppendChild(Calendar_Item);
                attr = doc.CreateAttribute("nil", XSI);
                attr.Value = "true";
                Calendar_Item.Attributes.Append(attr);
                Calendar_Item = doc.CreateElement("Type");
                Calendar_Node.AppendChild(Calendar_Item);
                Calendar_Item.InnerText = "Global";

                // One StandardWorkHours block is written per weekday, indexed 0 = Sunday through 6
                // = Saturday. Despite its name, a true RestDays entry is treated as a working day
                // and gets 08:00 to 15:59, while false gets a nil WorkTime. ImportFile fills
                // RestDays the same way, setting true for MPXJ WORKING days.
                Calendar_Item = doc.CreateElement("StandardWorkWeek");
                Calendar_Node.AppendChild(Calendar_Item);
                XmlNode Hour = doc.CreateElement("StandardWorkHours");
                Calendar_Item.AppendChild(Hour);
                XmlNode Day = doc.CreateElement("DayOfWeek");
                Hour.AppendChild(Day);
                Day.InnerText = "Sunday";
                Day = doc.CreateElement("WorkTime");
                Hour.AppendChild(Day);
                XmlNode Work;
                XmlNode Time;
                // Each day's raw flag is logged as True or False, which in this code means working
                // or not working.
                Log_Export.Add("\tSunday: \t"+Calen.RestDays[0].ToString());
                if (Calen.RestDays[0])
                {
                    Time = doc.CreateElement("Start");
                    Day.AppendChild(Time);
                    Time.InnerText = "08:00:00";
                    Time = doc.CreateElement("Finish");
                    Day.AppendChild(Time);
                    Time.InnerText = "15:59:00";
                }
                else
                {
                    attr = doc.CreateAttribute("nil", XSI);
                    attr.Value = "true";
                    Day.Attributes.Append(attr);
                }

                Hour = doc.CreateElement("StandardWorkHours");
                Calendar_Item.AppendChild(Hour);
                Day = doc.CreateElement("DayOfWeek");
                Hour.AppendChild(Day);
                Day.InnerText = "Monday";
                Day = doc.CreateElement("WorkTime");
                Hour.AppendChild(Day);
                Log_Export.Add("\tMonday: \t" + Calen.RestDays[1].ToString());
                if (Calen.RestDays[1])
                {
                    Time = doc.CreateElement("Start");
                    Day.AppendChild(Time);
                    Time.InnerText = "08:00:00";
                    Time = doc.CreateElement("Finish");
                    Day.AppendChild(Time);
                    Time.InnerText = "15:59:00";
                }
                else
                {
                    attr = doc.CreateAttribute("nil", XSI);
                    attr.Value = "true";
                    Day.Attributes.Append(attr);
                }

                Hour = doc.CreateElement("StandardWorkHours");
                Calendar_Item.AppendChild(Hour);
                Day = doc.CreateElement("DayOfWeek");
                Hour.AppendChild(Day);
                Day.InnerText = "Tuesday";
                Day = doc.CreateElement("WorkTime");
                Hour.AppendChild(Day);
                Log_Export.Add("\tTuesday: \t" + Calen.RestDays[2].ToString());
                if (Calen.RestDays[2])
                {
                    Time = doc.CreateElement("Start");
                    Day.AppendChild(Time);
                    Time.InnerText = "08:00:00";
                    Time = doc.CreateElement("Finish");
                    Day.AppendChild(Time);
                    Time.InnerText = "15:59:00";
                }
                else
                {
                    attr = doc.CreateAttribute("nil", XSI);
                    attr.Value = "true";
                    Day.Attributes.Append(attr);
                }

                Hour = doc.CreateElement("StandardWorkHours");
                Calendar_Item.AppendChild(Hour);
                Day = doc.CreateElement("DayOfWeek");
                Hour.AppendChild(Day);
                Day.InnerText = "Wednesday";
                Day = doc.CreateElement("WorkTime");
                Hour.AppendChild(Day);
                Log_Export.Add("\tWednesday: \t" + Calen.RestDays[3].ToString());
                if (Calen.RestDays[3])
                {
                    Time = doc.CreateElement("Start");
                    Day.AppendChild(Time);
                    Time.InnerText = "08:00:00";
                    Time = doc.CreateElement("Finish");
                    Day.AppendChild(Time);
                    Time.InnerText = "15:59:00";
                }
                else
                {
                    attr = doc.CreateAttribute("nil", XSI);
                    attr.Value = "true";
                    Day.Attributes.Append(attr);
                }

                Hour = doc.CreateElement("StandardWorkHours");
                Calendar_Item.AppendChild(Hour);
                Day = doc.CreateElement("DayOfWeek");
                Hour.AppendChild(Day);
                Day.InnerText = "Thursday";
                Day = doc.CreateElement("WorkTime");
                Hour.AppendChild(Day);
                Log_Export.Add("\tThursday: \t" + Calen.RestDays[4].ToString());
                if (Calen.RestDays[4])
                {
                    Time = doc.CreateElement("Start");
                    Day.AppendChild(Time);
                    Time.InnerText = "08:00:00";
                    Time = doc.CreateElement("Finish");
                    Day.AppendChild(Time);
                    Time.InnerText = "15:59:00";
                }
                else
                {
                    attr = doc.CreateAttribute("nil", XSI);
                    attr.Value = "true";
                    Day.Attributes.Append(attr);
                }

                Hour = doc.CreateElement("StandardWorkHours");
                Calendar_Item.AppendChild(Hour);
                Day = doc.CreateElement("DayOfWeek");
                Hour.AppendChild(Day);
                Day.InnerText = "Friday";
                Day = doc.CreateElement("WorkTime");
                Hour.AppendChild(Day);
                Log_Export.Add("\tFriday: \t" + Calen.RestDays[5].ToString());
                if (Calen.RestDays[5])
                {
                    Time = doc.CreateElement("Start");
                    Day.AppendChild(Time);
                    Time.InnerText = "08:00:00";
                    Time = doc.CreateElement("Finish");
                    Day.AppendChild(Time);
                    Time.InnerText = "15:59:00";
                }
                else
                {
                    attr = doc.CreateAttribute("nil", XSI);
                    attr.Value = "true";
                    Day.Attributes.Append(attr);
                }

                Hour = doc.CreateElement("StandardWorkHours");
                Calendar_Item.AppendChild(Hour);
                Day = doc.CreateElement("DayOfWeek");
                Hour.AppendChild(Day);
                Day.InnerText = "Saturday";
                Day = doc.CreateElement("WorkTime");
                Hour.AppendChild(Day);
                Log_Export.Add("\tSaturday: \t" + Calen.RestDays[6].ToString());
                if (Calen.RestDays[6])
                {
                    Time = doc.CreateElement("Start");
                    Day.AppendChild(Time);
                    Time.InnerText = "08:00:00";
                    Time = doc.CreateElement("Finish");
                    Day.AppendChild(Time);
                    Time.InnerText = "15:59:00";
                }
                else
                {
                    attr = doc.CreateAttribute("nil", XSI);
                    attr.Value = "true";
                    Day.Attributes.Append(attr);
                }

                // Calendar Exceptions
                Calendar_Item = doc.CreateElement("HolidayOrExceptions");
                Calendar_Node.AppendChild(Calendar_Item);
                foreach (KeyValuePair<int, List<CalendarMark>> YMM in Calen.YearMonthMarks)
                {
                    if (YMM.Value.Count!=0)
                    { 
                        foreach (var YearMonthMark in YMM.Value)
                        {
                            // Year, Month and Day are used as a normal one-based calendar date. An
                            // impossible combination makes the DateTime constructor throw
                            // ArgumentOutOfRangeException and stops the export.
                            DateTime day = new DateTime(YearMonthMark.Year, YearMonthMark.Month, YearMonthMark.Day);
                            string startTime;
                            startTime = day.ToString("yyyy-MM-dd") + "T00:00:00";

                            Day = doc.CreateElement("HolidayOrException");
                            Calendar_Item.AppendChild(Day);
                            Work = doc.CreateElement("Date");
                            Day.AppendChild(Work);
                            Work.InnerText = startTime;
                            Work = doc.CreateElement("WorkTime");
                            Day.AppendChild(Work);
                            attr = doc.CreateAttribute("nil", XSI);
                            attr.Value = "true";
                            Work.Attributes.Append(attr);
                        }
                    }
                }
                foreach (KeyValuePair<int, List<CalendarMark>> MM in Calen.MonthMarks)
                {
                    if (MM.Value.Count != 0)
                    {
                        // Only the first mark of each MonthMarks list is examined, and only when
                        // its Type prints as Anual. The date shown in the log uses the project
                        // start year; a leap-day mark throws when that year is not a leap year.
                        var YearMonthMark = MM.Value[0];
                        var TipoMark = MM.Value[0].Type;
                        if (TipoMark.ToString()=="Anual")
                        {
                            int year = prj.ProjectStart.Year;
                            int month = YearMonthMark.Month;
                            int date = YearMonthMark.Day;
                            var Aniversario = new DateTime(year, month, date);
                            Log_Export.Add("Anual Exception: " +Aniversario.ToString("yyyy-MM-dd")+"\tNot added");
                        }
                    }
                }
                foreach (var YearMonthMark in Calen.Marks)
                {
                    int year = prj.ProjectStart.Year;
                    // Month is shifted by one before use, unlike the month in YearMonthMarks and
                    // MonthMarks. The year is again the project start year, so the logged date is
                    // a sample and not every repetition.
                    int month = YearMonthMark.Month+1;
                    int date = YearMonthMark.Day;
                    var day = new DateTime(year, month, date);
                    Log_Export.Add("Monthly Exception: " + day.ToString("yyyy-MM-dd") + "\tNot added");
                }
                // ID steps once per calendar after the ObjIds entry was made, so the ObjectId
                // written and the dictionary value for this calendar agree.
                ID += 1;
            }
            ID = 125;
            // Resource
            if (ExportResources.Value)
            {

                Log_Export.Add(new string('-', 100));
                Log_Export.Add("Resources");
                Log_Export.Add(new string('-', 100));

                XmlNode Resource= doc.CreateElement("Resource");
                root.AppendChild(Resource);
                XmlNode Nodo;
                Nodo = doc.CreateElement("AutoComputeActuals");
                Resource.AppendChild(Nodo);
                Nodo.InnerText = "1";
                Nodo = doc.CreateElement("CalculateCostFromUnits");
                Resource.AppendChild(Nodo);
                Nodo.InnerText = "1";
                Nodo = doc.CreateElement("CalendarObjectId");
                Resource.AppendChild(Nodo);
                // Every resource uses the calendar registered under the prefixed name of Project
                // Calendar. If prj.Calendars has no calendar of that name, this lookup throws
                // KeyNotFoundException. ImportFile creates that calendar only when it imported no
                // calendars.
                Nodo.InnerText = ObjIds["Lanravio Project Calendar"].ToString();
                Nodo = doc.CreateElement("CurrencyObjectId");
                Resource.AppendChild(Nodo);
                Nodo.InnerText = ObjIds["CurrencyID"].ToString();
                Nodo = doc.CreateElement("DefaultUnitsPerTime");
                Resource.AppendChild(Nodo);
                Nodo.InnerText = "1.0";
                Nodo = doc.CreateElement("EmailAddress");
                Resource.AppendChild(Nodo);
                Nodo = doc.CreateElement("EmployeeId");
                Resource.AppendChild(Nodo);
                Nodo = doc.CreateElement("GUID");
                Resource.AppendChild(Nodo);
                Nodo.InnerText = "{" + Guid.NewGuid().ToString().ToUpper() + "}";
                Nodo = doc.CreateElement("Id");
                Resource.AppendChild(Nodo);
                Nodo.InnerText = "Lanravio_Resources";
                Nodo = doc.CreateElement("IntegratedType");
                Resource.AppendChild(Nodo);
                Nodo = doc.CreateElement("IsActive");
                Resource.AppendChild(Nodo);
                Nodo.InnerText = "1";
                Nodo = doc.CreateElement("IsOverTimeAllowed");
                Resource.AppendChild(Nodo);
                Nodo.InnerText = "0";
                Nodo = doc.CreateElement("MaxUnitsPerTime");
                Resource.AppendChild(Nodo);
                Nodo.InnerText = "1.0";
                Nodo = doc.CreateElement("Name");
                Resource.AppendChild(Nodo);
                Nodo.InnerText = "Lanravio Project Resources";
                // ID++ stores 125 for the root and leaves ID at 126 for the first chapter node.
                ObjIds.Add("Lanravio_Resources", ID++);
                Nodo = doc.CreateElement("ObjectId");
                Resource.AppendChild(Nodo);
                Nodo.InnerText = ObjIds["Lanravio_Resources"].ToString();
                Nodo = doc.CreateElement("OfficePhone");
                Resource.AppendChild(Nodo);
                Nodo = doc.CreateElement("OtherPhone");
                Resource.AppendChild(Nodo);
                Nodo = doc.CreateElement("OvertimeFactor");
                Resource.AppendChild(Nodo);
                attr = doc.CreateAttribute("nil", XSI);
                attr.Value = "true";
                Nodo.Attributes.Append(attr);
                Nodo = doc.CreateElement("ParentObjectId");
                Resource.AppendChild(Nodo);
                attr = doc.CreateAttribute("nil", XSI);
                attr.Value = "true";
                Nodo.Attributes.Append(attr);
                Nodo = doc.CreateElement("PrimaryRoleObjectId");
                Resource.AppendChild(Nodo);
                attr = doc.CreateAttribute("nil", XSI);
                attr.Value = "true";
                Nodo.Attributes.Append(attr);
                Nodo = doc.CreateElement("ResourceNotes");
                Resource.AppendChild(Nodo);
                Nodo = doc.CreateElement("ResourceType");
                Resource.AppendChild(Nodo);
                Nodo.InnerText = "";
                Nodo = doc.CreateElement("SequenceNumber");
                Resource.AppendChild(Nodo);
                Nodo.InnerText = "341000";
                Nodo = doc.CreateElement("ShiftObjectId");
                Resource.AppendChild(Nodo);
                attr = doc.CreateAttribute("nil", XSI);
                attr.Value = "true";
                Nodo.Attributes.Append(attr);
                Nodo = doc.CreateElement("TimesheetApprovalManagerObjectId");
                Resource.AppendChild(Nodo);
                attr = doc.CreateAttribute("nil", XSI);
                attr.Value = "true";
                Nodo.Attributes.Append(attr);
                Nodo = doc.CreateElement("Title");
                Resource.AppendChild(Nodo);
                Nodo = doc.CreateElement("UnitOfMeasureObjectId");
                Resource.AppendChild(Nodo);
                attr = doc.CreateAttribute("nil", XSI);
                attr.Value = "true";
                Nodo.Attributes.Append(attr);
                Nodo = doc.CreateElement("UseTimesheets");
                Resource.AppendChild(Nodo);
                Nodo.InnerText = "0";
                Nodo = doc.CreateElement("UserObjectId");
                Resource.AppendChild(Nodo);
                attr = doc.CreateAttribute("nil", XSI);
                attr.Value = "true";
                Nodo.Attributes.Append(attr);

                // chapters
                foreach (Chapter chapter in prj.Chapters)
                {
                    // Chapter nodes get 126, 127 and so on in prj.Chapters order, under the key
                    // ChRes_ followed by chapter.ID. Two chapters with the same ID make Add throw.
                    // The 24 ids up to 149 are free before the resource block begins.
                    Resource = doc.CreateElement("Resource");
                    root.AppendChild(Resource);
                    Nodo = doc.CreateElement("AutoComputeActuals");
                    Resource.AppendChild(Nodo);
                    Nodo.InnerText = "1";
                    Nodo = doc.CreateElement("CalculateCostFromUnits");
                    Resource.AppendChild(Nodo);
                    Nodo.InnerText = "1";
                    Nodo = doc.CreateElement("CalendarObjectId");
                    Resource.AppendChild(Nodo);
                    Nodo.InnerText = ObjIds["Lanravio Project Calendar"].ToString();
                    Nodo = doc.CreateElement("CurrencyObjectId");
                    Resource.AppendChild(Nodo);
                    Nodo.InnerText = ObjIds["CurrencyID"].ToString();
                    Nodo = doc.CreateElement("DefaultUnitsPerTime");
                    Resource.AppendChild(Nodo);
                    Nodo.InnerText = "1.0";
                    Nodo = doc.CreateElement("EmailAddress");
                    Resource.AppendChild(Nodo);
                    Nodo = doc.CreateElement("EmployeeId");
                    Resource.AppendChild(Nodo);
                    Nodo = doc.CreateElement("GUID");
                    Resource.AppendChild(Nodo);
                    Nodo.InnerText = "{" + Guid.NewGuid().ToString().ToUpper() + "}";
                    Nodo = doc.CreateElement("Id");
                    Resource.AppendChild(Nodo);
                    Nodo.InnerText = "Chapter "+ chapter.ID;
                    Nodo = doc.CreateElement("IntegratedType");
                    Resource.AppendChild(Nodo);
                    Nodo = doc.CreateElement("IsOverTimeAllowed");
                    Resource.AppendChild(Nodo);
                    Nodo.InnerText = "0";
                    Nodo = doc.CreateElement("MaxUnitsPerTime");
                    Resource.AppendChild(Nodo);
                    Nodo.InnerText = "1.0";
                    Nodo = doc.CreateElement("IsActive");
                    Resource.AppendChild(Nodo);
                    Nodo.InnerText = "1";
                    Nodo = doc.CreateElement("IsOverTimeAllowed");
                    Resource.AppendChild(Nodo);
                    Nodo.InnerText = "0";
                    Nodo = doc.CreateElement("MaxUnitsPerTime");
                    Resource.AppendChild(Nodo);
                    Nodo.InnerText = "1.0";
                    Nodo = doc.CreateElement("Name");
                    Resource.AppendChild(Nodo);
                    Nodo.InnerText = chapter.Name;
                    ObjIds.Add("ChRes_"+ chapter.ID, ID++);
                    Nodo = doc.CreateElement("ObjectId");
                    Resource.AppendChild(Nodo);
                    Nodo.InnerText = ObjIds["ChRes_"+ chapter.ID].ToString();
                    Nodo = doc.CreateElement("OfficePhone");
                    Resource.AppendChild(Nodo);
                    Nodo = doc.CreateElement("OtherPhone");
                    Resource.AppendChild(Nodo);
                    Nodo = doc.CreateElement("OvertimeFactor");
                    Resource.AppendChild(Nodo);
                    attr = doc.CreateAttribute("nil", XSI);
                    attr.Value = "true";
                    Nodo.Attributes.Append(attr);
                    Nodo = doc.CreateElement("ParentObjectId");
                    Resource.AppendChild(Nodo);
                    Nodo.InnerText = ObjIds["Lanravio_Resources"].ToString();
                    Nodo = doc.CreateElement("PrimaryRoleObjectId");
                    Resource.AppendChild(Nodo);
                    attr = doc.CreateAttribute("nil", XSI);
                    attr.Value = "true";
                    Nodo.Attributes.Append(attr);
                    Nodo = doc.CreateElement("ResourceNotes");
                    Resource.AppendChild(Nodo);
                    Nodo = doc.CreateElement("ResourceType");
                    Resource.AppendChild(Nodo);
                    // ResourceType depends only on the chapter ID string: 1 gives Labor, 3 gives
                    // Material, anything else Nonlabor. The same rule appears for each resource
                    // and again in WriteAssignment, so the three places must stay in step.
                    if (chapter.ID == "1")
                    {
                        Nodo.InnerText = "Labor";
                    }
                    else if (chapter.ID == "3")
                    {
                        Nodo.InnerText = "Material";
                    }
                    else
                    {
                        Nodo.InnerText = "Nonlabor";
                    }
                    Nodo = doc.CreateElement("SequenceNumber");
                    Resource.AppendChild(Nodo);
                    Nodo.InnerText = "0";
                    Nodo = doc.CreateElement("ShiftObjectId");
                    Resource.AppendChild(Nodo);
                    attr = doc.CreateAttribute("nil", XSI);
                    attr.Value = "true";
                    Nodo.Attributes.Append(attr);
                    Nodo = doc.CreateElement("TimesheetApprovalManagerObjectId");
                    Resource.AppendChild(Nodo);
                    attr = doc.CreateAttribute("nil", XSI);
                    attr.Value = "true";
                    Nodo.Attributes.Append(attr);
                    Nodo = doc.CreateElement("Title");
                    Resource.AppendChild(Nodo);
                    Nodo = doc.CreateElement("UnitOfMeasureObjectId");
                    Resource.AppendChild(Nodo);
                    attr = doc.CreateAttribute("nil", XSI);
                    attr.Value = "true";
                    Nodo.Attributes.Append(attr);
                    Nodo = doc.CreateElement("UseTimesheets");
                    Resource.AppendChild(Nodo);
                    Nodo.InnerText = "0";
                    Nodo = doc.CreateElement("UserObjectId");
                    Resource.AppendChild(Nodo);
                    attr = doc.CreateAttribute("nil", XSI);
                    attr.Value = "true";
                    Nodo.Attributes.Append(attr);
                }
            }

            // Resources
            if (ExportResources.Value)
            {
                // Individual resources restart at 150. This section and the chapter section above
                // run under the same ExportResources test, so every ChRes_ parent key already
                // exists.
                ID = 150;
                foreach (Chapter chapter in prj.Chapters)
                {
                    foreach (Resource res in chapter.Resources)
                    {
                        // With the in-use option on, a resource with ActivityCount 0 is left out.
                        // The rate loop below applies the same test, so every ResourceRate finds a
                        // Res_ entry.
                        if (ExportResourcesInUse.Value && res.ActivityCount == 0) { continue; }
                        XmlNode Resource = doc.CreateElement("Resource");
                        root.AppendChild(Resource);
                        XmlNode Nodo;
                        Nodo = doc.CreateElement("AutoComputeActuals");
                        Resource.AppendChild(Nodo);
                        Nodo.InnerText = "0";
                        Nodo = doc.CreateElement("CalculateCostFromUnits");
                        Resource.AppendChild(Nodo);
                        Nodo.InnerText = "0";
                        Nodo = doc.CreateElement("CalendarObjectId");
                        Resource.AppendChild(Nodo);
                        Nodo.InnerText = ObjIds["Lanravio Project Calendar"].ToString();
                        Nodo = doc.CreateElement("CurrencyObjectId");
                        Resource.AppendChild(Nodo);
                        Nodo.InnerText = ObjIds["CurrencyID"].ToString();
                        Nodo = doc.CreateElement("DefaultUnitsPerTime");
                        Resource.AppendChild(Nodo);
                        Nodo.InnerText = "1.0";
                        Nodo = doc.CreateElement("EmailAddress");
                        Resource.AppendChild(Nodo);
                        Nodo = doc.CreateElement("EmployeeId");
                        Resource.AppendChild(Nodo);
                        Nodo = doc.CreateElement("GUID");
                        Resource.AppendChild(Nodo);
                        Nodo.InnerText = "{" + Guid.NewGuid().ToString().ToUpper() + "}";
                        Nodo = doc.CreateElement("Id");
                        Resource.AppendChild(Nodo);
                        Nodo.InnerText = res.ID;
                        Nodo = doc.CreateElement("IntegratedType");
                        Resource.AppendChild(Nodo);
                        Nodo = doc.CreateElement("IsActive");
                        Resource.AppendChild(Nodo);
                        Nodo.InnerText = "1";
                        Nodo = doc.CreateElement("IsOverTimeAllowed");
                        Resource.AppendChild(Nodo);
                        Nodo.InnerText = "0";
                        Nodo = doc.CreateElement("MaxUnitsPerTime");
                        Resource.AppendChild(Nodo);
                        Nodo.InnerText = "1.0";
                        Nodo = doc.CreateElement("Name");
                        Resource.AppendChild(Nodo);
                        Nodo.InnerText = res.Name;
                        // The key Res_ followed by res.ID must be unique across all chapters. The
                        // same resource id in two chapters throws ArgumentException here.
                        ObjIds.Add("Res_" + res.ID, ID++);
                        Nodo = doc.CreateElement("ObjectId");
                        Resource.AppendChild(Nodo);
                        Nodo.InnerText = ObjIds["Res_" + res.ID].ToString();
                        Nodo = doc.CreateElement("OfficePhone");
                        Resource.AppendChild(Nodo);
                        Nodo = doc.CreateElement("OtherPhone");
                        Resource.AppendChild(Nodo);
                        Nodo = doc.CreateElement("OvertimeFactor");
                        Resource.AppendChild(Nodo);
                        attr = doc.CreateAttribute("nil", XSI);
                        attr.Value = "true";
                        Nodo.Attributes.Append(attr);
                        Nodo = doc.CreateElement("ParentObjectId");
                        Resource.AppendChild(Nodo);
                        // The parent is this resource's chapter node, whose ChRes_ entry was added
                        // in the previous section.
                        Nodo.InnerText = ObjIds["ChRes_" + chapter.ID].ToString();
                        Nodo = doc.CreateElement("PrimaryRoleObjectId");
                        Resource.AppendChild(Nodo);
                        attr = doc.CreateAttribute("nil", XSI);
                        attr.Value = "true";
                        Nodo.Attributes.Append(attr);
                        Nodo = doc.CreateElement("ResourceNotes");
                        Resource.AppendChild(Nodo);
                        Nodo = doc.CreateElement("ResourceType");
                        Resource.AppendChild(Nodo);
                        if (chapter.ID == "1")
                        {
                            Nodo.InnerText = "Labor";
                        }
                        else if (chapter.ID == "3")
                        {
                            Nodo.InnerText = "Material";
                        }
                        else
                        {
                            // Only Nonlabor conversions are logged, one line per resource, with
                            // the chapter name that caused it.
                            Log_Export.Add("[" + res.ID +"]\t"+ chapter.Name + "\tExported as Nonlabor");
                            Nodo.InnerText = "Nonlabor";
                        }
                        Nodo = doc.CreateElement("SequenceNumber");
                        Resource.AppendChild(Nodo);
                        Nodo.InnerText = "0";
                        Nodo = doc.CreateElement("ShiftObjectId");
                        Resource.AppendChild(Nodo);
                        attr = doc.CreateAttribute("nil", XSI);
                        attr.Value = "true";
                        Nodo.Attributes.Append(attr);
                        Nodo = doc.CreateElement("TimesheetApprovalManagerObjectId");
                        Resource.AppendChild(Nodo);
                        attr = doc.CreateAttribute("nil", XSI);
                        attr.Value = "true";
                        Nodo.Attributes.Append(attr);
                        Nodo = doc.CreateElement("Title");
                        Resource.AppendChild(Nodo);
                        Nodo = doc.CreateElement("UnitOfMeasureObjectId");
                        Resource.AppendChild(Nodo);
                        attr = doc.CreateAttribute("nil", XSI);
                        attr.Value = "true";
                        Nodo.Attributes.Append(attr);
                        Nodo = doc.CreateElement("UseTimesheets");
                        Resource.AppendChild(Nodo);
                        Nodo.InnerText = "0";
                        Nodo = doc.CreateElement("UserObjectId");
                        Resource.AppendChild(Nodo);
                        attr = doc.CreateAttribute("nil", XSI);
                        attr.Value = "true";
                        Nodo.Attributes.Append(attr);
                    }
                }
            }
            // Resources Rates
            if (ExportResources.Value)
            {
                // Rates come after all resources, one per exported resource in the same order.
                // Their ObjectIds continue from where the resources stopped: with resources 150 to
                // 159 the rates take 160 to 169.
                foreach (Chapter chapter in prj.Chapters)
                {
                    foreach (Resource res in chapter.Resources)
                    {
                        if (ExportResourcesInUse.Value && res.ActivityCount == 0) { continue; }
                        XmlNode Resource = doc.CreateElement("ResourceRate");
                        root.AppendChild(Resource);
                        XmlNode Nodo;
                        Nodo = doc.CreateElement("EffectiveDate");
                        Resource.AppendChild(Nodo);
                        Nodo.InnerText = fechaActual;
                        // A null or zero WorkByDay is taken as 1 so the division below always has
                        // a nonzero divisor. MaxUnitsPerTime is the maximum availability divided
                        // by it, or 0 when there is no maximum. Example: MaximunAvalability 16 and
                        // WorkByDay 8 give 2, written as 2; 10 and 4 give 2.5.
                        double Availability = (res.WorkByDay == null || res.WorkByDay == 0) ? 1 : (double)res.WorkByDay;
                        double MaximunAvalabilty = res.MaximunAvalability == null ? 0 : (double)res.MaximunAvalability / Availability;
                        Nodo = doc.CreateElement("MaxUnitsPerTime");
                        Resource.AppendChild(Nodo);
                        Nodo.InnerText = MaximunAvalabilty.ToString("0.#");
                        Nodo = doc.CreateElement("ObjectId");
                        Resource.AppendChild(Nodo);
                        Nodo.InnerText = ID++.ToString();
                        // A null CostByConsuption becomes a price of 0. The value is written with
                        // at most two decimals, so 12.345 becomes 12.35.
                        double r = res.CostByConsuption == null ? 0 : (double)res.CostByConsuption;
                        Nodo = doc.CreateElement("PricePerUnit");
                        Resource.AppendChild(Nodo);
                        Nodo.InnerText = r.ToString("0.##");
                        Nodo = doc.CreateElement("PricePerUnit2");
                        Resource.AppendChild(Nodo);
                        attr = doc.CreateAttribute("nil", XSI);
                        attr.Value = "true";
                        Nodo.Attributes.Append(attr);
                        Nodo = doc.CreateElement("PricePerUnit3");
                        Resource.AppendChild(Nodo);
                        attr = doc.CreateAttribute("nil", XSI);
                        attr.Value = "true";
                        Nodo.Attributes.Append(attr);
                        Nodo = doc.CreateElement("PricePerUnit4");
                        Resource.AppendChild(Nodo);
                        attr = doc.CreateAttribute("nil", XSI);
                        attr.Value = "true";
                        Nodo.Attributes.Append(attr);
                        Nodo = doc.CreateElement("PricePerUnit5");
                        Resource.AppendChild(Nodo);
                        attr = doc.CreateAttribute("nil", XSI);
                        attr.Value = "true";
                        Nodo.Attributes.Append(attr);
                        Nodo = doc.CreateElement("ResourceObjectId");
                        Resource.AppendChild(Nodo);
                        Nodo.InnerText = ObjIds["Res_" + res.ID].ToString();
                        Nodo = doc.CreateElement("ShiftPeriodObjectId");
                        Resource.AppendChild(Nodo);
                        attr = doc.CreateAttribute("nil", XSI);
                        attr.Value = "true";
                        Nodo.Attributes.Append(attr);
                    }
                }
            }

            // Project
            ID = 10000;
            // The project takes 10000, keeping the activity-side ids well above the resource ids.
            // The project's own WBSObjectId is 10001, and each later WBS node, activity,
            // assignment and relationship takes the next number.
            XmlNode Project = doc.CreateElement("Project");
            root.AppendChild(Project);
            XmlNode Item3 = doc.CreateElement("ActivityDefaultActivityType");
            Project.AppendChild(Item3);
            Item3.InnerText = "Task Dependent";
            // The default activity calendar is prj.Calendars[0], found in ObjIds under its
            // prefixed name. An empty Calendars list throws here.
            calname = "Lanravio " + prj.Calendars[0].Name;
            Item3 = doc.CreateElement("ActivityDefaultCalendarObjectId");
            Project.AppendChild(Item3);
            Item3.InnerText = ObjIds[calname].ToString();
            Item3 = doc.CreateElement("ActivityDefaultCostAccountObjectId");
            Project.AppendChild(Item3);
            attr = doc.CreateAttribute("nil", XSI);
            attr.Value = "true";
            Item3.Attributes.Append(attr);
            Item3 = doc.CreateElement("ActivityDefaultDurationType");
            Project.AppendChild(Item3);
            Item3.InnerText = "Fixed Duration and Units/Time";
            Item3 = doc.CreateElement("ActivityDefaultPercentCompleteType");
            Project.AppendChild(Item3);
            Item3.InnerText = "Duration";
            Item3 = doc.CreateElement("ActivityDefaultPricePerUnit");
            Project.AppendChild(Item3);
            Item3.InnerText = "0";
            Item3 = doc.CreateElement("ActivityIdBasedOnSelectedActivity");
            Project.AppendChild(Item3);
            Item3.InnerText = "1";
            Item3 = doc.CreateElement("ActivityIdIncrement");
            Project.AppendChild(Item3);
            Item3.InnerText = "10";
            Item3 = doc.CreateElement("ActivityIdPrefix");
            Project.AppendChild(Item3);
            Item3.InnerText = "A";
            Item3 = doc.CreateElement("ActivityIdSuffix");
            Project.AppendChild(Item3);
            Item3.InnerText = "1000";
            Item3 = doc.CreateElement("ActivityPercentCompleteBasedOnActivitySteps");
            Project.AppendChild(Item3);
            Item3.InnerText = "0";
            Item3 = doc.CreateElement("AddActualToRemaining");
            Project.AppendChild(Item3);
            Item3.InnerText = "0";
            Item3 = doc.CreateElement("AddedBy");
            Project.AppendChild(Item3);
            Item3.InnerText = "Lanravio_Project";
            Item3 = doc.CreateElement("AllowNegativeActualUnitsFlag");
            Project.AppendChild(Item3);
            Item3.InnerText = "0";
            Item3 = doc.CreateElement("AnnualDiscountRate");
            Project.AppendChild(Item3);
            attr = doc.CreateAttribute("nil", XSI);
            attr.Value = "true";
            Item3.Attributes.Append(attr);
            Item3 = doc.CreateElement("AnticipatedFinishDate");
            Project.AppendChild(Item3);
            attr = doc.CreateAttribute("nil", XSI);
            attr.Value = "true";
            Item3.Attributes.Append(attr);
            Item3 = doc.CreateElement("AnticipatedStartDate");
            Project.AppendChild(Item3);
            Item3.InnerText = fechaInicio;
            Item3 = doc.CreateElement("AssignmentDefaultDrivingFlag");
            Project.AppendChild(Item3);
            Item3.InnerText = "1";
            Item3 = doc.CreateElement("AssignmentDefaultRateType");
            Project.AppendChild(Item3);
            Item3.InnerText = "Price / Unit";
            Item3 = doc.CreateElement("CheckOutStatus");
            Project.AppendChild(Item3);
            Item3.InnerText = "0";
            Item3 = doc.CreateElement("CostQuantityRecalculateFlag");
            Project.AppendChild(Item3);
            Item3.InnerText = "0";
            Item3 = doc.CreateElement("CriticalActivityFloatLimit");
            Project.AppendChild(Item3);
            Item3.InnerText = "0";
            Item3 = doc.CreateElement("CriticalActivityPathType");
            Project.AppendChild(Item3);
            Item3.InnerText = "Critical Float";
            Item3 = doc.CreateElement("CurrentBaselineProjectObjectId");
            Project.AppendChild(Item3);
            attr = doc.CreateAttribute("nil", XSI);
            attr.Value = "true";
            Item3.Attributes.Append(attr);
            Item3 = doc.CreateElement("DataDate");
            Project.AppendChild(Item3);
            Item3.InnerText = fechaInicio;
            Item3 = doc.CreateElement("DateAdded");
            Project.AppendChild(Item3);
            Item3.InnerText = fechaInicio;
            Item3 = doc.CreateElement("DefaultPriceTimeUnits");
            Project.AppendChild(Item3);
            Item3.InnerText = "Hour";
            Item3 = doc.CreateElement("Description");
            Project.AppendChild(Item3);
            // AllActivites[0] is treated as the project root: its Name becomes the project
            // description and its Id both the project Id and Name. The WBS loop skips it for the
            // same reason.
            Item3.InnerText = prj.AllActivites[0].Name;
            Item3 = doc.CreateElement("DiscountApplicationPeriod");
            Project.AppendChild(Item3);
            Item3.InnerText = "Month";
            Item3 = doc.CreateElement("EarnedValueComputeType");
            Project.AppendChild(Item3);
            Item3.InnerText = "Activity Percent Complete";
            Item3 = doc.CreateElement("EarnedValueETCComputeType");
            Project.AppendChild(Item3);
            Item3.InnerText = "PF = 1 / CPI";
            Item3 = doc.CreateElement("EarnedValueETCUserValue");
            Project.AppendChild(Item3);
            Item3.InnerText = "1";
            Item3 = doc.CreateElement("EarnedValueUserPercent");
            Project.AppendChild(Item3);
            Item3.InnerText = "0";
            Item3 = doc.CreateElement("EnableSummarization");
            Project.AppendChild(Item3);
            Item3.InnerText = "1";
            Item3 = doc.CreateElement("FiscalYearStartMonth");
            Project.AppendChild(Item3);
            Item3.InnerText = "1";
            Item3 = doc.CreateElement("GUID");
            Project.AppendChild(Item3);
            Item3.InnerText = "{"+Guid.NewGuid().ToString().ToUpper()+"}";
            Item3 = doc.CreateElement("Id");
            Project.AppendChild(Item3);
            Item3.InnerText = prj.AllActivites[0].Id;
            Item3 = doc.CreateElement("IndependentETCLaborUnits");
            Project.AppendChild(Item3);
            Item3.InnerText = "0";
            Item3 = doc.CreateElement("IndependentETCTotalCost");
            Project.AppendChild(Item3);
            attr = doc.CreateAttribute("nil", XSI);
            attr.Value = "true";
            Item3.Attributes.Append(attr);
            Item3 = doc.CreateElement("IntegratedType");
            Project.AppendChild(Item3);
            Item3 = doc.CreateElement("LastFinancialPeriodObjectId");
            Project.AppendChild(Item3);
            attr = doc.CreateAttribute("nil", XSI);
            attr.Value = "true";
            Item3.Attributes.Append(attr);
            Item3 = doc.CreateElement("LevelingPriority");
            Project.AppendChild(Item3);
            Item3.InnerText = "10";
            Item3 = doc.CreateElement("LinkActualToActualThisPeriod");
            Project.AppendChild(Item3);
            Item3.InnerText = "1";
            Item3 = doc.CreateElement("LinkPercentCompleteWithActual");
            Project.AppendChild(Item3);
            Item3.InnerText = "1";
            Item3 = doc.CreateElement("LinkPlannedAndAtCompletionFlag");
            Project.AppendChild(Item3);
            Item3.InnerText = "1";
            Item3 = doc.CreateElement("MustFinishByDate");
            Project.AppendChild(Item3);
            attr = doc.CreateAttribute("nil", XSI);
            attr.Value = "true";
            Item3.Attributes.Append(attr);
            Item3 = doc.CreateElement("Name");
            Project.AppendChild(Item3);
            Item3.InnerText = prj.AllActivites[0].Id;
            Item3 = doc.CreateElement("OBSObjectId");
            Project.AppendChild(Item3);
            Item3.InnerText = ObjIds["OBSID2"].ToString();
            ObjIds.Add("ProjectID", ID);
            Item3 = doc.CreateElement("ObjectId");
            Project.AppendChild(Item3);
            Item3.InnerText = ID.ToString();
            Item3 = doc.CreateElement("OriginalBudget");
            Project.AppendChild(Item3);
            attr = doc.CreateAttribute("nil", XSI);
            attr.Value = "true";
            Item3.Attributes.Append(attr);
            Item3 = doc.CreateElement("OwnerResourceObjectId");
            Project.AppendChild(Item3);
            attr = doc.CreateAttribute("nil", XSI);
            attr.Value = "true";
            Item3.Attributes.Append(attr);
            Item3 = doc.CreateElement("ParentEPSObjectId");
            Project.AppendChild(Item3);
            Item3.InnerText = "5";
            Item3 = doc.CreateElement("PlannedStartDate");
            Project.AppendChild(Item3);
            Item3.InnerText = fechaInicio;
            Item3 = doc.CreateElement("PrimaryResourcesCanMarkActivitiesAsCompleted");
            Project.AppendChild(Item3);
            Item3.InnerText = "1";
            Item3 = doc.CreateElement("ProjectForecastStartDate");
            Project.AppendChild(Item3);
            Item3.InnerText = fechaInicio;
            Item3 = doc.CreateElement("ResetPlannedToRemainingFlag");
            Project.AppendChild(Item3);
            Item3.InnerText = "0";
            Item3 = doc.CreateElement("ResourceCanBeAssignedToSameActivityMoreThanOnce");
            Project.AppendChild(Item3);
            Item3.InnerText = "1";
            Item3 = doc.CreateElement("ResourcesCanAssignThemselvesToActivities");
            Project.AppendChild(Item3);
            Item3.InnerText = "1";
            Item3 = doc.CreateElement("ResourcesCanEditAssignmentPercentComplete");
            Project.AppendChild(Item3);
            Item3.InnerText = "0";
            Item3 = doc.CreateElement("ResourcesCanMarkAssignmentAsCompleted");
            Project.AppendChild(Item3);
            Item3.InnerText = "0";
            Item3 = doc.CreateElement("ResourcesCanViewInactiveActivities");
            Project.AppendChild(Item3);
            Item3.InnerText = "0";
            Item3 = doc.CreateElement("RiskLevel");
            Project.AppendChild(Item3);
            Item3.InnerText = "Medium";
            Item3 = doc.CreateElement("ScheduledFinishDate");
            Project.AppendChild(Item3);
            Item3.InnerText = fechaFinal;
            Item3 = doc.CreateElement("Status");
            Project.AppendChild(Item3);
            Item3.InnerText = "Active";
            Item3 = doc.CreateElement("StrategicPriority");
            Project.AppendChild(Item3);
            Item3.InnerText = "500";
            Item3 = doc.CreateElement("SummarizeToWBSLevel");
            Project.AppendChild(Item3);
            Item3.InnerText = "2";
            Item3 = doc.CreateElement("SummarizedDataDate");
            Project.AppendChild(Item3);
            attr = doc.CreateAttribute("nil", XSI);
            attr.Value = "true";
            Item3.Attributes.Append(attr);
            Item3 = doc.CreateElement("SummaryLevel");
            Project.AppendChild(Item3);
            Item3.InnerText = "Assignment Level";
            Item3 = doc.CreateElement("WBSCodeSeparator");
            Project.AppendChild(Item3);
            // WBS codes use the separator held in Variables.IFC_ACodeSeparator.
            Item3.InnerText = Variables.IFC_ACodeSeparator;
            // ID becomes 10001, the project's root WBS id. It is not put in ObjIds; WBS nodes
            // whose parent is the root get a nil ParentObjectId instead of pointing to it.
            ID += 1;
            Item3 = doc.CreateElement("WBSObjectId");
            Project.AppendChild(Item3);
            Item3.InnerText = ID.ToString();
            Item3 = doc.CreateElement("WebSiteRootDirectory");
            Project.AppendChild(Item3);
            Item3 = doc.CreateElement("WebSiteURL");
            Project.AppendChild(Item3);

            // i counts the WBS nodes and activities written and is reported at the end as
            // Resulting Activities.
            int i = 0;

            // WBS
            if (ExportWBS.Value)
            {
                Log_Export.Add(new string('-', 100));
                Log_Export.Add("WBS");
                Log_Export.Add(new string('-', 100));

                // Every non-final activity except the root becomes a WBS node, in AllActivites
                // order. WriteWbs looks up the parent's ObjectId, so a parent must come before its
                // children in that order or the lookup throws KeyNotFoundException.
                foreach (var wbs in prj.AllActivites.FindAll(x => !x.IsFinal))
                {
                    if (wbs != prj.AllActivites[0])
                    {
                        i++;
                        ID += 1;
                        ObjIds.Add(wbs.Id, ID);
                        WriteWbs(wbs);
                    }
                }

                // Final activities repeated more than once also become WBS nodes, so their
                // sub-activities can sit under them: WriteActivity writes
                // ObjIds[act.ParentProcess.Id] as a sub-activity's WBSObjectId. The ObjIds entry
                // for such an activity therefore exists only when WBS export is on.
                foreach (var wbs in prj.AllActivites.FindAll(x => x.Repeats > 1))
                {
                    i++;
                    ID += 1;
                    Log_Export.Add("[" + wbs.Id + "]\thas changed to a WBS node with " + wbs.Repeats + " activities.");
                    ObjIds.Add(wbs.Id, ID);
                    WriteWbs(wbs);
                }

            }


            // Activities
            if (ExportActivities.Value)
            {
                Log_Export.Add(new string('-', 100));
                Log_Export.Add("Activities");
                Log_Export.Add(new string('-', 100));
                // Only final activities are written. One with Repeats == 1 is written itself; for
                // any other, only its sub-activities are written, each under its own id. ID is
                // raised before each WriteActivity, which uses the current value as the ObjectId.
                foreach (Activity act in prj.AllActivites.FindAll(x => x.IsFinal))
                {
                    if ((act.Repeats == 1))
                    {
                        i++;
                        ID++;
                        ObjIds.Add(act.Id, ID);
                        WriteActivity(act);

                        // Continuity and learning cannot be carried over, so only the differences
                        // are logged. A single activity that is not continuous is logged as made
                        // continuous. Any learning setting other than the none resource string is
                        // logged as omitted.
                        if (!act.Continuous)
                        {
                            Log_Export.Add("[" + act.Id + "]\thas changed to a continuous activity.");
                        }
                        if (act.Learning != Properties.Resources.Lineal__none_)
                        {
                            Log_Export.Add("[" + act.Id + "] learning effect omited.");
                        }
                    }
                    else
                    {
                        // A continuous repeated activity is logged as split into separate
                        // activities, one per sub-activity written below.
                        if (act.Continuous)
                        {
                            Log_Export.Add("[" + act.Id + "]\thas changed to a non-continuous set of activities.");
                        }

                        foreach (var subact in act.SubActivities)
                        {
                            i++;
                            ID++;
                            ObjIds.Add(subact.Id, ID);
                            WriteActivity(subact);
                        }
                    }
                }

            }



            // Resource assignments
            if (ExportAsigments.Value)
            {
                // Assignments are written per resource line. For a repeated activity, each
                // sub-activity gets a copy of every resource line of its parent, because
                // act.Resources is read inside the sub-activity loop.
                foreach (var act in prj.AllActivites.FindAll(x => x.IsFinal && x.Resources.Count > 0))
                {
                    // WriteAssignment reads ObjIds[act.Id], which only the activity section fills.
                    // Exporting assignments therefore also requires ExportActivities, and with
                    // resources it requires the Res_ entries from the resource sections.
                    if (act.Repeats == 1)
                    {
                        foreach (ActivityResource res in act.Resources)
                        {
                            WriteAssignment(act, res);
                        }
                    }
                    else
                    {
                        foreach (Activity subact in act.SubActivities)
                        {
                            foreach (ActivityResource res in act.Resources)
                            {
                                WriteAssignment(subact, res);
                            }
                        }
                    }
                }
            }

            // Relationships
            if (ExportActivities.Value)
            {
                Log_Export.Add(new string('-', 100));
                Log_Export.Add("Relationships");
                Log_Export.Add(new string('-', 100));

                // Sub-activities
                foreach (Activity pro in prj.AllActivites.FindAll(x => x.IsProcess))
                {
                    // For each process, the sub-activities are chained in order with zero-lag FS
                    // links from k to k + 1, so N sub-activities give N - 1 links. The log line
                    // reports Repeats - 1 for this count.
                    Log_Export.Add("[" + pro.Id + "]\tSub-Activities\tAdded " + (pro.Repeats-1) + " new FS relationships between its subactivities");
                    for (int k = 0; k < pro.SubActivities.Count - 1; k++)
                    {
                        // ID is raised before every Pred_Suc call because Pred_Suc writes the
                        // current ID as the relationship ObjectId and never changes it.
                        ID += 1;
                        Pred_Suc(pro.GetSubActivity(k), pro.GetSubActivity(k + 1), "FS", 0, 0, 0, 0, 0);
                    }
                }

                // Relations are written from the predecessor side only, through Successors, so
                // each link appears once in the output.
                foreach (Activity act in prj.AllActivites.FindAll(x => x.IsFinal))
                {
                    // Activities
                    foreach (member.Relation r in act.Successors)
                    {
                        ID += 1;
                        // r.Type.ToString() gives the two-letter code that Pred_Suc expands to the
                        // full type name.
                        Pred_Suc(act, r.ToActivity, r.Type.ToString(), r.Delay, r.WorkFromActivity, r.ProgressFromActivity, r.WorkToActivity, r.progressToActivity);
                    }

                    // Include the sub-activities
                    foreach (Activity subact in act.SubActivities)
                    {
                        foreach (member.Relation r in subact.Successors)
                        {
                            // A link from a sub-activity to another sub-activity of the same
                            // parent is left out, as is any relation whose text contains ALL.
                            // Within one process, the FS chain above is what connects the
                            // sub-activities.
                            if (r.ToActivity.ParentProcess != act && !r.ToString().Contains("ALL"))
                            {
                                ID += 1;
                                Pred_Suc(subact, r.ToActivity, r.Type.ToString(), r.Delay, r.WorkFromActivity, r.ProgressFromActivity, r.WorkToActivity, r.progressToActivity);
                            }
                        }

                    }
                }
            }



            // The XML is saved before the log is completed, so an exception while saving leaves no
            // log file behind.
            doc.Save(filename);

            Log_Export.Add(new string('*', 100));
            // The initial count covers every activity, root and WBS nodes included, while i counts
            // only the WBS nodes and activities actually written.
            Log_Export.Add("Initial Activities = " + prj.AllActivites.Count + ", Resulting Activities = " + i);
            Log_Export.Add(new string('*', 100));

            string fullpath = Path.GetDirectoryName(filename);
            string name = System.IO.Path.GetFileNameWithoutExtension(filename);
            // The log goes beside the XML as name_log.txt, so out.xml gives out_log.txt.
            // StreamWriter replaces any earlier log of that name, and the file is then opened in
            // Notepad.
            filename = fullpath + "\\"+name+"_log.txt";
            using (StreamWriter outputFile = new StreamWriter(filename))
            {
                foreach (string row in Log_Export)
                    outputFile.WriteLine(row);
            }
            System.Diagnostics.Process.Start("notepad.exe", filename);

            return prj;

            // Appends one WBS element inside Project using the current ID, which the caller has
            // already raised and stored in ObjIds under wbs.Id. The parent is nil when wbs has no
            // parent or its parent is the root; otherwise it is the parent's ObjIds entry.
            void WriteWbs(Activity wbs)
            {
                XmlNode WBS = doc.CreateElement("WBS");
                Project.AppendChild(WBS);

                XmlNode wbs_Item = doc.CreateElement("AnticipatedFinishDate");
                WBS.AppendChild(wbs_Item);
                attr = doc.CreateAttribute("nil", XSI);
                attr.Value = "true";
                wbs_Item.Attributes.Append(attr);
                wbs_Item = doc.CreateElement("AnticipatedStartDate");
                WBS.AppendChild(wbs_Item);
                attr = doc.CreateAttribute("nil", XSI);
                attr.Value = "true";
                wbs_Item.Attributes.Append(attr);
                wbs_Item = doc.CreateElement("Code");
                WBS.AppendChild(wbs_Item);
                wbs_Item.InnerText = wbs.Id;
                wbs_Item = doc.CreateElement("EarnedValueComputeType");
                WBS.AppendChild(wbs_Item);
                wbs_Item.InnerText = "EarnedValueComputeType";
                wbs_Item = doc.CreateElement("EarnedValueETCComputeType");
                WBS.AppendChild(wbs_Item);
                wbs_Item.InnerText = "PF = 1 / CPI";
                wbs_Item = doc.CreateElement("EarnedValueETCUserValue");
                WBS.AppendChild(wbs_Item);
                wbs_Item.InnerText = "1";
                wbs_Item = doc.CreateElement("EarnedValueUserPercent");
                WBS.AppendChild(wbs_Item);
                wbs_Item.InnerText = "0";
                wbs_Item = doc.CreateElement("GUID");
                WBS.AppendChild(wbs_Item);
                wbs_Item.InnerText = "{" + Guid.NewGuid().ToString().ToUpper() + "}";
                wbs_Item = doc.CreateElement("IndependentETCLaborUnits");
                WBS.AppendChild(wbs_Item);
                attr = doc.CreateAttribute("nil", XSI);
                attr.Value = "true";
                wbs_Item.Attributes.Append(attr);
                wbs_Item = doc.CreateElement("IndependentETCTotalCost");
                WBS.AppendChild(wbs_Item);
                attr = doc.CreateAttribute("nil", XSI);
                attr.Value = "true";
                wbs_Item.Attributes.Append(attr);
                wbs_Item = doc.CreateElement("IntegratedType");
                WBS.AppendChild(wbs_Item);
                wbs_Item = doc.CreateElement("Name");
                WBS.AppendChild(wbs_Item);
                // A null or empty name falls back to the id, so a node with id 2.1 and no name is
                // named 2.1.
                wbs_Item.InnerText = (wbs.Name != null && wbs.Name != "") ? wbs.Name: wbs.Id;
                wbs_Item = doc.CreateElement("OBSObjectId");
                WBS.AppendChild(wbs_Item);
                wbs_Item.InnerText = ObjIds["OBSID2"].ToString();
                wbs_Item = doc.CreateElement("ObjectId");
                WBS.AppendChild(wbs_Item);
                wbs_Item.InnerText = ID.ToString();
                wbs_Item = doc.CreateElement("OriginalBudget");
                WBS.AppendChild(wbs_Item);
                attr = doc.CreateAttribute("nil", XSI);
                attr.Value = "true";
                wbs_Item.Attributes.Append(attr);

                // The cast to ActivityNode is needed to reach Parent. prj.Activities.First() is
                // the root, so a top-level node gets a nil ParentObjectId.
                if (((ActivityNode)wbs).Parent == null || ((ActivityNode)wbs).Parent == prj.Activities.First())
                {
                    wbs_Item = doc.CreateElement("ParentObjectId");
                    WBS.AppendChild(wbs_Item);
                    attr = doc.CreateAttribute("nil", XSI);
                    attr.Value = "true";
                    wbs_Item.Attributes.Append(attr);
                }
                else
                {
                    wbs_Item = doc.CreateElement("ParentObjectId");
                    WBS.AppendChild(wbs_Item);
                    // This throws KeyNotFoundException if the parent was not written as a WBS node
                    // earlier in the loop.
                    wbs_Item.InnerText = ObjIds[((ActivityNode)wbs).Parent.Id].ToString();
                }
                wbs_Item = doc.CreateElement("ProjectObjectId");
                WBS.AppendChild(wbs_Item);
                wbs_Item.InnerText = ObjIds["ProjectID"].ToString();
                wbs_Item = doc.CreateElement("SequenceNumber");
                WBS.AppendChild(wbs_Item);
                wbs_Item.InnerText = "0";
                wbs_Item = doc.CreateElement("Status");
                WBS.AppendChild(wbs_Item);
                wbs_Item.InnerText = "Active";
                wbs_Item = doc.CreateElement("WBSCategoryObjectId");
                WBS.AppendChild(wbs_Item);
                attr = doc.CreateAttribute("nil", XSI);
                attr.Value = "true";
                wbs_Item.Attributes.Append(attr);
            }

            // Writes one Activity element with the current ID as ObjectId. Its dates come from act
            // and are kept in the shared fechaInicio and fechaFinal. Overwriting them no longer
            // affects the Project element, which used the project dates earlier.
            void WriteActivity(Activity act)
            {
                // Start is midnight of act.StartDate. The same value is used for PlannedStartDate,
                // RemainingEarlyStartDate and StartDate.
                fechaInicio = act.StartDate.ToString("yyyy-MM-dd") + "T00:00:00";
                // P6 finish is the last working day at 16:00. Lanravio's FinishDate is treated as
                // the day after the last working day, so a finish on day 10 is written as day 9 at
                // 16:00.
                fechaFinal = act.FinishDate.AddDays(-1).ToString("yyyy-MM-dd") + "T16:00:00";

                XmlNode Activity_Node = doc.CreateElement("Activity");
                Project.AppendChild(Activity_Node);
                XmlNode Activity_Item = doc.CreateElement("ActualDuration");
                Activity_Node.AppendChild(Activity_Item);
                Activity_Item.InnerText = "0";
                Activity_Item = doc.CreateElement("ActualFinishDate");
                Activity_Node.AppendChild(Activity_Item);
                attr = doc.CreateAttribute("nil", XSI);
                attr.Value = "true";
                Activity_Item.Attributes.Append(attr);
                Activity_Item = doc.CreateElement("ActualLaborCost");
                Activity_Node.AppendChild(Activity_Item);
                Activity_Item.InnerText = "0";
                Activity_Item = doc.CreateElement("ActualLaborUnits");
                Activity_Node.AppendChild(Activity_Item);
                Activity_Item.InnerText = "0";
                Activity_Item = doc.CreateElement("ActualNonLaborCost");
                Activity_Node.AppendChild(Activity_Item);
                Activity_Item.InnerText = "0";
                Activity_Item = doc.CreateElement("ActualNonLaborUnits");
                Activity_Node.AppendChild(Activity_Item);
                Activity_Item.InnerText = "0";
                Activity_Item = doc.CreateElement("ActualStartDate");
                Activity_Node.AppendChild(Activity_Item);
                attr = doc.CreateAttribute("nil", XSI);
                attr.Value = "true";
                Activity_Item.Attributes.Append(attr);
                Activity_Item = doc.CreateElement("ActualThisPeriodLaborCost");
                Activity_Node.AppendChild(Activity_Item);
                Activity_Item.InnerText = "0";
                Activity_Item = doc.CreateElement("ActualThisPeriodLaborUnits");
                Activity_Node.AppendChild(Activity_Item);
                Activity_Item.InnerText = "0";
                Activity_Item = doc.CreateElement("ActualThisPeriodNonLaborCost");
                Activity_Node.AppendChild(Activity_Item);
                Activity_Item.InnerText = "0";
                Activity_Item = doc.CreateElement("ActualThisPeriodNonLaborUnits");
                Activity_Node.AppendChild(Activity_Item);
                Activity_Item.InnerText = "0";
                Activity_Item = doc.CreateElement("AtCompletionDuration");
                Activity_Node.AppendChild(Activity_Item);
                Activity_Item.InnerText = "8";
                Activity_Item = doc.CreateElement("AtCompletionExpenseCost");
                Activity_Node.AppendChild(Activity_Item);
                Activity_Item.InnerText = "0";
                Activity_Item = doc.CreateElement("AtCompletionLaborCost");
                Activity_Node.AppendChild(Activity_Item);
                Activity_Item.InnerText = "0";
                Activity_Item = doc.CreateElement("AtCompletionLaborUnits");
                Activity_Node.AppendChild(Activity_Item);
                Activity_Item.InnerText = "0";
                Activity_Item = doc.CreateElement("AtCompletionNonLaborCost");
                Activity_Node.AppendChild(Activity_Item);
                Activity_Item.InnerText = "0";
                Activity_Item = doc.CreateElement("AtCompletionNonLaborUnits");
                Activity_Node.AppendChild(Activity_Item);
                Activity_Item.InnerText = "0";
                Activity_Item = doc.CreateElement("AutoComputeActuals");
                Activity_Node.AppendChild(Activity_Item);
                Activity_Item.InnerText = "0";
                // The calendar is matched by reference, and its name gets the same "Lanravio "
                // prefix used when calendars were registered in ObjIds. If act.Calendar is not in
                // prj.Calendars, FirstOrDefault returns null and .Name throws.
                calname = "Lanravio " + prj.Calendars.FirstOrDefault(x => x == act.Calendar).Name;
                Activity_Item = doc.CreateElement("CalendarObjectId");
                Activity_Node.AppendChild(Activity_Item);
                Activity_Item.InnerText = ObjIds[calname].ToString();
                Activity_Item = doc.CreateElement("DurationPercentComplete");
                Activity_Node.AppendChild(Activity_Item);
                Activity_Item.InnerText = "0";
                Activity_Item = doc.CreateElement("DurationType");
                Activity_Node.AppendChild(Activity_Item);
                Activity_Item.InnerText = "Fixed Duration and Units/Time";
                Activity_Item = doc.CreateElement("ExpectedFinishDate");
                Activity_Node.AppendChild(Activity_Item);
                attr = doc.CreateAttribute("nil", XSI);
                attr.Value = "true";
                Activity_Item.Attributes.Append(attr);
                Activity_Item = doc.CreateElement("ExternalEarlyStartDate");
                Activity_Node.AppendChild(Activity_Item);
                attr = doc.CreateAttribute("nil", XSI);
                attr.Value = "true";
                Activity_Item.Attributes.Append(attr);
                Activity_Item = doc.CreateElement("ExternalLateFinishDate");
                Activity_Node.AppendChild(Activity_Item);
                attr = doc.CreateAttribute("nil", XSI);
                attr.Value = "true";
                Activity_Item.Attributes.Append(attr);
                Activity_Item = doc.CreateElement("Feedback");
                Activity_Node.AppendChild(Activity_Item);
                Activity_Item = doc.CreateElement("FinishDate");
                Activity_Node.AppendChild(Activity_Item);
                Activity_Item.InnerText = fechaFinal;
                Activity_Item = doc.CreateElement("GUID");
                Activity_Node.AppendChild(Activity_Item);
                Activity_Item.InnerText = "{" + Guid.NewGuid().ToString().ToUpper() + "}";
                string id = "";
                // A sub-activity id is rebuilt as the text before # plus " #" plus the number,
                // zero-padded to the digit count of the parent's Repeats. Substring(cro + 2) skips
                // the # and the single character after it. Example: id P1#-7 with Repeats 12 gives
                // width 2 and the Id P1 #07.
                if (act.IsSubActivity)
                {
                    int cro = act.Id.IndexOf("#");
                    string cnum = act.Id.Substring(cro + 2);
                    // Log10 sets the width: Repeats 9 gives one digit, 12 gives two, 100 gives
                    // three.
                    string format = new string('0', (int)Math.Log10(act.ParentProcess.Repeats) + 1);
                    // int.Parse throws FormatException if the text after the skipped character is
                    // not a plain integer.
                    string newID = act.Id.Substring(0, cro) + " #" + int.Parse(cnum).ToString(format);
                    id = newID;
                }
                else
                {
                    id = act.Id;
                }
                Activity_Item = doc.CreateElement("Id");
                Activity_Node.AppendChild(Activity_Item);
                Activity_Item.InnerText = id;
                Activity_Item = doc.CreateElement("IsNewFeedback");
                Activity_Node.AppendChild(Activity_Item);
                Activity_Item.InnerText = "0";
                Activity_Item = doc.CreateElement("LevelingPriority");
                Activity_Node.AppendChild(Activity_Item);
                Activity_Item.InnerText = "Normal";
                Activity_Item = doc.CreateElement("Name");
                Activity_Node.AppendChild(Activity_Item);
                // A null or empty Name falls back to the id, as in WriteWbs.
                Activity_Item.InnerText = act.Name != null && act.Name!=""? act.Name: act.Id;
                Activity_Item = doc.CreateElement("NonLaborUnitsPercentComplete");
                Activity_Node.AppendChild(Activity_Item);
                Activity_Item.InnerText = "0";
                Activity_Item = doc.CreateElement("NotesToResources");
                Activity_Node.AppendChild(Activity_Item);
                Activity_Item = doc.CreateElement("ObjectId");
                Activity_Node.AppendChild(Activity_Item);
                // ObjectId is the caller's current ID, the same value the caller stored in ObjIds
                // for this activity.
                Activity_Item.InnerText = ID.ToString();
                Activity_Item = doc.CreateElement("PercentComplete");
                Activity_Node.AppendChild(Activity_Item);
                Activity_Item.InnerText = "0";
                Activity_Item = doc.CreateElement("PercentCompleteType");
                Activity_Node.AppendChild(Activity_Item);
                Activity_Item.InnerText = "Duration";
                Activity_Item = doc.CreateElement("PhysicalPercentComplete");
                Activity_Node.AppendChild(Activity_Item);
                Activity_Item.InnerText = "0";
                Activity_Item = doc.CreateElement("PlannedDuration");
                Activity_Node.AppendChild(Activity_Item);
                // Lanravio durations are in days and P6 wants hours, so 5 days becomes 40. The same
                // 8-hour factor is used for RemainingDuration and in the assignments.
                Activity_Item.InnerText = (act.Duration * 8).ToString();
                Activity_Item = doc.CreateElement("PlannedFinishDate");
                Activity_Node.AppendChild(Activity_Item);
                Activity_Item.InnerText = fechaFinal;
                Activity_Item = doc.CreateElement("PlannedLaborCost");
                Activity_Node.AppendChild(Activity_Item);
                Activity_Item.InnerText = "0";
                Activity_Item = doc.CreateElement("PlannedLaborUnits");
                Activity_Node.AppendChild(Activity_Item);
                Activity_Item.InnerText = "0";
                Activity_Item = doc.CreateElement("PlannedNonLaborCost");
                Activity_Node.AppendChild(Activity_Item);
                Activity_Item.InnerText = "0";
                Activity_Item = doc.CreateElement("PlannedNonLaborUnits");
                Activity_Node.AppendChild(Activity_Item);
                Activity_Item.InnerText = "0";
                Activity_Item = doc.CreateElement("PlannedStartDate");
                Activity_Node.AppendChild(Activity_Item);
                Activity_Item.InnerText = fechaInicio;
                // A forced start becomes a Start On or After constraint at midnight of that date.
                // Without one, both constraint fields are nil.
                if(act.ForcedStart==null)
                {
                    Activity_Item = doc.CreateElement("PrimaryConstraintDate");
                    Activity_Node.AppendChild(Activity_Item);
                    attr = doc.CreateAttribute("nil", XSI);
                    attr.Value = "true";
                    Activity_Item.Attributes.Append(attr);
                    Activity_Item = doc.CreateElement("PrimaryConstraintType");
                    Activity_Node.AppendChild(Activity_Item);
                    attr = doc.CreateAttribute("nil", XSI);
                    attr.Value = "true";
                    Activity_Item.Attributes.Append(attr);
                }
                else
                {
                    constraintdate = act.ForcedStart.Value.ToString("yyyy-MM-dd") + "T00:00:00";
                    Activity_Item = doc.CreateElement("PrimaryConstraintDate");
                    Activity_Node.AppendChild(Activity_Item);
                    Activity_Item.InnerText = constraintdate;
                    Activity_Item = doc.CreateElement("PrimaryConstraintType");
                    Activity_Node.AppendChild(Activity_Item);
                    Activity_Item.InnerText = "Start On or After";
                }
                Activity_Item = doc.CreateElement("PrimaryResourceObjectId");
                Activity_Node.AppendChild(Activity_Item);
                attr = doc.CreateAttribute("nil", XSI);
                attr.Value = "true";
                Activity_Item.Attributes.Append(attr);
                Activity_Item = doc.CreateElement("ProjectObjectId");
                Activity_Node.AppendChild(Activity_Item);
                // Every activity points at the single project element through the ProjectID entry,
                // 10000.
                Activity_Item.InnerText = ObjIds["ProjectID"].ToString();
                Activity_Item = doc.CreateElement("RemainingDuration");
                Activity_Node.AppendChild(Activity_Item);
                Activity_Item.InnerText = (act.Duration * 8).ToString();
                Activity_Item = doc.CreateElement("RemainingEarlyFinishDate");
                Activity_Node.AppendChild(Activity_Item);
                Activity_Item.InnerText = fechaFinal;
                Activity_Item = doc.CreateElement("RemainingEarlyStartDate");
                Activity_Node.AppendChild(Activity_Item);
                Activity_Item.InnerText = fechaInicio;
                Activity_Item = doc.CreateElement("RemainingLaborCost");
                Activity_Node.AppendChild(Activity_Item);
                Activity_Item.InnerText = "0";
                Activity_Item = doc.CreateElement("RemainingLaborUnits");
                Activity_Node.AppendChild(Activity_Item);
                Activity_Item.InnerText = "0";
                Activity_Item = doc.CreateElement("RemainingLateFinishDate");
                Activity_Node.AppendChild(Activity_Item);
                attr = doc.CreateAttribute("nil", XSI);
                attr.Value = "true";
                Activity_Item.Attributes.Append(attr);
                Activity_Item = doc.CreateElement("RemainingLateStartDate");
                Activity_Node.AppendChild(Activity_Item);
                attr = doc.CreateAttribute("nil", XSI);
                attr.Value = "true";
                Activity_Item.Attributes.Append(attr);
                Activity_Item = doc.CreateElement("RemainingNonLaborCost");
                Activity_Node.AppendChild(Activity_Item);
                Activity_Item.InnerText = "0";
                Activity_Item = doc.CreateElement("RemainingNonLaborUnits");
                Activity_Node.AppendChild(Activity_Item);
                Activity_Item.InnerText = "0";
                Activity_Item = doc.CreateElement("ResumeDate");
                Activity_Node.AppendChild(Activity_Item);
                attr = doc.CreateAttribute("nil", XSI);
                attr.Value = "true";
                Activity_Item.Attributes.Append(attr);
                Activity_Item = doc.CreateElement("ReviewStatus");
                Activity_Node.AppendChild(Activity_Item);
                Activity_Item.InnerText = "OK";
                Activity_Item = doc.CreateElement("SecondaryConstraintDate");
                Activity_Node.AppendChild(Activity_Item);
                attr = doc.CreateAttribute("nil", XSI);
                attr.Value = "true";
                Activity_Item.Attributes.Append(attr);
                Activity_Item = doc.CreateElement("SecondaryConstraintType");
                Activity_Node.AppendChild(Activity_Item);
                Activity_Item = doc.CreateElement("StartDate");
                Activity_Node.AppendChild(Activity_Item);
                Activity_Item.InnerText = fechaInicio;
                Activity_Item = doc.CreateElement("Status");
                Activity_Node.AppendChild(Activity_Item);
                Activity_Item.InnerText = "Not Started";
                Activity_Item = doc.CreateElement("SuspendDate");
                Activity_Node.AppendChild(Activity_Item);
                attr = doc.CreateAttribute("nil", XSI);
                attr.Value = "true";
                Activity_Item.Attributes.Append(attr);
                Activity_Item = doc.CreateElement("Type");
                Activity_Node.AppendChild(Activity_Item);
                Activity_Item.InnerText = "Task Dependent";
                Activity_Item = doc.CreateElement("UnitsPercentComplete");
                Activity_Node.AppendChild(Activity_Item);
                Activity_Item.InnerText = "0";
                Activity_Item = doc.CreateElement("WBSObjectId");
                Activity_Node.AppendChild(Activity_Item);
                // With WBS export off, every activity gets a nil WBSObjectId. Otherwise a normal
                // activity points to its parent's WBS id, or to nil when its parent is the root. A
                // sub-activity points to the WBS node made from its repeated parent.
                if (ExportWBS.Value)
                {
                    if (!act.IsSubActivity)
                    {
                        if (((ActivityNode)act).Parent == prj.Activities.First())
                        {
                            attr = doc.CreateAttribute("nil", XSI);
                            attr.Value = "true";
                            Activity_Item.Attributes.Append(attr);
                        }
                        else
                        {
                            Activity_Item.InnerText = ObjIds[((ActivityNode)act).Parent.Id].ToString();
                        }
                    }
                    else
                    {
                        Activity_Item.InnerText = ObjIds[act.ParentProcess.Id].ToString();
                    }
                }
                else
                {
                    attr = doc.CreateAttribute("nil", XSI);
                    attr.Value = "true";
                    Activity_Item.Attributes.Append(attr);
                }
            }

            // Raises ID itself, unlike WriteActivity, then writes one ResourceAssignment for act
            // and res. Units are res.Consuption * act.Quantity and cost is res.UnitCost *
            // act.Quantity. Units per time spread those units over 8 hours per day of
            // act.Duration: Consuption 2, Quantity 10 and Duration 5 give 20 units and 20 / 40 =
            // 0.5.
            void WriteAssignment(Activity act, ActivityResource res)
            {
                ID += 1;
                // Dates follow the WriteActivity convention, so the assignment spans exactly its
                // activity.
                fechaInicio = act.StartDate.ToString("yyyy-MM-dd") + "T00:00:00";
                fechaFinal = act.FinishDate.AddDays(-1).ToString("yyyy-MM-dd") + "T16:00:00";

                XmlNode Resroot = doc.CreateElement("ResourceAssignment");
                Project.AppendChild(Resroot);
                XmlNode Int = doc.CreateElement("ActivityObjectId");
                Resroot.AppendChild(Int);
                // act.Id must already be in ObjIds, put there by the activity section for this
                // activity or sub-activity.
                Int.InnerText = ObjIds[act.Id].ToString();
                Int = doc.CreateElement("ActualCost");
                Resroot.AppendChild(Int);
                Int.InnerText = "0";
                Int = doc.CreateElement("ActualFinishDate");
                Resroot.AppendChild(Int);
                attr = doc.CreateAttribute("nil", XSI);
                attr.Value = "true";
                Int.Attributes.Append(attr);
                Int = doc.CreateElement("ActualOvertimeCost");
                Resroot.AppendChild(Int);
                Int.InnerText = "0";
                Int = doc.CreateElement("ActualOvertimeUnits");
                Resroot.AppendChild(Int);
                Int.InnerText = "0";
                Int = doc.CreateElement("ActualRegularCost");
                Resroot.AppendChild(Int);
                Int.InnerText = "0";
                Int = doc.CreateElement("ActualRegularUnits");
                Resroot.AppendChild(Int);
                Int.InnerText = "0";
                Int = doc.CreateElement("ActualStartDate");
                Resroot.AppendChild(Int);
                attr = doc.CreateAttribute("nil", XSI);
                attr.Value = "true";
                Int.Attributes.Append(attr);
                Int = doc.CreateElement("ActualThisPeriodCost");
                Resroot.AppendChild(Int);
                Int.InnerText = "0";
                Int = doc.CreateElement("ActualThisPeriodUnits");
                Resroot.AppendChild(Int);
                Int.InnerText = "0";
                Int = doc.CreateElement("ActualUnits");
                Resroot.AppendChild(Int);
                Int.InnerText = "0";
                Int = doc.CreateElement("AtCompletionCost");
                Resroot.AppendChild(Int);
                Int.InnerText = "0";
                Int = doc.CreateElement("AtCompletionUnits");
                Resroot.AppendChild(Int);
                Int.InnerText = (res.Consuption * act.Quantity).ToString("0.##");
                Int = doc.CreateElement("CostAccountObjectId");
                Resroot.AppendChild(Int);
                attr = doc.CreateAttribute("nil", XSI);
                attr.Value = "true";
                Int.Attributes.Append(attr);
                Int = doc.CreateElement("DrivingActivityDatesFlag");
                Resroot.AppendChild(Int);
                Int.InnerText = "1";
                Int = doc.CreateElement("FinishDate");
                Resroot.AppendChild(Int);
                Int.InnerText = fechaFinal;
                Int = doc.CreateElement("GUID");
                Resroot.AppendChild(Int);
                Int.InnerText = "{" + Guid.NewGuid().ToString().ToUpper() + "}";
                Int = doc.CreateElement("IsCostUnitsLinked");
                Resroot.AppendChild(Int);
                Int.InnerText = "0";
                Int = doc.CreateElement("IsPrimaryResource");
                Resroot.AppendChild(Int);
                Int.InnerText = "0";
                Int = doc.CreateElement("ObjectId");
                Resroot.AppendChild(Int);
                Int.InnerText = ID.ToString();
                Int = doc.CreateElement("OvertimeFactor");
                Resroot.AppendChild(Int);
                Int.InnerText = "0";
                Int = doc.CreateElement("PendingPercentComplete");
                Resroot.AppendChild(Int);
                attr = doc.CreateAttribute("nil", XSI);
                attr.Value = "true";
                Int.Attributes.Append(attr);
                Int = doc.CreateElement("PendingRemainingUnits");
                Resroot.AppendChild(Int);
                attr = doc.CreateAttribute("nil", XSI);
                attr.Value = "true";
                Int.Attributes.Append(attr);
                Int = doc.CreateElement("PlannedCost");
                Resroot.AppendChild(Int);
                Int.InnerText = (res.UnitCost * act.Quantity).ToString("0.##");
                Int = doc.CreateElement("PlannedDuration");
                Resroot.AppendChild(Int);
                Int.InnerText = (8 * act.Duration).ToString();
                Int = doc.CreateElement("PlannedFinishDate");
                Resroot.AppendChild(Int);
                Int.InnerText = fechaFinal;
                Int = doc.CreateElement("PlannedLag");
                Resroot.AppendChild(Int);
                Int.InnerText = "0";
                Int = doc.CreateElement("PlannedStartDate");
                Resroot.AppendChild(Int);
                Int.InnerText = fechaInicio;
                Int = doc.CreateElement("PlannedUnits");
                Resroot.AppendChild(Int);
                Int.InnerText = (res.Consuption * act.Quantity).ToString("0.##");
                Int = doc.CreateElement("PlannedUnitsPerTime");
                Resroot.AppendChild(Int);
                // The divisor is 8 * act.Duration, so the rate depends on the activity having a
                // nonzero Duration.
                Int.InnerText = ((res.Consuption * act.Quantity / (8 * act.Duration))).ToString();
                Int = doc.CreateElement("PricePerUnit");
                Resroot.AppendChild(Int);
                // The price per unit comes from DisplayCostByConsuption, while the costs above are
                // computed from UnitCost.
                Int.InnerText = res.DisplayCostByConsuption.ToString("0.##");
                Int = doc.CreateElement("ProjectObjectId");
                Resroot.AppendChild(Int);
                Int.InnerText = ObjIds["ProjectID"].ToString();
                Int = doc.CreateElement("RateSource");
                Resroot.AppendChild(Int);
                Int.InnerText = "Resource";
                Int = doc.CreateElement("RateType");
                Resroot.AppendChild(Int);
                Int.InnerText = "Price / Unit";
                Int = doc.CreateElement("RemainingCost");
                Resroot.AppendChild(Int);
                Int.InnerText = (res.UnitCost * act.Quantity).ToString("0.##");
                Int = doc.CreateElement("RemainingCurve");
                Resroot.AppendChild(Int);
                Int = doc.CreateElement("RemainingDuration");
                Resroot.AppendChild(Int);
                Int.InnerText = (8 * act.Duration).ToString();
                Int = doc.CreateElement("RemainingFinishDate");
                Resroot.AppendChild(Int);
                Int.InnerText = fechaFinal;
                Int = doc.CreateElement("RemainingLag");
                Resroot.AppendChild(Int);
                Int.InnerText = "0";
                Int = doc.CreateElement("RemainingStartDate");
                Resroot.AppendChild(Int);
                Int.InnerText = fechaInicio;
                Int = doc.CreateElement("RemainingUnits");
                Resroot.AppendChild(Int);
                Int.InnerText = (res.Consuption * act.Quantity).ToString("0.##");
                Int = doc.CreateElement("RemainingUnitsPerTime");
                Resroot.AppendChild(Int);
                Int.InnerText = ((res.Consuption * act.Quantity / (8 * act.Duration))).ToString();
                Int = doc.CreateElement("ResourceCurveObjectId");
                Resroot.AppendChild(Int);
                attr = doc.CreateAttribute("nil", XSI);
                attr.Value = "true";
                Int.Attributes.Append(attr);
                Int = doc.CreateElement("ResourceObjectId");
                Resroot.AppendChild(Int);
                // The resource must have been exported under Res_. That needs ExportResources, and
                // with the in-use option a resource whose ActivityCount is not 0.
                Int.InnerText = ObjIds["Res_" + res.Resource.ID].ToString();
                Int = doc.CreateElement("ResourceType");
                Resroot.AppendChild(Int);
                // Chapter here is the resource's chapter id string, and the Labor, Material or
                // Nonlabor rule matches the resource elements.
                if (res.Resource.Chapter == "1")
                {
                    Int.InnerText = "Labor";
                }
                else if (res.Resource.Chapter == "3")
                {
                    Int.InnerText = "Material";
                }
                else
                {
                    Int.InnerText = "Nonlabor";
                }
                Int = doc.CreateElement("RoleObjectId");
                Resroot.AppendChild(Int);
                attr = doc.CreateAttribute("nil", XSI);
                attr.Value = "true";
                Int.Attributes.Append(attr);
                Int = doc.CreateElement("StartDate");
                Resroot.AppendChild(Int);
                Int.InnerText = fechaInicio;
                Int = doc.CreateElement("UnitsPercentComplete");
                Resroot.AppendChild(Int);
                Int.InnerText = "0";
            }

            // Writes one Relationship using the current ID. Working-day offsets and progress
            // percentages cannot be carried over, so they are folded into one lag in days and
            // logged. Example: From_P 50 on a 5-day predecessor gives ceil(2.5) = 3, To_P 0 adds
            // 0, From_W + To_W = 2, so maxwork = max(2, 3) = 3. With Delay 1 the lag is 4 days,
            // written as 32.
            void Pred_Suc(Activity Pred, Activity Suc, string Type = "FS", int Delay = 0, int From_W = 0, float From_P = 0, int To_W = 0, float To_P = 0)
            {
                // The two-letter codes become the full type names. Any other string passes through
                // unchanged.
                switch (Type)
                {
                    case "FS": Type = "Finish to Start"; break;
                    case "SS": Type = "Start to Start"; break;
                    case "FF": Type = "Finish to Finish"; break;
                    case "SF": Type = "Start to Finish"; break;
                }
                // Each percentage is rounded up to whole days on its own before adding, so 10 % of
                // a 3-day activity already counts as 1 day.
                int FromActDuration = (int)Math.Ceiling((float)From_P * Pred.Duration / 100);
                FromActDuration += (int)Math.Ceiling((float)To_P * Suc.Duration / 100);
                // Working days and progress days are not summed together. The larger of the two is
                // taken, and only Delay is added on top.
                int maxwork = Math.Max(From_W + To_W, FromActDuration);
                int lag = maxwork + Delay;
                string note = "";
                // Only a positive lag is logged. A zero lag is still written, as 0.
                if (lag > 0)
                {
                    note = Type + " [" + Pred.Id + "] / [" + Suc.Id + "] ";
                    if (From_W > 0 || From_P > 0)
                    {
                        note += " From: [" + (From_W > 0 ? From_W.ToString() + " Work days " : "")
                            + (From_P > 0 ? From_P.ToString() + "% Production" : "") + "]";
                    }
                    if (To_W > 0 || To_P > 0)
                    {
                        note += " To: [" + (To_W > 0 ? To_W.ToString() + " Work days " : "")
                            + (To_P > 0 ? To_P.ToString() + "% Production" : "") + "]";
                    }
                    if (Delay > 0)
                    {
                        note += " Delay of " + Delay + " days,";
                    }
                    note += " has been changed to a [Lag of " + lag + " days]";
                    Log_Export.Add(note);
                }
                XmlNode Relationship = doc.CreateElement("Relationship");
                Project.AppendChild(Relationship);
                XmlNode Rel_Item = doc.CreateElement("Lag");
                Relationship.AppendChild(Rel_Item);
                // The lag in days is written as lag * 8, the same 8-hour day used for durations.
                Rel_Item.InnerText = (lag * 8).ToString();
                Rel_Item = doc.CreateElement("ObjectId");
                Relationship.AppendChild(Rel_Item);
                Rel_Item.InnerText = ID.ToString();
                Rel_Item = doc.CreateElement("PredecessorActivityObjectId");
                Relationship.AppendChild(Rel_Item);
                // Both ends must be in ObjIds. A repeated activity's id maps to its WBS node,
                // which exists only when WBS export ran.
                Rel_Item.InnerText = ObjIds[Pred.Id].ToString();
                Rel_Item = doc.CreateElement("PredecessorProjectObjectId");
                Relationship.AppendChild(Rel_Item);
                Rel_Item.InnerText = ObjIds["ProjectID"].ToString();
                Rel_Item = doc.CreateElement("SuccessorActivityObjectId");
                Relationship.AppendChild(Rel_Item);
                Rel_Item.InnerText = ObjIds[Suc.Id].ToString();
                Rel_Item = doc.CreateElement("SuccessorProjectObjectId");
                Relationship.AppendChild(Rel_Item);
                Rel_Item.InnerText = ObjIds["ProjectID"].ToString();
                Rel_Item = doc.CreateElement("Type");
                Relationship.AppendChild(Rel_Item);
                Rel_Item.InnerText = Type;
            }
        }


        /// <summary>
        /// Writes prj as Project XML with a single base calendar copied from prj.Calendars[0], then
        /// writes name_log.txt beside it and opens it in Notepad. All tasks rely on that one
        /// calendar, since no other calendar is written. It returns the prj it was given.
        /// </summary>
        public static Smart.Objetos.Proyect Export_XML_MSProject(string filename, Smart.Objetos.Proyect prj)
        {
            // Task numbers are assigned up front so a link can name a task that has not been
            // written yet. Numbering follows AllActivites order, with each activity's
            // sub-activities numbered right after it: A, B with sub-activities B1 and B2, then C
            // give A=1, B=2, B1=3, B2=4, C=5. A duplicate id throws ArgumentException.
            Dictionary<string, int> IndexNodos = new Dictionary<string, int>();
            int TaskId = 1;
            foreach (var act in prj.AllActivites)
            {
                IndexNodos.Add(act.Id, TaskId++);
                foreach (var subact in act.SubActivities)
                {
                    IndexNodos.Add(subact.Id, TaskId++);
                }
            }

            // Objeto Log para identificar los datos exportados
            List<string> Log_Export = new List<string>();
            Log_Export.Add(new string('*', 100));
            Log_Export.Add("Log Export from Lanravio Project PPM (r) to MicroSoft Project");
            Log_Export.Add(new string('-', 100));
            Log_Export.Add("Project: " + prj.Activities.First.Value.Id + " / " + prj.Activities.First.Value.Name);
            Log_Export.Add(new string('-', 100));
            Log_Export.Add(DateTime.Now.ToLongDateString() + " / " + DateTime.Now.ToLongTimeString());
            Log_Export.Add(new string('-', 100));
            Log_Export.Add("* The Short and long description of the activities are included in the");
            Log_Export.Add("  Text1 and Text2 respectively of the Extended Attributes (Hidden columns).");
            Log_Export.Add(new string('-', 100));
            Log_Export.Add("* Please, verify how the following incidences affect your project schedule.");
            Log_Export.Add(new string('*', 100));


            // Create doc fichero
            XmlDocument doc = new XmlDocument();
            if (filename != null)
            {
                Uri URI;
                URI = new Uri(filename);
            }

            XmlNode Xml_Node = doc.CreateNode(XmlNodeType.XmlDeclaration, string.Empty, string.Empty);

            doc.AppendChild(Xml_Node);
            XmlDeclaration xmld = (XmlDeclaration)doc.FirstChild;
            xmld.Encoding = "UTF-8";
            xmld.Standalone = "yes";


            // Define el namespace del documento
            XmlNode Project = doc.CreateElement("Project");
            doc.AppendChild(Project);
            XmlAttribute Attrib = doc.CreateAttribute("xmlns");
            Attrib.Value = "http://schemas.microsoft.com/project";
            Project.Attributes.Append(Attrib);
            XmlNode Item = doc.CreateElement("Name");
            Project.AppendChild(Item);
            Item.InnerText = prj.AllActivites[0].Id;


            Item = doc.CreateElement("Title");
            Project.AppendChild(Item);
            // Only a null Name falls back to the Id; an empty Name is kept as it is.
            Item.InnerText = prj.AllActivites[0].Name != null ? prj.AllActivites[0].Name : prj.AllActivites[0].Id;

            Item = doc.CreateElement("ScheduleFromStart");
            Project.AppendChild(Item);
            Item.InnerText = "1";

            Item = doc.CreateElement("StartDate");
            Project.AppendChild(Item);
            Item.InnerText = (prj.ProjectStart).ToString("yyyy-MM-dd") + "T08:00:00";

            Item = doc.CreateElement("DefaultStartTime");
            Project.AppendChild(Item);
            Item.InnerText = "08:00:00";
            Item = doc.CreateElement("DefaultFinishTime");
            Project.AppendChild(Item);
            Item.InnerText = "17:00:00";

            // The 480-minute day is the 8-hour day behind every duration written below as 8 *
            // Duration hours, and 2400 minutes per week is five such days.
            Item = doc.CreateElement("MinutesPerDay");
            Project.AppendChild(Item);
            Item.InnerText = "480";
            Item = doc.CreateElement("MinutesPerWeek");
            Project.AppendChild(Item);
            Item.InnerText = "2400";
            Item = doc.CreateElement("DaysPerMonth");
            Project.AppendChild(Item);
            Item.InnerText = "20";
            Item = doc.CreateElement("DurationFormat");
            Project.AppendChild(Item);
            Item.InnerText = "7";
            Item = doc.CreateElement("WeekStartDay");
            Project.AppendChild(Item);
            Item.InnerText = "1";
            Item = doc.CreateElement("CurrentDate");
            Project.AppendChild(Item);
            Item.InnerText = System.DateTime.Now.ToString("yyyy-MM-dd") + "T08:00:00";


            // Definición de primer campo de texto extendido (Nombre de la tarea) FieldID="188743731"
            Item = doc.CreateElement("ExtendedAttributes");
            Project.AppendChild(Item);
            // Two text fields are declared once here and filled per task in WriteTask under the
            // same FieldIDs. The IDs must match between the two places for the values to land in
            // these fields.
            XmlNode newItem = doc.CreateElement("ExtendedAttribute");
            Item.AppendChild(newItem);
            XmlNode subItem = doc.CreateElement("FieldID");
            newItem.AppendChild(subItem);
            subItem.InnerText = "188743731";
            subItem = doc.CreateElement("FieldName");
            newItem.AppendChild(subItem);
            subItem.InnerText = "Text1";  /*nombre que reemplazará al valor por defecto de Microsoft*/
            subItem = doc.CreateElement("Alias");
            newItem.AppendChild(subItem);
            subItem.InnerText = "Short Description";

            // FieldID="188743734" Notas de la tarea
            newItem = doc.CreateElement("ExtendedAttribute");
            Item.AppendChild(newItem);
            subItem = doc.CreateElement("FieldID");
            newItem.AppendChild(subItem);
            subItem.InnerText = "188743734";
            subItem = doc.CreateElement("FieldName");
            newItem.AppendChild(subItem);
            subItem.InnerText = "Text2";
            subItem = doc.CreateElement("Alias");
            newItem.AppendChild(subItem);
            subItem.InnerText = "Long Description";


            // Calendar
            Item = doc.CreateElement("Calendars");
            Project.AppendChild(Item);

            // The calendar has UID 1, is named Standard and carries the working week of
            // prj.Calendars[0].
            newItem = doc.CreateElement("Calendar");
            Item.AppendChild(newItem);
            subItem = doc.CreateElement("UID");
            newItem.AppendChild(subItem);
            subItem.InnerText = "1";
            subItem = doc.CreateElement("Name");
            newItem.AppendChild(subItem);
            subItem.InnerText = "Standard";
            subItem = doc.CreateElement("IsBaseCalendar");
            newItem.AppendChild(subItem);
            subItem.InnerText = "1";

            subItem = doc.CreateElement("WeekDays");
            newItem.AppendChild(subItem);

            // One WeekDay is written per RestDays entry, with DayType d + 1, so index 0, which the
            // other export treats as Sunday, is DayType 1. A true entry is a working day from
            // 08:00 to 12:00 and 13:00 to 17:00, 8 hours in all, matching MinutesPerDay.
            for (int d = 0; d < prj.Calendars[0].RestDays.Length; d++)
            {
                XmlNode Week = doc.CreateElement("WeekDay");
                subItem.AppendChild(Week);
                XmlNode Week_Item = doc.CreateElement("DayType");
                Week.AppendChild(Week_Item);
                Week_Item.InnerText = (d + 1).ToString();
                Week_Item = doc.CreateElement("DayWorking");
                Week.AppendChild(Week_Item);
                Week_Item.InnerText = (prj.Calendars[0].RestDays[d]) ? "1" : "0";
                if (prj.Calendars[0].RestDays[d])
                {
                    Week_Item = doc.CreateElement("WorkingTimes");
                    Week.AppendChild(Week_Item);
                    XmlNode Working = doc.CreateElement("WorkingTime");
                    Week_Item.AppendChild(Working);
                    XmlNode wk_Item = doc.CreateElement("FromTime");
                    Working.AppendChild(wk_Item);
                    wk_Item.InnerText = "08:00:00";
                    wk_Item = doc.CreateElement("ToTime");
                    Working.AppendChild(wk_Item);
                    wk_Item.InnerText = "12:00:00";

                    Working = doc.CreateElement("WorkingTime");
                    Week_Item.AppendChild(Working);
                    wk_Item = doc.CreateElement("FromTime");
                    Working.AppendChild(wk_Item);
                    wk_Item.InnerText = "13:00:00";
                    wk_Item = doc.CreateElement("ToTime");
                    Working.AppendChild(wk_Item);
                    wk_Item.InnerText = "17:00:00";
                }
            }

            // Calendar Exceptions
            subItem = doc.CreateElement("Exceptions");
            newItem.AppendChild(subItem);
            // Each dated mark becomes a one-day non-working exception from 00:00 to 23:59 of that
            // date.
            foreach (KeyValuePair<int, List<CalendarMark>> YMM in prj.Calendars[0].YearMonthMarks)
            {
                if (YMM.Value.Count != 0)
                {
                    foreach (var YearMonthMark in YMM.Value)
                    {
                        DateTime day = new DateTime(YearMonthMark.Year, YearMonthMark.Month, YearMonthMark.Day);

                        XmlNode Exception = doc.CreateElement("Exception");
                        subItem.AppendChild(Exception);
                        XmlNode Excep_Item = doc.CreateElement("EnteredByOccurrences");
                        Exception.AppendChild(Excep_Item);
                        Excep_Item.InnerText = "1";
                        Excep_Item = doc.CreateElement("TimePeriod");
                        Exception.AppendChild(Excep_Item);
                        XmlNode Week_Item = doc.CreateElement("FromDate");
                        Excep_Item.AppendChild(Week_Item);
                        Week_Item.InnerText = day.ToString("yyyy-MM-dd") + "T00:00:00";
                        Week_Item = doc.CreateElement("ToDate");
                        Excep_Item.AppendChild(Week_Item);
                        Week_Item.InnerText = day.ToString("yyyy-MM-dd") + "T23:59:00";
                        Excep_Item = doc.CreateElement("Occurrences");
                        Exception.AppendChild(Excep_Item);
                        Excep_Item.InnerText = "1";
                        Excep_Item = doc.CreateElement("Name");
                        Exception.AppendChild(Excep_Item);
                        // ToShortDateString follows the current culture, so the date format inside
                        // the exception name depends on the machine running the export.
                        Excep_Item.InnerText = "Non-Working-Day-" + day.ToShortDateString();
                        Excep_Item = doc.CreateElement("Type");
                        Exception.AppendChild(Excep_Item);
                        Excep_Item.InnerText = "1";
                        Excep_Item = doc.CreateElement("DayWorking");
                        Exception.AppendChild(Excep_Item);
                        Excep_Item.InnerText = "0";
                    }
                }
            }
            foreach (KeyValuePair<int, List<CalendarMark>> MM in prj.Calendars[0].MonthMarks)
            {
                if (MM.Value.Count != 0)
                {
                    var YearMonthMark = MM.Value[0];
                    var TipoMark = MM.Value[0].Type;
                    if (TipoMark.ToString()=="Anual")
                    {
                        // An annual mark is written as ten separate one-day exceptions, one for
                        // each year from the project start year on. Only the first mark of each
                        // MonthMarks list is used, and a leap-day mark throws in any of those
                        // years that is not a leap year.
                        for (int i = 0; i < 10; i++)
                        {
                            int year = prj.ProjectStart.Year + i;
                            int month = YearMonthMark.Month;
                            int date = YearMonthMark.Day;
                            var day = new DateTime(year, month, date);

                            XmlNode Exception = doc.CreateElement("Exception");
                            subItem.AppendChild(Exception);
                            XmlNode Excep_Item = doc.CreateElement("EnteredByOccurrences");
                            Exception.AppendChild(Excep_Item);
                            Excep_Item.InnerText = "1";
                            Excep_Item = doc.CreateElement("TimePeriod");
                            Exception.AppendChild(Excep_Item);
                            XmlNode Week_Item = doc.CreateElement("FromDate");
                            Excep_Item.AppendChild(Week_Item);
                            Week_Item.InnerText = day.ToString("yyyy-MM-dd") + "T00:00:00";
                            Week_Item = doc.CreateElement("ToDate");
                            Excep_Item.AppendChild(Week_Item);
                            Week_Item.InnerText = day.ToString("yyyy-MM-dd") + "T23:59:00";
                            Excep_Item = doc.CreateElement("Occurrences");
                            Exception.AppendChild(Excep_Item);
                            Excep_Item.InnerText = "1";
                            Excep_Item = doc.CreateElement("Name");
                            Exception.AppendChild(Excep_Item);
                            Excep_Item.InnerText = "Annual Non-Working-Day-" + day.ToShortDateString();
                            Excep_Item = doc.CreateElement("Type");
                            Exception.AppendChild(Excep_Item);
                            Excep_Item.InnerText = "1";

                            Excep_Item = doc.CreateElement("Month");
                            Exception.AppendChild(Excep_Item);
                            Excep_Item.InnerText = month.ToString();
                            Excep_Item = doc.CreateElement("MonthDay");
                            Exception.AppendChild(Excep_Item);
                            Excep_Item.InnerText = date.ToString();

                            Excep_Item = doc.CreateElement("DayWorking");
                            Exception.AppendChild(Excep_Item);
                            Excep_Item.InnerText = "0";
                        }

                    }
                }
            }
            // Each monthly mark becomes one exception that starts in the project start year and
            // repeats on the same MonthDay, with Period 1 and Occurrences 10. Month is shifted by
            // one, as in the other export.
            foreach (var YearMonthMark in prj.Calendars[0].Marks)
            {
                if (YearMonthMark != null)
                {
                    int year = prj.ProjectStart.Year;
                    int month = YearMonthMark.Month + 1;
                    int date = YearMonthMark.Day;
                    var day = new DateTime(year, month, date);

                    XmlNode Exception = doc.CreateElement("Exception");
                    subItem.AppendChild(Exception);
                    XmlNode Excep_Item = doc.CreateElement("EnteredByOccurrences");
                    Exception.AppendChild(Excep_Item);
                    Excep_Item.InnerText = "1";
                    Excep_Item = doc.CreateElement("TimePeriod");
                    Exception.AppendChild(Excep_Item);
                    XmlNode Week_Item = doc.CreateElement("FromDate");
                    Excep_Item.AppendChild(Week_Item);
                    Week_Item.InnerText = day.ToString("yyyy-MM-dd") + "T00:00:00";
                    Week_Item = doc.CreateElement("ToDate");
                    Excep_Item.AppendChild(Week_Item);
                    Week_Item.InnerText = day.ToString("yyyy-MM-dd") + "T23:59:00";
                    Excep_Item = doc.CreateElement("Occurrences");
                    Exception.AppendChild(Excep_Item);
                    Excep_Item.InnerText = "10";
                    Excep_Item = doc.CreateElement("Name");
                    Exception.AppendChild(Excep_Item);
                    Excep_Item.InnerText = "Monthly Non-Working-Day-" + day.ToShortDateString();
                    Excep_Item = doc.CreateElement("Type");
                    Exception.AppendChild(Excep_Item);
                    Excep_Item.InnerText = "4";

                    Excep_Item = doc.CreateElement("Period");
                    Exception.AppendChild(Excep_Item);
                    Excep_Item.InnerText = "1";
                    Excep_Item = doc.CreateElement("MonthDay");
                    Exception.AppendChild(Excep_Item);
                    Excep_Item.InnerText = date.ToString();

                    Excep_Item = doc.CreateElement("DayWorking");
                    Exception.AppendChild(Excep_Item);
                    Excep_Item.InnerText = "0";
                }
            }
            // Besides the per-date exceptions above, each non-empty YearMonthMarks list adds one
            // more exception. It uses the first mark's month and day but the project start year.
            foreach (KeyValuePair<int, List<CalendarMark>> YMM in prj.Calendars[0].YearMonthMarks)
            {
                if (YMM.Value != null && YMM.Value.Count != 0)
                {
                    int year = prj.ProjectStart.Year;
                    int month = YMM.Value[0].Month;
                    int date = YMM.Value[0].Day;
                    var day = new DateTime(year, month, date);

                    XmlNode Exception = doc.CreateElement("Exception");
                    subItem.AppendChild(Exception);
                    XmlNode Excep_Item = doc.CreateElement("EnteredByOccurrences");
                    Exception.AppendChild(Excep_Item);
                    Excep_Item.InnerText = "1";
                    Excep_Item = doc.CreateElement("TimePeriod");
                    Exception.AppendChild(Excep_Item);
                    XmlNode Week_Item = doc.CreateElement("FromDate");
                    Excep_Item.AppendChild(Week_Item);
                    Week_Item.InnerText = day.ToString("yyyy-MM-dd") + "T00:00:00";
                    Week_Item = doc.CreateElement("ToDate");
                    Excep_Item.AppendChild(Week_Item);
                    Week_Item.InnerText = day.ToString("yyyy-MM-dd") + "T23:59:00";
                    Excep_Item = doc.CreateElement("Occurrences");
                    Exception.AppendChild(Excep_Item);
                    Excep_Item.InnerText = "1";
                    Excep_Item = doc.CreateElement("Name");
                    Exception.AppendChild(Excep_Item);
                    Excep_Item.InnerText = "Day Non-Working-Day-" + day.ToShortDateString();
                    Excep_Item = doc.CreateElement("Type");
                    Exception.AppendChild(Excep_Item);
                    Excep_Item.InnerText = "1";
                    Excep_Item = doc.CreateElement("DayWorking");
                    Exception.AppendChild(Excep_Item);
                    Excep_Item.InnerText = "0";

                }
            }


            // Tasks
            Item = doc.CreateElement("Tasks");
            Project.AppendChild(Item);
            XmlNode newSubItem;

            // Incidences
            Log_Export.Add("Incidences");
            Log_Export.Add(new string('*', 100));
            Log_Export.Add("* The standard calendar has been upddated as a copy of calendar: " + prj.Calendars[0].Name + ",");
            Log_Export.Add("  and all the activities have been configured to work with it.");
            Log_Export.Add(new string('-', 100));


            // TaskId is recounted in the same order as IndexNodos, so after the loop it equals the
            // number of tasks written. The final log reports that number.
            TaskId = 0;
            string pred;

            foreach (var act in prj.AllActivites)
            {

                TaskId += 1;

                // All_C records whether this activity logged anything, so that a separator line
                // closes its group in the log.
                bool All_C = false;
 
                // These checks only add log lines; WriteTask writes the task the same way whatever
                // they find. A single final activity that is not continuous is logged as made
                // continuous, and a continuous one with sub-activities as split. Any final one
                // with sub-activities is logged as a node, and a learning setting other than the
                // none string as omitted.
                if (!act.Continuous && act.IsFinal && act.SubActivities.Count == 0)
                {
                    Log_Export.Add("[" + act.Id + "] changed to continuous.");
                    All_C = true;
                }
                if (act.Continuous && act.IsFinal && act.SubActivities.Count > 0)
                {
                    Log_Export.Add("[" + act.Id + "] changed to not continuous");
                    All_C = true;
                }
                if (act.IsFinal && act.SubActivities.Count > 0)
                {
                    Log_Export.Add("[" + act.Id + "] changed to a node with " + act.SubActivities.Count + " activities.");
                    All_C = true;
                }
                if (act.IsFinal && act.Learning!= Properties.Resources.Lineal__none_)
                {
                    Log_Export.Add("[" + act.Id + "] learning effect omited.");
                    All_C = true;
                }

                // WriteTask leaves newItem pointing at this task, so the PredecessorLink elements
                // below attach to it.
                WriteTask(act);

                // Predecessors
                foreach (member.Relation r in act.Predeccessors)
                {
                    // Links are written on the successor's task, taken from act.Predeccessors.
                    subItem = doc.CreateElement("PredecessorLink");
                    newItem.AppendChild(subItem);
                    pred = r.FromActivity.Id.Trim();

                    int From_Index;
                    List<Activity> actt = prj.SortedActivites;
                    Activity from_a;
                    // from_a must be found in SortedActivites by the trimmed id, or reading its
                    // Duration below throws NullReferenceException. IndexNodos[pred] likewise
                    // throws KeyNotFoundException for an unknown id.
                    from_a = actt.Find(x => x.Id == pred);

                    From_Index = IndexNodos[pred];
                    int ToActDuration = (int)Math.Ceiling((float)r.progressFromActivity * from_a.Duration / 100);
                    ToActDuration += (int)Math.Ceiling((float)r.progressToActivity * act.Duration / 100);

                    int Work = r.WorkFromActivity;
                    Work += r.WorkToActivity;

                    int Delay = r.Delay;
                    // The lag uses 4800 per day: the larger of working days and progress days,
                    // plus Delay. Example: Work 2, progress 3 days and Delay 1 give 4800 * 3 +
                    // 4800 * 1 = 19200.
                    string lag = (4800 * Math.Max(Work, ToActDuration) + 4800 * Delay).ToString();

                    string Type;
                    if (r.Type == Smart.Objetos.Relation.RType.FS) { Type = "1"; }
                    else if (r.Type == Smart.Objetos.Relation.RType.SS) { Type = "3"; }
                    else if (r.Type == Smart.Objetos.Relation.RType.FF) { Type = "0"; }
                    else { Type = "2"; }

                    if (r.Delay>0)
                    {
                        // The Work in this message is the working-day sum, not the final lag.
                        Log_Export.Add("Delay of " + r.Delay + " days betweeen [" + act.Id + "  ] and [" + pred + "] added to the lag of "+Work+" days");
                        All_C = true;
                    }
                    // Progress is logged only when it exceeds the working days, which is when it
                    // decided the lag.
                    if (r.ProgressFromActivity > 0 && ToActDuration> Work)
                    {
                        Log_Export.Add("Progres of " + r.ProgressFromActivity + " % betweeen [" + act.Id + "] and [" + pred + "] has been changed to a lag of " + ToActDuration+ " days");
                        All_C = true;
                    }
                    if (r.progressToActivity > 0 && ToActDuration > Work)
                    {
                        Log_Export.Add("Progres of " + r.progressToActivity + " % betweeen [" + act.Id + "] and [" + pred + "] has been changed to a lag of " + ToActDuration + " days");
                        All_C = true;
                    }
                    
                    // Pred_Suc fills subItem, the PredecessorLink created just above, so it must
                    // run before another link or task element is created.
                    Pred_Suc(From_Index,Type, lag);
                }

                // Include the sub-activities as child task of the same task activity
                foreach (Activity subact in act.SubActivities)
                {

                    // Sub-activities become tasks right after their parent, one outline level
                    // deeper, and their own links attach to their own task.
                    TaskId += 1;

                    WriteTask(subact);

                    // Se incluyen las sub-actividades que se consideran como simples relaciones
                    // PredecessorLink

                    foreach (member.Relation r in subact.Predeccessors)
                    {
                        // Relations whose text contains ALL are left out. Links between
                        // sub-activities of the same parent are kept here, unlike in the other
                        // export.
                        if (!r.ToString().Contains("ALL"))
                        {
                            subItem = doc.CreateElement("PredecessorLink");
                            newItem.AppendChild(subItem);
                            pred = r.FromActivity.Id.Trim();

                            int From_Index;
                            List<Activity> actt = prj.SortedActivites;
                            Activity from_a;
                            from_a = actt.Find(x => x.Id == pred);

                            From_Index = IndexNodos[pred];

                            int ToActDuration = (int)Math.Ceiling((float)r.progressFromActivity * from_a.Duration / 100);
                            // Here progressToActivity is scaled by the parent act's Duration.
                            ToActDuration += (int)Math.Ceiling((float)r.progressToActivity * act.Duration / 100);

                            int Work = r.WorkFromActivity;
                            Work += r.WorkToActivity;

                            int Delay = r.Delay;
                            string lag = (4800 * Math.Max(Work, ToActDuration) + 4800 * Delay).ToString();

                            string Type;
                            if (r.Type == Smart.Objetos.Relation.RType.FS) { Type = "1"; }
                            else if (r.Type == Smart.Objetos.Relation.RType.SS) { Type = "3"; }
                            else if (r.Type == Smart.Objetos.Relation.RType.FF) { Type = "0"; }
                            else { Type = "2"; }


                            if (r.Delay > 0)
                            {
                                Log_Export.Add("Delay of " + r.Delay + " days betweeen [" + subact.Id + "] and [" + pred + "] added to the lag of " + Work + " days");

                                All_C = true;
                            }
                            // Unlike the activity links, progress is logged here whenever it is
                            // positive, even when the working days decided the lag.
                            if (r.ProgressFromActivity > 0)
                            {
                                Log_Export.Add("Progres [from] of " + r.ProgressFromActivity + " % betweeen [" + from_a.Id + "] and [" + subact.Id + "] has been changed to a lag of " + ToActDuration + " days");
                                All_C = true;
                            }
                            if (r.progressToActivity > 0)
                            {
                                Log_Export.Add("Progres [to] of " + r.progressToActivity + " % betweeen [" + from_a.Id + "] and [" + subact + "] has been changed to a lag of " + ToActDuration + " days");
                                All_C = true;
                            }
                            Pred_Suc(From_Index, Type, lag);
                        }
                    }
                }

                if (All_C == true)
                {
                    Log_Export.Add(new string('-', 100));
                }

            }

            // As in the other export, the XML is saved before the log is finished, and the log
            // name is built from the XML file name.
            doc.Save(filename);

            Log_Export.Add(new string('*', 100));
            Log_Export.Add("Initial Activities = " + prj.AllActivites.Count + ", Resulting Activities = " + TaskId);
            Log_Export.Add(new string('*', 100));

            string fullpath = Path.GetDirectoryName(filename);
            string name = System.IO.Path.GetFileNameWithoutExtension(filename);
            filename = fullpath + "\\" + name + "_log.txt";

            using (StreamWriter outputFile = new StreamWriter(filename))
            {
                foreach (string row in Log_Export)
                    outputFile.WriteLine(row);
            }
            System.Diagnostics.Process.Start("notepad.exe", filename);

            return prj;

            // Writes one Task and leaves newItem and subItem pointing at it, which the link
            // writing relies on. UID and ID are both the number from IndexNodos. A null Name is
            // written as empty text.
            void WriteTask(Activity act)
            {
                newItem = doc.CreateElement("Task");
                Item.AppendChild(newItem);

                subItem = doc.CreateElement("UID");
                newItem.AppendChild(subItem);
                subItem.InnerText = IndexNodos[act.Id].ToString();
                subItem = doc.CreateElement("ID");
                newItem.AppendChild(subItem);
                subItem.InnerText = IndexNodos[act.Id].ToString();

                subItem = doc.CreateElement("Active");
                newItem.AppendChild(subItem);
                subItem.InnerText = "1";
                subItem = doc.CreateElement("Manual");
                newItem.AppendChild(subItem);
                subItem.InnerText = "0";

                subItem = doc.CreateElement("Name");
                newItem.AppendChild(subItem);
                subItem.InnerText = act.Id;
                // Names and descriptions are cut to at most 250 characters for the text fields.
                // Name may be null, but Description is read directly, so a null Description throws
                // NullReferenceException.
                string alias1 = (act.Name ?? "").Substring(0, Math.Min((act.Name ?? "").Length, 250));

                subItem = doc.CreateElement("ShortDescription");
                newItem.AppendChild(subItem);
                subItem.InnerText = alias1;
                string alias2 = act.Description.Substring(0, Math.Min(act.Description.Length, 250));

                subItem = doc.CreateElement("LongDescription");
                newItem.AppendChild(subItem);
                subItem.InnerText = alias2;

                subItem = doc.CreateElement("Type");
                newItem.AppendChild(subItem);
                subItem.InnerText = "1";
                subItem = doc.CreateElement("IsNull");
                newItem.AppendChild(subItem);
                subItem.InnerText = "0";

                // Niveles
                OutLineLevel = 0;
                // The level counts ancestors that have a parent, plus one. The root gets 1, its
                // children 2 and their children 3. A sub-activity counts from its parent process
                // and adds one more, so the sub-activities of a level-2 process get 3.
                OutLineLevel = ComputeNodeLevel((!act.IsSubActivity) ? (ActivityNode)act : (ActivityNode)act.ParentProcess);
                OutLineLevel += 1;
                if (act.IsSubActivity) { OutLineLevel += 1; }
                subItem = doc.CreateElement("OutlineLevel");
                newItem.AppendChild(subItem);
                subItem.InnerText = OutLineLevel.ToString();

                // Definición de duraciones máxima y remanente
                subItem = doc.CreateElement("Duration");
                newItem.AppendChild(subItem);
                // Duration is written in hours, so a Duration of 5 becomes PT40H0M0S.
                // ManualDuration and RemainingDuration repeat the same value.
                subItem.InnerText = "PT" + (8 * act.Duration).ToString() + "H0M0S";

                // ManualDuration
                subItem = doc.CreateElement("ManualDuration");
                newItem.AppendChild(subItem);
                subItem.InnerText = "PT" + (8 * act.Duration).ToString() + "H0M0S";

                subItem = doc.CreateElement("DurationFormat");
                newItem.AppendChild(subItem);
                subItem.InnerText = "7";
                subItem = doc.CreateElement("Milestone");
                newItem.AppendChild(subItem);
                subItem.InnerText = "0";

                subItem = doc.CreateElement("RemainingDuration");
                newItem.AppendChild(subItem);
                subItem.InnerText = "PT" + (8 * act.Duration).ToString() + "H0M0S";
                // Only a forced start adds a ConstraintDate, at 08:00 of that day; no constraint
                // type element is written.
                if (act.forcedStart != null)
                {
                    subItem = doc.CreateElement("ConstraintDate");
                    newItem.AppendChild(subItem);
                    subItem.InnerText = ((DateTime)act.forcedStart).ToString("yyyy-MM-dd") + "T08:00:00";
                }

                // Text1 Short Description
                subItem = doc.CreateElement("ExtendedAttribute");
                newItem.AppendChild(subItem);
                newSubItem = doc.CreateElement("FieldID");
                subItem.AppendChild(newSubItem);
                newSubItem.InnerText = "188743731";
                newSubItem = doc.CreateElement("Value");
                subItem.AppendChild(newSubItem);
                newSubItem.InnerText = alias1;

                // Text2 Long Description
                subItem = doc.CreateElement("ExtendedAttribute");
                newItem.AppendChild(subItem);
                newSubItem = doc.CreateElement("FieldID");
                subItem.AppendChild(newSubItem);
                newSubItem.InnerText = "188743734";
                newSubItem = doc.CreateElement("Value");
                subItem.AppendChild(newSubItem);
                newSubItem.InnerText = alias2;
            }

            // Fills the PredecessorLink held in subItem, which the caller has just created and
            // appended to the current task. From_Index is the predecessor's number from
            // IndexNodos, and lag is already in link units.
            void Pred_Suc(int From_Index, string Type, string lag)
            {
                newSubItem = doc.CreateElement("PredecessorUID");
                subItem.AppendChild(newSubItem);
                newSubItem.InnerText = From_Index.ToString();
                newSubItem = doc.CreateElement("Type");
                subItem.AppendChild(newSubItem);
                newSubItem.InnerText = Type;
                newSubItem = doc.CreateElement("CrossProject");
                subItem.AppendChild(newSubItem);
                newSubItem.InnerText = "0";
                newSubItem = doc.CreateElement("LinkLag");
                subItem.AppendChild(newSubItem);
                newSubItem.InnerText = lag;
                newSubItem = doc.CreateElement("LagFormat");
                subItem.AppendChild(newSubItem);
                newSubItem.InnerText = "7";
            }
        }


        /// <summary>
        /// Walks up the Parent chain recursively, adding 1 to the static OutLineLevel for each node
        /// that still has a parent, and returns the running total. It never resets the counter, so
        /// the caller sets it to 0 first. Example: for a node under P under the root, the node and
        /// P each add 1 and the root adds none, giving 2.
        /// </summary>
        static int ComputeNodeLevel(ActivityNode an)
        {

            if (an == null) { return OutLineLevel; }
            if (an.Parent != null) { OutLineLevel += 1; }
            ComputeNodeLevel(an.Parent);
            return OutLineLevel;
        }

        /// <summary>
        /// Builds a new project from path, or from project when the caller has already read one,
        /// such as the file GetCustomFields returns. Calendars are copied first, when
        /// importCalendars is set, so tasks can find them. Tasks are copied top-down, and relations
        /// are resolved last, once every task has its node. TipoID and TipoName choose which task
        /// field becomes the activity id and name.
        /// </summary>
        public static Smart.Objetos.Proyect ImportFile(string path, bool importCalendars, net.sf.mpxj.ProjectFile project=null, string TipoID=null, string TipoName = null)
        {
            // Create a new enterpries project
            Smart.Objetos.Proyect _prj = new Smart.Objetos.Proyect { };

            // Read the Microsoft Project source file
            ProjectReader pr = new UniversalProjectReader();
            if (pr == null) { return null; }
            // The reader is used only when no project was passed, and a null result makes the
            // method return null.
            if (project == null) { project = pr.read(path); }
            if (project == null) { return null; }

            // pars carries the shared state of this import through CopyActivity and ProcessChilds.
            ImportParameters pars = new ImportParameters() { Project = _prj };

            if (importCalendars)
            {
                for (int ci = 0; ci < project.getCalendars().Size(); ci++)
                {
                    net.sf.mpxj.ProjectCalendar pc = (net.sf.mpxj.ProjectCalendar)project.getCalendars().Get(ci);

                    member.Calendario cal = new member.Calendario()
                    {
                        Name = pc.getName()
                    };

                    // RestDays[i] is true for an MPXJ WORKING day, and both exporters treat true
                    // as working. Index i runs over RestDays' length and reads getDays() at the
                    // same index.
                    for (int i = 0; i < cal.RestDays.Length; i++) { cal.RestDays[i] = pc.getDays()[i] == net.sf.mpxj.DayType.WORKING; }
                    java.util.GregorianCalendar mCalendar = new java.util.GregorianCalendar();

                    for (int i = 0; i < pc.getCalendarExceptions().size(); i++)
                    {
                        net.sf.mpxj.ProjectCalendarException except = (net.sf.mpxj.ProjectCalendarException)pc.getCalendarExceptions().get(i);
                        // Only each exception's from-date is used, so an exception spanning
                        // several days becomes a single mark on its first day.
                        mCalendar.setTime(except.getFromDate());

                        // Fields 1, 2 and 5 of java.util.Calendar are YEAR, MONTH and
                        // DAY_OF_MONTH. MONTH is zero-based, hence the + 1.
                        CalendarMark m = new CalendarMark(mCalendar.get(1), mCalendar.get(2) + 1, mCalendar.get(5));
                        // Marks are grouped by m.ID, with a list created the first time a key
                        // appears. The second test is then always true, so every mark is appended.
                        if (!cal.YearMonthMarks.ContainsKey(m.ID)) { cal.YearMonthMarks.Add(m.ID, new List<CalendarMark>()); }
                        if (cal.YearMonthMarks.ContainsKey(m.ID)) { cal.YearMonthMarks[m.ID].Add(m); }
                    }
                    cal.FixIntegrity();
                    _prj.Calendars.Add(cal);

                    // The MPXJ calendar object is the key CopyActivity uses to find the matching
                    // Calendario for each task.
                    pars.Calendars.Add(pc, cal);


                }
            }

            // The exporters read Calendars[0], so the project needs at least one calendar. With
            // none imported, a default named Project Calendar is added; that is also the name the
            // resource section of the APIBusinessObjects export looks up.
            if (_prj.Calendars.Count == 0)
            {
                _prj.Calendars.Add(new member.Calendario()
                {
                    Name = "Project Calendar",
                    Description = "Resources calendar"
                });
            }



            // Top-level tasks are taken from last to first. Each is added as a root child before
            // ProcessChilds copies its subtree.
            for (int y = project.getChildTasks().size() - 1; y >= 0; y--)
            {
                ActivityNode nd = new ActivityNode();
                net.sf.mpxj.Task tsk = (net.sf.mpxj.Task)project.getChildTasks().get(y);

                CopyActivity(tsk, nd, pars, importCalendars, TipoID, TipoName);
                _prj.AddRootChildren(nd);

                ProcessChilds(tsk, nd, pars, importCalendars, TipoID, TipoName);
            }

            // MinStart is the earliest task start seen by CopyActivity. When no task has a start
            // it stays null and ProjectStart is left as it was.
            if (pars.MinStart != null) { _prj.ProjectStart = (DateTime)pars.MinStart; }

            // Relations are resolved only now because CopyActivity recorded them while their
            // target tasks might not have had nodes yet.
            for (int i = 0; i < pars.Relations.Count; i++)
            {
                net.sf.mpxj.Relation rel = pars.Relations[i];

                ActivityNode trg = null, src = null;
                member.Relation.RType type = member.Relation.RType.FS;

                // A task missing from Directory leaves src or trg null, and the relation is
                // dropped.
                if (pars.Directory.ContainsKey(rel.getSourceTask())) { src = pars.Directory[rel.getSourceTask()]; }
                if (pars.Directory.ContainsKey(rel.getTargetTask())) { trg = pars.Directory[rel.getTargetTask()]; }

                // Only links between two final nodes are kept, so links touching summary tasks are
                // ignored.
                if (src != null && trg != null && src.IsFinal && trg.IsFinal)
                {
                    // A relation type that matches none of these tests keeps the FS default.
                    if (rel.getType() == net.sf.mpxj.RelationType.FINISH_START) { type = member.Relation.RType.FS; }
                    else if (rel.getType() == net.sf.mpxj.RelationType.FINISH_FINISH) { type = member.Relation.RType.FF; }
                    else if (rel.getType() == net.sf.mpxj.RelationType.START_FINISH) { type = member.Relation.RType.SF; }
                    else if (rel.getType() == net.sf.mpxj.RelationType.START_START) { type = member.Relation.RType.SS; }

                    member.Relation rn = new member.Relation((Activity)src, (Activity)trg, type);

                    // Lag becomes whole days. For hours: (int)duration * 60 / minutesPerDay, so 16
                    // h on a 480-minute day gives 960 / 480 = 2. For minutes: (int)duration /
                    // minutesPerDay, so 960 m gives 2. Any other unit, or no source calendar,
                    // takes the number as days. Both the cast and the integer division drop
                    // fractions, so 7.5 h gives 7 * 60 / 480 = 0.
                    if (rel.getLag() != null)
                    {
                        if (rel.getLag().getUnits().getName() == "h" && rel.getSourceTask().getCalendar() != null)
                        {
                            rn.Delay = (int)rel.getLag().getDuration() * 60 / rel.getSourceTask().getCalendar().getMinutesPerDay();
                        }
                        else if (rel.getLag().getUnits().getName() == "m" && rel.getSourceTask().getCalendar() != null)
                        {
                            rn.Delay = (int)rel.getLag().getDuration() / rel.getSourceTask().getCalendar().getMinutesPerDay();
                        }
                        else
                        {
                            rn.Delay = (int)rel.getLag().getDuration();
                        }
                    }
                }
            }

            return _prj;
        }

        /// <summary>
        /// Copies t's child tasks under an recursively and depth first, last child first, the same
        /// way the top-level loop in ImportFile does.
        /// </summary>
        private static void ProcessChilds(net.sf.mpxj.Task t, ActivityNode an, ImportParameters pars, bool importCalendars, string TipoID, string TipoName)
        {
            for (int i = t.getChildTasks().size() - 1; i >= 0; i--)
            {
                ActivityNode nd = new ActivityNode();
                net.sf.mpxj.Task tsk = (net.sf.mpxj.Task)t.getChildTasks().get(i);

                CopyActivity(tsk, nd, pars, importCalendars, TipoID, TipoName);
                an.AddChildren(nd);

                ProcessChilds(tsk, nd, pars, importCalendars, TipoID, TipoName);
            }
        }

        /// <summary>
        /// Copy properties from Tasks to Activities
        /// </summary>
        /// <param name="t">Source task</param>
        /// <param name="an">Destiny Activity</param>
        private static void CopyActivity(net.sf.mpxj.Task t, ActivityNode an, ImportParameters pars, bool importCalendars, string TipoID, string TipoName)
        {
            string _istID;
            // TipoID "default" uses the MPXJ unique id, "wbs" uses the task name, and any other
            // value names a custom field by alias. A field whose value is not a string throws
            // InvalidCastException, and a missing value falls back to the unique id.
            if (TipoID == "default")
            {
                _istID = t.getUniqueID().ToString();
            }
            else if (TipoID == "wbs")
            {
                _istID = t.getName();
            }
            else
            {
                _istID = (string)t.GetFieldByAlias(TipoID) ?? t.getUniqueID().ToString();
            }

            // TipoName default takes the task name. Any other value reads a custom field by alias
            // with no fallback, so a missing value leaves Name null, and a value that is not a
            // string throws InvalidCastException.
            string _istName;
            if (TipoName == "default")
            {
                _istName = t.getName();
            }
            else
            {
                _istName = (string)t.GetFieldByAlias(TipoName);
            }

            an.Id = _istID;
            an.Name = _istName;

            an.TempId = _istID;

            java.util.GregorianCalendar mCalendar = new java.util.GregorianCalendar();

            if (t.getStart() != null)
            {
                mCalendar.setTime(t.getStart());
                // Only the date part is kept; the time of day of the start is dropped.
                an.StartDate = new System.DateTime(mCalendar.get(1), mCalendar.get(2) + 1, mCalendar.get(5));
                // MinStart keeps the earliest start across all tasks for ImportFile.
                if (pars.MinStart == null || pars.MinStart > an.StartDate)
                {
                    pars.MinStart = an.StartDate;
                }
            }

            // Durations become whole days by the same rules as relation lags, so 40 h on a
            // 480-minute calendar gives 5 days.
            if (t.getDuration() != null)
            {
                if (t.getDuration().getUnits().getName() == "h" && t.getCalendar() != null)
                {
                    an.Duration = (int)t.getDuration().getDuration() * 60 / t.getCalendar().getMinutesPerDay();
                }
                else if (t.getDuration().getUnits().getName() == "m" && t.getCalendar() != null)
                {
                    an.Duration = (int)t.getDuration().getDuration() / t.getCalendar().getMinutesPerDay();
                }
                else
                {
                    an.Duration = (int)t.getDuration().getDuration();
                }
            }

            // Without calendar import, Calendar is not set here. With it, a task with no calendar,
            // or one not in the map, gets the project's DefaultCalendar.
            if (importCalendars)
            {
                if (t.getCalendar() != null && pars.Calendars.ContainsKey(t.getCalendar()))
                {
                    an.Calendar = pars.Calendars[t.getCalendar()];
                }
                else { an.Calendar = pars.Project.DefaultCalendar; }
            }

            // Directory.Add throws on a task seen twice. Successor links are only recorded here
            // and become relations at the end of ImportFile.
            pars.Directory.Add(t, an);
            for (int i = 0; i < t.getSuccessors().size(); i++) { pars.Relations.Add((net.sf.mpxj.Relation)t.getSuccessors().get(i)); }

        }


        /// <summary>Reads a project file and collects the aliases of its string custom fields.</summary>
        /// <param name="path">Path name.</param>
        public static net.sf.mpxj.ProjectFile GetCustomFields(string path, List<string> outputList)
        {
            // Read the Microsoft Project source file
            ProjectReader pr = new UniversalProjectReader();
            if (pr == null) { return null; }
            net.sf.mpxj.ProjectFile project = pr.read(path);

            // Only fields with an alias and string data type are listed, matching the string cast
            // CopyActivity applies to a value found by alias. outputList is appended to, not
            // cleared.
            foreach (net.sf.mpxj.CustomField cfield in project.getCustomFields())
            {
                if (cfield.getAlias() != null)
                {
                    string tni = cfield.getFieldType().getDataType().ToString();
                    if (tni == "STRING")
                    {
                        outputList.Add(cfield.getAlias());
                    }
                }
            }
            // The read file is returned so it can be passed to ImportFile as project and not read
            // a second time.
            return project;
        }

        /// <summary>
        /// Working state of one import, created in ImportFile and passed through CopyActivity and
        /// ProcessChilds.
        /// </summary>
        private class ImportParameters
        {
            public Smart.Objetos.Proyect Project;
            /// <summary>
            /// Earliest task start seen so far, or null while no task has a start.
            /// </summary>
            public DateTime? MinStart;
            /// <summary>
            /// Maps each source task to its new node. Relations are resolved through it, so every
            /// task must be copied before the relations are processed.
            /// </summary>
            public Dictionary<net.sf.mpxj.Task, ActivityNode> Directory = new Dictionary<net.sf.mpxj.Task, ActivityNode>();
            /// <summary>
            /// Maps each MPXJ calendar to the Calendario made from it, so tasks reuse the same
            /// imported calendar object.
            /// </summary>
            public Dictionary<net.sf.mpxj.ProjectCalendar, Smart.Objetos.Calendario> Calendars = new Dictionary<net.sf.mpxj.ProjectCalendar, Smart.Objetos.Calendario>();
            /// <summary>
            /// Successor links of every task in copy order. Only getSuccessors is read, so each
            /// link is recorded once, from its source task.
            /// </summary>
            public List<net.sf.mpxj.Relation> Relations = new List<net.sf.mpxj.Relation>();
        }
    }
}
