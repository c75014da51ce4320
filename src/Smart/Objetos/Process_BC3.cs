/*
 * Imports a FIEBDC/BC3 budget file into a tree of activity nodes and a dictionary of resources,
 * returned as a BC3LoadResult. Procesar_BC3 reads the file line by line and files each
 * '|'-separated record into static collections: concepts (~C), decompositions (~D), long texts
 * (~T), measurements (~M) and the currency (~K). It then sorts non-chapter concepts into basic and
 * auxiliary prices and builds the activity hierarchy from the root decomposition with
 * Estructura_Add. Next it attaches resources to each IsFinal activity with AñadeDescomposición and
 * copies quantities with Mediciones_Add. These steps share the static collections and progress
 * counters, so they must run in that order within one call, and progress text reaches a dialog
 * through the WPF dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using Lanravio;
using Smart.Dialogos;

namespace Smart.Objetos
{
    /// <summary>
    /// All state is static, and Procesar_BC3 replaces the collections on entry, so each import
    /// overwrites the previous one's state and two imports must not run at the same time.
    /// </summary>
    public class Process_BC3
    {
        public static string[] IdsActividades;
        //Varibales
        static List<ActivityNode> Activities = new List<ActivityNode>();
        /// <summary>
        /// Resources keyed by concept code with every '#' and '\' removed; filled while the
        /// structure is built and while unit costs are added, and a code already present is never
        /// rebuilt.
        /// </summary>
        static Dictionary<string, Resource> Resources = new Dictionary<string, Resource>();
        /// <summary>
        /// Parent-child links from ~D records in file order; that order picks the root when no '##'
        /// code exists and decides which parent a shared child is attached to.
        /// </summary>
        static List<Descomposición> Descomposiciones = new List<Descomposición>();
        /// <summary>
        /// Concepts from ~C records keyed by the first '\'-separated code; the first record for a
        /// code wins.
        /// </summary>
        static Dictionary<string, Concepto> Conceptos = new Dictionary<string, Concepto>();
        /// <summary>
        /// Measurement lists keyed by the child code of each ~M record; a later ~M for the same
        /// child is dropped.
        /// </summary>
        static Dictionary<string, List<Medicion>> Mediciones = new Dictionary<string, List<Medicion>>();
        /// <summary>
        /// Created activity nodes indexed by TempId, checked so that a code reached from several
        /// parents gets only one node.
        /// </summary>
        static Dictionary<string, ActivityNode> ActivitiesHash = new Dictionary<string, ActivityNode>();
        /// <summary>
        /// Progress dialog, created anew for each import and shown and updated through the
        /// dispatcher.
        /// </summary>
        static DialogoProgreso dp;
        /// <summary>
        /// Long texts from ~T records keyed by the raw code, '#' included; the first text per code
        /// is kept.
        /// </summary>
        static Dictionary<string, Texto> Textos = new Dictionary<string, Texto>();
       
        /// <summary>
        /// Shared progress counter: during parsing it counts outer-loop records and is what the
        /// error message reports as the line; later phases reset it and reuse it for their own
        /// counts.
        /// </summary>
        static int cont = 0;
        /// <summary>
        /// Denominator for the progress percentages, reset by each phase together with cont.
        /// </summary>
        static int totalitems = 0;
        /// <summary>
        /// Codes of non-chapter concepts that have their own decomposition and are first used as a
        /// child of a non-chapter; they become resources tagged as auxiliary prices.
        /// </summary>
        static List<string> Auxiliares = new List<string>();
        /// <summary>
        /// Codes of non-chapter concepts without their own decomposition that are first used as a
        /// child of a non-chapter; they become plain resources.
        /// </summary>
        static List<string> Basicos = new List<string>();
        /// <summary>
        /// Set by the catch in Procesar_BC3 and passed back in the result.
        /// </summary>
        static bool IsError = false;
        /// <summary>
        /// Last activity node created by Estructura_Add.
        /// </summary>
        static ActivityNode NodoHijo = null;
        /// <summary>
        /// Root node of the structure; the parameter of the same name in Estructura_Add shadows it
        /// inside that method.
        /// </summary>
        static ActivityNode NodoPadre = null;

        //public static
        public static BC3LoadResult Procesar_BC3(string arhivo)
        {
            //Init Variables
            Activities = new List<ActivityNode>();
            // Fresh collections for each import, so nothing from a previous file carries over;
            // NodoHijo and NodoPadre are not reset here but are overwritten later.
            Resources = new Dictionary<string, Resource>();
            Descomposiciones = new List<Descomposición>();
            Conceptos = new Dictionary<string, Concepto>();
            Mediciones = new Dictionary<string, List<Medicion>>();
            ActivitiesHash = new Dictionary<string, ActivityNode>();
            Textos = new Dictionary<string, Texto>();
            Auxiliares = new List<string>();
            Basicos = new List<string>();
            IsError = false;
            // Stays empty when the file has no ~K record; the currency resource built later then
            // has an empty ID.
            string currency = "";

            try
            {
                // The dialog only reports progress; it is owned by the main window and shown
                // synchronously through the dispatcher before any line is read.
                dp = new DialogoProgreso(Lanravio.Properties.Resources.Importing_BC3_Project, Lanravio.Properties.Resources.Importing_BC3_Project, false) { ReportaProgreso = true, Owner = Application.Current.MainWindow };
                Application.Current.Dispatcher.Invoke(
                    new Action(() => {  dp.Show(); }),
                DispatcherPriority.Render);

                cont = 0;
                // The whole file is read once just to count lines for the percentage. cont counts
                // only records handled by the outer loop, so lines consumed by the ~D and ~M inner
                // loops are not counted and the percentage can finish below 100%.
                totalitems = File.ReadAllLines(arhivo).Length;

                // Decoded with Encoding.Default, the platform's default encoding, not with the
                // encoding that ReadAllLines detects above.
                using (var sr = new StreamReader(arhivo, System.Text.Encoding.Default))
                {
                    // Marks the current import as BC3 in the shared Variables settings.
                    Variables.ImportFileType = "BC3";
                    string currentLine;
                    currentLine = sr.ReadLine();
                    currency = "";
                    while (currentLine != null)
                    {
                        cont++;
                        // Progress is refreshed every 50 records; Invoke blocks until the
                        // dispatcher has run the update.
                        if (cont % 50 == 0)
                        {
                            Application.Current.Dispatcher.Invoke(
                                new Action(() =>
                                {
                                    dp.agragar_linea("Processing BC3 file:\t" + cont.ToString("N0") + " lines of " + totalitems.ToString("N0") + " lines \t(" + ((double)cont / (double)totalitems).ToString("P1") + ")");
                                }),
                            DispatcherPriority.Render);
                        }

                        // Fields of a record are separated by '|' and sub-fields inside a field by
                        // '\'; registro[0] is the record tag, such as ~C.
                        var registro = currentLine.Split('|');

                        if (registro[0] == "~V")
                        {
                            var ss = registro[1];
                            if (registro.Length > 7)
                            {
                                var ss2 = registro[7];
                            }
                        }
                        // Obtenemos las Monedas
                        else if (registro[0] == "~K")
                        {
                            // The second field of ~K is split on '\'; a non-empty ninth sub-field
                            // is the currency, otherwise the fifteenth sub-field of the fourth
                            // field is used. A record too short for either index throws and ends
                            // the import through the catch.
                            var paraker = registro[1].Split('\\');
                            if (paraker.Length >= 9 && paraker[8] != "")
                            {
                                currency = paraker[8];
                            }
                            else // El que se usa (Currency (CEUTL935.006.01)
                            {
                                paraker = registro[3].Split('\\');
                                currency = paraker[14];
                            }
                            // The code "CHL" is replaced by "CLP"; every other code is kept as
                            // read.
                            if (currency == "CHL") //Corrección del prontoSIG.
                                currency = "CLP";
                        }
                        // Obtenemos los Conceptos
                        else if (registro[0] == "~C")
                        {
                            // Only the first ~C for a given raw code is parsed. The check is
                            // repeated on the trimmed code below because two raw codes can share
                            // the same first sub-field.
                            if (!Conceptos.ContainsKey(registro[1]))
                            {
                                // A code field may hold several '\'-separated codes and the price
                                // field several prices; only the first of each is kept. For
                                // ~C|A01#||Chapter one|1250.5| this gives Codigo "A01#", Unidad
                                // "", Resumen "Chapter one" and Precio "1250.5".
                                var cod = registro[1].Split('\\');
                                var aux = registro[4].Split('\\');

                                var con = new Concepto
                                {
                                    Codigo = cod[0],
                                    Unidad = registro[2],
                                    Resumen = registro[3],
                                    Precio = aux[0],
                                    Tipo = "0"  // A ~C without its type field, or with it empty, is FIEBDC type 0 (not classified)
                                };

                                // The type is the seventh field (index 6); shorter records keep
                                // "0".
                                if (registro.Length > 6 && registro[6] != "")
                                {
                                    con.Tipo = registro[6];
                                }

                                if (!Conceptos.ContainsKey(con.Codigo))
                                {
                                    //Add Concepts 
                                    Conceptos.Add(con.Codigo, con);
                                }
                            }
                        }

                        else if (registro[0] == "~D")
                        {
                            var cabe = registro[1];
                            // Parents containing '#' are chapters. A header such as ~D|A#| splits
                            // into three fields, so its children follow on the next lines; a
                            // longer record carries them inline in the third field.
                            if (cabe.Contains("#")) // Conceptos
                            {
                                var regitrocompleto = currentLine.Split('|');
                                if (regitrocompleto.Length <= 3)
                                {
                                    // Child lines are read until an empty line. A leading '\' or
                                    // '|' is dropped, and a line ending in '|' stops the loop
                                    // without being recorded. Each child line gives the code at
                                    // index 0 and the yield at index 2; the factor at index 1 is
                                    // skipped.
                                    while (currentLine != "")
                                    {
                                        currentLine = sr.ReadLine();
                                        if (currentLine != "")
                                        {
                                            if (currentLine.StartsWith("\\") || currentLine.StartsWith("|"))
                                                currentLine = currentLine.Substring(1);
                                            if (currentLine.EndsWith("|") || currentLine == "")
                                                break;

                                            registro = currentLine.Split('\\');
                                            var Desc_BC3 = new Descomposición
                                            {
                                                Codigo_Padre = cabe,
                                                Codigo_Hijo = registro[0],
                                                Rendimiento = registro[2]
                                            };
                                            Descomposiciones.Add(Desc_BC3);
                                        }
                                    }
                                    // A record line that ends the children is the next record.
                                    if (currentLine.StartsWith("~")) continue;
                                }
                                else
                                {
                                    var descomp = regitrocompleto[2].Split('\\');
                                    // Inline ~D form: children come in triples code\factor\yield,
                                    // and the trailing '\' leaves one extra empty element, hence
                                    // Length - 1. The yield is taken from i + 2, as in the
                                    // work-code branch below.
                                    for (var i = 0; i < descomp.Length - 1; i += 3)
                                    {
                                        // For ~D|A#|B#\1\2.5\C#\1\3\| the split gives seven items,
                                        // the loop runs for i = 0 and 3, and it records B# with
                                        // yield 2.5 and C# with yield 3.
                                        var Desc_BC3 = new Descomposición
                                        {
                                            Codigo_Padre = cabe,
                                            Codigo_Hijo = descomp[i],
                                            Rendimiento = descomp[i + 2]
                                        };
                                        Descomposiciones.Add(Desc_BC3);
                                    }
                                }

                            }
                            else // Obras
                            {
                                // Work codes without '#' follow the same two layouts; here child
                                // lines are read until an empty line or a line with fewer than
                                // three '\'-separated items.
                                var regitrocompleto = currentLine.Split('|');
                                if (regitrocompleto.Length <= 3)
                                {
                                    registro = currentLine.Split('|');

                                    // The first line after the header counts as a child line only
                                    // if it is not a record and holds no '||'; its leading '|' is
                                    // removed with Replace rather than Substring.
                                    currentLine = sr.ReadLine();
                                    // After a short ~D header the next line either holds children
                                    // or is another record; a record line, read here or after the
                                    // children, is processed as the next record.
                                    if (!currentLine.StartsWith("~") && !currentLine.Contains("||"))
                                    {
                                        registro = currentLine.Split('\\');
                                        if (registro.Length > 2)
                                        {
                                            string codigoHijo = registro[0].Replace("|", "");
                                            string dataTwo = registro[2];
                                            // The pending child is recorded before the next line
                                            // is read, so the first child line is stored even when
                                            // the line after it ends the list.
                                            while (currentLine != "")
                                            {
                                                var Desc_BC3 = new Descomposición
                                                {
                                                    Codigo_Padre = cabe,
                                                    Codigo_Hijo = codigoHijo,
                                                    Rendimiento = dataTwo
                                                };
                                                Descomposiciones.Add(Desc_BC3);

                                                currentLine = sr.ReadLine();
                                                if (currentLine == "") break;

                                                if (currentLine.StartsWith("\\") || currentLine.StartsWith("|"))
                                                    currentLine = currentLine.Substring(1);

                                                registro = currentLine.Split('\\');
                                                // A line with fewer than three sub-fields, which
                                                // covers most record lines, ends the list and stays
                                                // in currentLine for the check below.
                                                if (registro.Length < 3)
                                                {
                                                    break;
                                                }

                                                codigoHijo = registro[0];
                                                dataTwo = registro[2];
                                            }
                                        }
                                    }
                                    // Any non-record line left in currentLine, such as one
                                    // containing '||', is skipped by the ReadLine at the bottom of
                                    // the loop.
                                    if (currentLine.StartsWith("~")) continue;

                                }
                                else
                                {
                                    // Same inline triples as the chapter branch; registro still
                                    // holds the '|' split of the header at this point.
                                    var descomp = registro[2].Split('\\');
                                    for (var i = 0; i < descomp.Length - 1; i += 3)
                                    {
                                        var Desc_BC3 = new Descomposición
                                        {
                                            Codigo_Padre = cabe,
                                            Codigo_Hijo = descomp[i],
                                            Rendimiento = descomp[i + 2]
                                        };
                                        Descomposiciones.Add(Desc_BC3);
                                    }
                                }
                            }
                        }
                        else if (registro[0] == "~T") // Nombre resumen large text
                        {
                            // Keyed by the raw code so that lookups with '#'-suffixed chapter
                            // codes match; a repeated ~T for a code is ignored.
                            if (!Textos.ContainsKey(registro[1]))
                            {
                                var Text = new Texto
                                {
                                    Codigo_Concepto = registro[1],
                                    Texto_Descriptivo = registro[2]                       
                                };
                                Textos.Add(registro[1], Text);
                            }
                        }
                        else if (registro[0] == "~M")
                        {
                            // The second field is parent\child; measurements are stored against
                            // the child code, and a field without '\' throws on Codigo[1].
                            var Codigo = registro[1].Split('\\');
                            var listaM = new List<Medicion>();
                            var Codigo_Hijo = Codigo[1];
                            // Records with four fields or fewer have no measurement field and
                            // store nothing.
                            if (registro.Count() > 4) // Comprobar que existe
                            {
                                // An empty fifth field means the lines are not inline. If the
                                // record ends in '||', the fourth field is taken as the total;
                                // otherwise the measurement lines follow on separate lines.
                                if (registro[4] == "")
                                {
                                    var Auxi = registro[2].Split('\\');
                                    if (currentLine.EndsWith("||"))
                                    {
                                        if (registro[4].Trim() == "")
                                        {
                                            // For ~M|A#\P01|1|25.5|| this stores one measurement
                                            // with Partes 1, Largo 25.5 and total "25.5".
                                            var medicion = new Medicion //Cantidad total sin mediciones
                                            {
                                                Codigo_Hijo = Codigo_Hijo,
                                                Comentario = "Total quantity",
                                                Partes = 1,
                                                Largo = double.Parse(registro[3]),
                                                Alto = 0,
                                                Ancho = 0,
                                                Medicion_Total = registro[3]
                                            };
                                            listaM.Add(medicion);
                                        }
                                    }
                                    else
                                    {
                                        string Parte;
                                        double dParte, dL, dH, dA;
                                        // Measurement lines are read until a null line, a lone
                                        // '|', a line with fewer than seven '\'-separated items,
                                        // or a line ending in '|', which is still processed before
                                        // the loop stops.
                                        do
                                        {
                                            //Los de abajo puede que no lleguen
                                            currentLine = sr.ReadLine();     //Mediciones obtenidas del BC3
                                            if (currentLine == null || currentLine == "|") break;
                                            registro = currentLine.Split('\\');
                                            // Comprobar que la línea tiene los datos suficientes
                                            if (registro.Length < 7) break;

                                            Parte = registro[2];
                                            // Blank parts count as 0; a non-numeric value throws
                                            // in double.Parse and aborts the import through the
                                            // catch.
                                            if (Parte.Trim() != "")
                                            {
                                                dParte = double.Parse(registro[2]);
                                            }
                                            else
                                            {
                                                dParte = 0;
                                            }
                                            // When the fourth sub-field contains '|', its text
                                            // without the '|' is stored as the total and no parts
                                            // or dimensions are set.
                                            if (!registro[3].Contains("|"))
                                            {
                                                //Trim
                                                double.TryParse(registro[3].Trim(), out dL);
                                                // Dimensions that fail to parse stay 0 from
                                                // TryParse. Index 3 is the length, index 4 goes to
                                                // Alto and index 5 to Ancho.
                                                double.TryParse(registro[4].Trim(), out dH);
                                                double.TryParse(registro[5].Trim(), out dA);
                                                var vacio = registro[2].Trim() == "" && registro[3] == "" && registro[4] == "" && registro[5] == "";
                                                // Only lines with a blank first sub-field are
                                                // stored; lines with any text there are skipped.
                                                if (registro[0].Trim() == "")
                                                {
                                                    // Each zero dimension counts as 1 so that an unused
                                                    // one does not zero the product: parts 2, length 3,
                                                    // height 0 and width 1.5 give 2 × 3 × 1 × 1.5 = 9.
                                                    // Parts of 0 still give 0, and all-blank values give
                                                    // "0".
                                                    var medicion = new Medicion
                                                    {
                                                        Codigo_Hijo = Codigo_Hijo,
                                                        Comentario = registro[1],
                                                        Partes = dParte,
                                                        Largo = dL,
                                                        Alto = dH,
                                                        Ancho = dA,
                                                        Medicion_Total = (vacio ? "0" : (dParte * (dL == 0 ? 1 : dL) * (dH == 0 ? 1 : dH) * (dA == 0 ? 1 : dA)).ToString())  //Corrección multiplicación por 0
                                                    };
                                                    listaM.Add(medicion);
                                                }

                                            }
                                            else
                                            {
                                                var medicion = new Medicion
                                                {
                                                    Codigo_Hijo = Codigo_Hijo,
                                                    Comentario = registro[1],
                                                    Medicion_Total = registro[3].Replace("|", "")
                                                };
                                                listaM.Add(medicion);
                                            }
                                            if (currentLine == null) break;

                                        } while (!currentLine.EndsWith("|"));
                                    }

                                }
                                else
                                {
                                    // Inline measurements come in groups of six sub-fields: type,
                                    // comment, parts, length, height and width. The trailing '\'
                                    // adds one empty item, hence Length - 1, and the type
                                    // sub-field is not read.
                                    var desccomp = registro[4].Split('\\');
                                    for (var i = 0; i < desccomp.Length - 1; i += 6)
                                    {
                                        var Parte = desccomp[i + 2];
                                        var L = desccomp[i + 3];
                                        var H = desccomp[i + 4];
                                        var A = desccomp[i + 5];
                                        // Groups whose parts and dimensions are all blank are
                                        // skipped entirely.
                                        var vacio = Parte.Trim() == "" && L == "" && H == "" && A == "";
                                        if (!(vacio))
                                        {

                                            double.TryParse(Parte, out double dParte);
                                            double.TryParse(L, out double dL);
                                            double.TryParse(H, out double dH);
                                            double.TryParse(A, out double dA);
                                            var medicion = new Medicion
                                            {
                                                Codigo_Hijo = Codigo_Hijo,
                                                Comentario = desccomp[i + 1],
                                                Partes = dParte,
                                                Largo = dL,
                                                Alto = dH,
                                                Ancho = dA,
                                                Medicion_Total = (vacio ? "0" : (dParte * (dL == 0 ? 1 : dL) * (dH == 0 ? 1 : dH) * (dA == 0 ? 1 : dA)).ToString())         //CLC. DE MULTIPLICACIÓN CORRECTA
                                            };

                                            // Zero dimensions already count as 1, so a zero total
                                            // here means the parts were 0. The user may then set
                                            // parts to 1 and recompute: parts 0 with length 4
                                            // gives 0, and answering Yes gives 1 × 4 = 4.
                                            if (double.Parse(medicion.Medicion_Total) == 0)
                                            {
                                                if (MessageBox.Show("The item of quantity: [" + Codigo_Hijo + "] / " + desccomp[i + 1] + "\n" +                       //Corrección de error que no acumulaba correctamente mediciones con Repeticiones a 0
                                                    "presents an inconsistency between repeats and dimensions" +
                                                    "\n\t• Line:\t\t" + cont.ToString("N0") +
                                                    "\n\t• Repeats:\t\t" + dParte.ToString("N2") +
                                                    "\n\t• Length:\t\t" + dL.ToString("N2") +
                                                    "\n\t• Wide:\t\t" + dA.ToString("N2") +
                                                    "\n\t• Height:\t\t" + dH.ToString("N2") +
                                                    "\nDo you want Lanravio to add a unit to the repetitions?", "Inconsistency in measurements", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                                                {
                                                    medicion.Partes = 1;
                                                    medicion.Medicion_Total = (vacio ? "0" : (medicion.Partes * (dL == 0 ? 1 : dL) * (dH == 0 ? 1 : dH) * (dA == 0 ? 1 : dA)).ToString());
                                                }

                                            }
                                            listaM.Add(medicion);
                                        }
                                    }
                                }
                                // The first ~M for a child wins; an empty list is still stored
                                // when no line qualified.
                                if (!Mediciones.ContainsKey(Codigo_Hijo))
                                {
                                    Mediciones.Add(Codigo_Hijo, listaM);
                                }
                            }
                        }
                        // Advances to the next record; branches that already hold the next record
                        // in currentLine skip this line with continue.
                        currentLine = sr.ReadLine();
                    }//Fin del while
                }
                //Indicador para placeholder
                cont = 0;
                // Classification phase: only concepts whose code has no '#' are examined, and cont
                // and totalitems are reset for its progress text.
                totalitems = (from x in Conceptos where x.Key.Contains("#") == false select x).Count();
                //Se comprueban los conceptos auxiliares
                foreach (var item in from x in Conceptos where x.Key.Contains("#") == false select x)
                {
                    cont++;
                    //Conditions
                    //Este es un concepto sin descomposición compuesto solo por coste directo -> Recurso Material
                    var CodP = Descomposiciones.FirstOrDefault(x => x.Codigo_Padre == item.Key);
                    //Este es un concepto básico
                    var CodH = Descomposiciones.FirstOrDefault(x => x.Codigo_Hijo == item.Key);

                    if (cont % 50 == 0)
                    {

                        Application.Current.Dispatcher.Invoke(
                        new Action(() =>
                        {
                            dp.agragar_linea("Processing Resources:\t" + cont.ToString("N0") + "/" + totalitems.ToString("N0") + "\t(" + ((double)cont / (double)totalitems).ToString("P1") + ")");
                        }),
                        DispatcherPriority.Render);
                    }
                    // Only the first decomposition that names the concept as a child is checked.
                    // Under a non-chapter parent, the concept is auxiliary if it has its own
                    // decomposition and basic if not. Concepts never used as a child, or first
                    // used under a chapter, go into neither list and become activities when
                    // Estructura_Add reaches them.
                    if (CodH != null && !CodH.Codigo_Padre.Contains("#"))
                    {
                        if (CodP != null)
                        {
                            Auxiliares.Add(item.Key);
                        }
                        else
                        {
                            Basicos.Add(item.Key);
                        }
                    }
                }
                // Comprueba si hay auxiliares si es asi saca mensaje
                #region Comprueba si hay auxiliares
                if (Auxiliares.Count() > 0)
                {
                    // The warning lists at most eleven codes (i from 0 to 10), with summaries cut
                    // to 35 characters; with 15 auxiliaries it lists 11 and adds "And 4 more".
                    string messageauxs = "This BC3 project contains " + Auxiliares.Count() + " Auxiliary Costs:";
                    for (var i = 0; i < Auxiliares.Count(); i++)
                    {
                        var aux0 = Conceptos.FirstOrDefault(x => x.Key == Auxiliares[i]);
                        var comentario = aux0.Value.Resumen;
                        //Maximum lenght of comnets: 35
                        comentario = comentario.Substring(0, Math.Min(35, comentario.Length));
                        messageauxs += "\n    • " + Auxiliares[i] + "\t" + comentario;
                        if (i >= 10)
                        {
                            messageauxs += "\nAnd " + (Auxiliares.Count() - i - 1) + " more ...";
                            break;
                        }
                    }
                    messageauxs += "\n\nThese Auxiliary Prices will be transformed into Basic Prices and the text (AUXILIARY PRICE) will be added at the end of the Resource Name, removing their decomposition.";
                    MessageBox.Show(
                        messageauxs,
                        "Auxiliary Costs.",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
                #endregion

                //Activity Project Structure
                #region Activity Project Structure
                //Comprueba si no hay desccomposiciones
                if (Descomposiciones.Count == 0)
                {
                    // Without any decomposition there is no structure: every concept, chapters
                    // included, becomes a flat resource, no activity is created, and type "%" is
                    // stored as chapter "0".
                    foreach (var item in Conceptos)
                    {
                        var act = new Resource
                        {
                            ID = item.Key,
                            Unit = item.Value.Unidad,
                            Name = item.Value.Resumen,
                            CostByConsuption = item.Value.Precio != "" ? double.Parse(item.Value.Precio) : 0,
                            MaximunAvalability = 1,
                            Chapter = Conceptos[item.Key].Tipo == "%" ? "0" : Conceptos[item.Key].Tipo
                        };

                        Resources.Add(act.ID, act);
                    }
                }
                else
                {
                    string codebase;

                    // The root is the first parent containing '##', or else the parent of the
                    // first decomposition. Its TempId drops every '#', while the name, unit and
                    // text are looked up with the '#' kept.
                    if (Descomposiciones.Any(x => x.Codigo_Padre.Contains("##")))
                    {
                        codebase = Descomposiciones.First(x => x.Codigo_Padre.Contains("##")).Codigo_Padre;
                    }
                    else
                    {
                        codebase = Descomposiciones.First().Codigo_Padre;
                    }

                    NodoPadre = new ActivityNode
                    {
                        TempId = codebase.Replace("#", ""),
                        Name = Conceptos.ContainsKey(codebase) ? Conceptos[codebase].Resumen : "",
                        Unit = Conceptos.ContainsKey(codebase) ? Conceptos[codebase].Unidad : "",
                        Description = Textos.ContainsKey(codebase) ? Textos[codebase].Texto_Descriptivo : ""

                    };
                    Application.Current.Dispatcher.Invoke(
                       new Action(() =>
                       {
                           dp.agragar_linea("Creating Project Structure");
                       }),
                    DispatcherPriority.Render);

                    // The root is registered before recursion so that a child pointing back at it
                    // is not created again.
                    ActivitiesHash.Add(NodoPadre.TempId, NodoPadre);
                    Activities.Add(NodoPadre);

                    cont = 0;
                    // Structure progress is measured against the decompositions under chapters,
                    // while Estructura_Add counts new nodes, so the percentage is approximate.
                    totalitems = (from x in Descomposiciones where x.Codigo_Padre.Contains("#") == true select x).Count();

                    Estructura_Add(NodoPadre);


                    cont = 0;
                    totalitems = (from x in Activities where x.IsFinal == true select x).Count();
                    // Each activity flagged IsFinal gets its resources from its own decomposition
                    // lines.
                    foreach (var act in (from x in Activities where x.IsFinal == true select x))
                    {
                        // cont++ tests before incrementing, so the first report comes on the first
                        // activity and shows cont - 1 = 0 items done.
                        if (cont++ % 25 == 0)
                        {
                            Application.Current.Dispatcher.Invoke(
                                new Action(() =>
                                {
                                    string messageitems;
                                    if (totalitems > 0)
                                    {
                                        messageitems = (cont - 1).ToString("N0") + " items of " + totalitems.ToString("N0") + " Items\t(" + ((double)cont / (double)totalitems).ToString("P2") + ")";
                                    }
                                    else
                                    {
                                        messageitems = " processed " + (cont - 1).ToString("N0") + " items.";
                                    }

                                    dp.agragar_linea("Creating Unit Costs \t" + messageitems);

                                }),
                            DispatcherPriority.Render);
                        }
                        AñadeDescomposición(act);

                    }
                    // The currency resource costs 1 per unit, so an amount can be carried as its
                    // quantity; it is added to Resources only when it is first needed.
                    var mon = new Resource
                    {
                        ID = currency,
                        Unit = currency,
                        Name = "Currency in " + currency,
                        CostByConsuption = 1,
                        MaximunAvalability = 1000000,
                        Chapter = "0"
                    };

                    foreach (var item in (from x in Activities where x.IsFinal == true select x).ToList())
                    {
                        // A final activity with no resources but a positive concept price gets
                        // that price as a quantity of the currency resource: a price of 350
                        // becomes 350 units at a cost of 1 each.
                        if (item.Resources.Count == 0 && Conceptos.ContainsKey(item.TempId))
                        {
                            double.TryParse(Conceptos[item.TempId].Precio, out double totalcoste);
                            if (totalcoste > 0)
                            {
                                if (!Resources.ContainsKey(currency))
                                {
                                    Resources.Add(mon.ID, mon);
                                }
                                item.AddResource(Resources[currency], totalcoste, false);
                            }
                        }
                    }
                    // Quantities are copied only when at least one ~M record was stored.
                    if (Mediciones.Count > 0)
                    {
                        Mediciones_Add();
                    }
                }
                // When the structure holds only the root node, that node is flagged IsFinal so the
                // result still has one final activity.
                if (Activities.Count == 1) Activities.First().IsFinal = true;
                #endregion
            }
            catch (Exception ex)
            {
                // Errors from any phase end here. cont holds whatever the running phase had
                // counted, which is the record count while parsing. The collections built so far
                // are still returned, with IsError set.
                MessageBox.Show("Lanravio has encountered an error processing the BC3 budget."
                    + "\nFile:\t" + System.IO.Path.GetFileName(arhivo)
                    + "\nError line:\t" + cont.ToString()
                    + "\n" + ex.Message,
                    "Error Importing BC3 file",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                IsError = true;
            }
            // The dialog is closed on both the success path and the error path.
            dp.Close();
            // The static collections themselves are returned; the next import assigns new
            // instances instead of clearing them, so the returned references keep their contents.
            return new BC3LoadResult
            {
                Activities = Activities,
                Resources = Resources,
                Currency = currency,
                IsError = IsError,
            };
        }

        /// <summary>
        /// Builds the activity tree depth-first below a node. Each decomposition whose parent, with
        /// '#' removed, matches the node's TempId is handled: basic and auxiliary children become
        /// resources, and every other child becomes a child node that is recursed into at once. A
        /// code already in ActivitiesHash is not attached again, so a concept shared by several
        /// parents hangs only under the first one reached, and the recursion depth equals the depth
        /// of the tree.
        /// </summary>
        private static void Estructura_Add(ActivityNode NodoPadre)
        {
            foreach (var x in Descomposiciones.Where(x => x.Codigo_Padre.Replace("#", "") == NodoPadre.TempId))
            {
                if (Auxiliares.Contains(x.Codigo_Hijo) || Basicos.Contains(x.Codigo_Hijo))
                {
                    // Resource keys drop both '#' and '\'; a code with no Conceptos entry under
                    // that key is skipped.
                    var codebase = x.Codigo_Hijo.Replace("#", "").Replace(@"\", "");
                    if (!Resources.ContainsKey(codebase) && Conceptos.ContainsKey(codebase))
                    {
                        var recurso = new Resource
                        {
                            ID = codebase,
                            Unit = Conceptos[codebase].Unidad,
                            Name = Conceptos[codebase].Resumen,
                            CostByConsuption = Conceptos[codebase].Precio != "" ? double.Parse(Conceptos[codebase].Precio) : 0,
                            MaximunAvalability = 1,
                            Chapter = Conceptos[codebase].Tipo == "%" ? "0" : Conceptos[codebase].Tipo
                        };

                        if (Auxiliares.Contains(x.Codigo_Hijo))
                        {
                            // Auxiliary prices are kept as single resources at their concept
                            // price; the suffix marks them in the name.
                            recurso.Name += " (AUXILIAR PRICE)";
                        }
                        // Resources whose chapter appears in Variables.CapitulosJornadaTipo get
                        // Variables.JornadaRecursos as WorkByDay; all others get 1.
                        recurso.WorkByDay = Array.IndexOf(Variables.CapitulosJornadaTipo, recurso.Chapter) >= 0 ? Variables.JornadaRecursos : 1;

                        Resources.Add(codebase, recurso);
                    }
                }
                else
                {
                    // Only '#' is removed here, not '\'. Codes that already name a resource are
                    // not turned into activities.
                    var codebase = x.Codigo_Hijo.Replace("#", "");
                    if (codebase != "" && !Resources.ContainsKey(codebase))
                    {

                        // Name, unit and text are looked up with the child code as written in the
                        // decomposition, '#' included.
                        NodoHijo = new ActivityNode
                        {
                            TempId = codebase,
                            Unit = (Conceptos.ContainsKey(x.Codigo_Hijo) ? Conceptos[x.Codigo_Hijo].Unidad : ""),
                            Name = (Conceptos.ContainsKey(x.Codigo_Hijo) ? Conceptos[x.Codigo_Hijo].Resumen : ""),
                            Description = Textos.ContainsKey(x.Codigo_Hijo) ? Textos[x.Codigo_Hijo].Texto_Descriptivo : ""
                        };
                        // A node object is built on every visit, but only the first one for a code
                        // is registered, attached and expanded.
                        if (!ActivitiesHash.ContainsKey(codebase))
                        {
                            ActivitiesHash.Add(codebase, NodoHijo);
                            Activities.Add(NodoHijo);
                            cont++;
                            NodoPadre.AddChildren(NodoHijo);

                            // Here cont counts new nodes, and progress is shown every 10.
                            if (cont % 10 == 0)
                            {
                                Application.Current.Dispatcher.Invoke(
                                new Action(() =>
                                {
                                    string messageitems;
                                    if (totalitems > 0)
                                    {
                                        messageitems = cont.ToString("N0") + " items of " + totalitems.ToString("N0") + " Items\t(" + ((double)cont / (double)totalitems).ToString("P2") + ")";
                                    }
                                    else
                                    {
                                        messageitems = " processed " + cont.ToString("N0") + " items.";
                                    }
                                    dp.agragar_linea("Analyzing Project Structure: \t" + messageitems);
                                }),
                               DispatcherPriority.Render);
                            }
                            // Recursing before moving to the next sibling puts Activities in
                            // depth-first order.
                            Estructura_Add(NodoHijo);
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Attaches to one activity every concept listed under its code in the decompositions. A
        /// resource missing from Resources is created from Conceptos with the same chapter and
        /// WorkByDay rules as in Estructura_Add, children with no concept entry are skipped, and
        /// each attachment uses the decomposition's yield as its quantity.
        /// </summary>
        private static void AñadeDescomposición(Activity act)
        {
            Resource Res = null;
            foreach (var x in Descomposiciones.Where(x => x.Codigo_Padre.Replace("#", "") == act.TempId))
            {
                var codebase = x.Codigo_Hijo.Replace("#", "").Replace(@"\", "");
                if (!Resources.ContainsKey(codebase))
                {
                    if (!Conceptos.ContainsKey(codebase))
                    {
                        continue;
                    }
                    Res = new Resource
                    {
                        ID = codebase,
                        Unit = Conceptos[codebase].Unidad,
                        Name = Conceptos[codebase].Resumen,
                        CostByConsuption = Conceptos[codebase].Precio != "" ? double.Parse(Conceptos[codebase].Precio) : 0,
                        MaximunAvalability = 1,
                        Chapter = Conceptos[codebase].Tipo == "%" ? "0" : Conceptos[codebase].Tipo
                    };
                    Res.WorkByDay = Array.IndexOf(Variables.CapitulosJornadaTipo, Res.Chapter) >= 0 ? Variables.JornadaRecursos : 1;
                    Resources.Add(codebase, Res);
                }
                // An empty yield is stored back as "0" before parsing, so the resource is attached
                // with quantity 0; a non-numeric yield throws and is caught in Procesar_BC3.
                if (x.Rendimiento == null || x.Rendimiento == "") x.Rendimiento = "0";
                act.AddResource(Resources[codebase], double.Parse(x.Rendimiento), false);
            }
        }

        /// <summary>
        /// Copies the stored measurements of each IsFinal activity into its Quantities by matching
        /// the Mediciones key against the activity's TempId. Each measurement becomes one imported
        /// PropertyItemAssignment in the activity's unit. Medicion_Total is not copied, so the
        /// quantity is carried by repeats and dimensions alone.
        /// </summary>
        private static void Mediciones_Add()
        {
            // These local counters shadow the static cont and totalitems, which keep the values
            // the previous phase left.
            var cont = 0;
            var totalitems = (from x in Activities where x.IsFinal == true select x).Count();
            foreach (var act in (from x in Activities where x.IsFinal == true select x))
            {
                // The pre-increment puts the first report on the 25th activity, which shows 24
                // items done.
                if (++cont % 25 == 0)
                {
                    Application.Current.Dispatcher.Invoke(
                        new Action(() =>
                        {
                            string messageitems = "";
                            if (totalitems > 0)
                            {
                                messageitems = (cont - 1).ToString("N0") + " items of " + totalitems.ToString("N0") + " Items\t(" + ((double)cont / (double)totalitems).ToString("P2") + ")";
                            }
                            else
                            {
                                messageitems = " processed " + (cont - 1).ToString("N0") + " items.";
                            }

                            dp.agragar_linea("Adding Quantities \t" + messageitems);
                        }),
                    DispatcherPriority.Render);
                }
                // Mediciones has at most one entry per key, so this finds zero or one list.
                foreach (var actividadMediciones in Mediciones.Where(x => x.Key == act.TempId))
                {
                    for (int i = 0; i < actividadMediciones.Value.Count; i++)
                    {
                        // Largo maps to Length, Ancho to Width and Alto to Wide; the
                        // total-quantity entry from a '||' record arrives as one repeat with the
                        // total as its length.
                        act.Quantities.Add(new PropertyItemAssignment
                        {
                            ItemRepeats = actividadMediciones.Value[i].Partes,
                            Length = actividadMediciones.Value[i].Largo,
                            Width = actividadMediciones.Value[i].Ancho,
                            Wide = actividadMediciones.Value[i].Alto,
                            Name = actividadMediciones.Value[i].Comentario,
                            IsImportedQuantity = true,
                            Units = act.Unit
                        });
                    }
                }
            }
        }

        //TIPOS DE CONCEPTO
        public static string[] chapters = new string[]
        {
            Lanravio.Properties.Resources.Not_Classified,
            Lanravio.Properties.Resources.Workforce,
            Lanravio.Properties.Resources.Machinery_and_auxiliary_means,
            Lanravio.Properties.Resources.Materials,
            Lanravio.Properties.Resources.Chapter_4,
            Lanravio.Properties.Resources.Chapter_5,
            Lanravio.Properties.Resources.Chapter_6,
            Lanravio.Properties.Resources.Chapter_7,
            Lanravio.Properties.Resources.Chapter_8,
            Lanravio.Properties.Resources.Chapter_9,
            Lanravio.Properties.Resources.Chapter_10
        };

        /// <summary>
        /// One ~C concept, with every value kept as the raw text from the file; Precio is parsed
        /// only when a resource is built.
        /// </summary>
        class Concepto
        {

            public string Codigo { get; set; }  //Código del concepto
            public string Unidad { get; set; }  //Unidad de medida
            public string Resumen { get; set; } //Resúmen o nombre del concepto
            public string Precio { get; set; }  //Precio del concepto
            /// <summary>
            /// The ~C type field, "0" when absent or empty; it becomes the resource Chapter, with
            /// "%" stored as "0".
            /// </summary>
            public string Tipo { get; set; }

            public Concepto()
            {
            }
        }

        /// <summary>
        /// One parent-child link from a ~D record; codes keep their '#' and are compared only after
        /// it is removed.
        /// </summary>
        class Descomposición
        {
            public string Codigo_Padre { get; set; }    //Código padre
            public string Codigo_Hijo { get; set; }     //Código hijo
            public string Factor { get; set; }          //Factor de cantidad
            /// <summary>
            /// Yield text from the child's third sub-field; it is the quantity passed to
            /// AddResource, with an empty value turned into "0".
            /// </summary>
            public string Rendimiento { get; set; }     //Rendimiento

            public Descomposición()
            {
            }
        }

        /// <summary>
        /// Long text of one ~T record, used as the Description of activity nodes.
        /// </summary>
        class Texto
        {
            public string Codigo_Concepto { get; set; }
            public string Texto_Descriptivo { get; set; }

            public Texto()
            {
            }
        }

        /// <summary>
        /// One measurement line; only the child code, comment, parts, the three dimensions and the
        /// total are filled in.
        /// </summary>
        class Medicion
        {
            public string Codigo_Padre { get; set; }        // Código padre
            public string Codigo_Hijo { get; set; }         // Código hijo
            public string Posicion { get; set; }
            /// <summary>
            /// Kept as text: a computed product, a '|'-stripped field or "0". It is read back only
            /// for the zero check on inline lines.
            /// </summary>
            public string Medicion_Total { get; set; }      // Valor total de la medición
            public string Tipo { get; set; }                // Tipo de Medicion
            public string Comentario { get; set; }          // Comentario de la medición
            /// <summary>
            /// Repeats; a blank value counts as 0, and the value is copied to ItemRepeats.
            /// </summary>
            public double Partes { get; set; }              // Partes
            public double Largo { get; set; }               // Largo
            /// <summary>
            /// Filled from the sub-field after the length and copied to
            /// PropertyItemAssignment.Wide.
            /// </summary>
            public double Alto { get; set; }                // Alto / Altura ("High" in English)
            /// <summary>
            /// Filled from the last of the three dimension sub-fields and copied to Width.
            /// </summary>
            public double Ancho { get; set; }               // Ancho
            public Medicion()
            {

            }
        }
    }
}
