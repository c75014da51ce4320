using System;
using System.Collections.Generic;
using System.Data;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;

namespace Smart.Objetos
{
    public class Process_Otro_AMR
    {
        /// <summary>
        /// Procesa el archivo Excel de APUS y lo convierte en un proyecto de Lanravio
        /// </summary>
        /// <param name="arhivo"></param>
        /// <returns></returns>
        public static AMRLoadResult Procesar_AMR(string arhivo)
        {

            Dictionary<string, Resource> Resources = new Dictionary<string, Resource>();
            List<ActivityNode> Activities = new List<ActivityNode>();
            Dictionary<string, ActivityNode> ActivitiesHash = new Dictionary<string, ActivityNode>();
            ActivityNode act, Proy;
            ClosedXML.Excel.XLWorkbook wb = new ClosedXML.Excel.XLWorkbook(arhivo);
            
            string hoja = "APUS ORIGINALES";
            Resource res = new Resource();

            String Chapter = "";

            string ID;
            string Name;
            string Unit;
            double Consumption;
            double Cost;

            int fila = 1;

            //Proyecto
            string borderKey = "AMRClass";

            // The root key is "AMRClass", while the display name says "CPCClass".
            Proy = new ActivityNode()
            {
                TempId = borderKey,
                Name = "Sistema de Clasificación " + "CPCClass",
                Unit = "",
                Description = "AMRClass by Lanravio Project"
            };

            Activities.Add(Proy);
            ActivitiesHash.Add(Proy.TempId, Proy);

            //ADD Resources & Default Resources:
            res = new Resource()
            {
                ID = "%ADM",
                Name = "Administración",
                Unit = "",
                CostByConsuption = null,
                MaximunAvalability = null,
                WorkByDay = null
            };
            res.Chapter = "0";
            Resources.Add(res.ID, res);

            res = new Resource()
            {
                ID = "%IMP",
                Name = "Imprevistos",
                Unit = "",
                CostByConsuption = null,
                MaximunAvalability = null,
                WorkByDay = null
            };
            res.Chapter = "0";
            Resources.Add(res.ID, res);

            res = new Resource()
            {
                ID = "%UTI",
                Name = "Utilidad",
                Unit = "",
                CostByConsuption = null,
                MaximunAvalability = null,
                WorkByDay = null
            };
            res.Chapter = "0";
            Resources.Add(res.ID, res);

            string activityID;
            string precio;
            string itemID;
            int limit = 0;//esta variable se crea para evitar que un ciclo se quede infinito cuando no encuentre coincidencia de id
            // The outer loop ends when 101 rows pass without an "ITEM" cell, which is taken as the
            // end of the sheet.
            while (limit <=100)
            {
                limit = 0;
                //esta condicion lo que hace es buscar hasta que encuentre la primera actividad que en este caso es la celda del ITEM
                while (!wb.Worksheet(hoja).Cell(fila, 3).GetString().Contains("ITEM")&& limit++ <= 100)
                {                    
                    fila++;
                }
                if (limit>=100)
                {
                    break;
                }
                activityID = wb.Worksheet(hoja).Cell(fila, 4).GetString();//celda que contiene el item de la actividad
                
                precio = wb.Worksheet(hoja).Cell(fila, 6).GetString();
                
                //Este ciclo permite bajar por las celdas hasta la que contiene el nombre o descripción de la actividad
                for (; !wb.Worksheet(hoja).Cell(fila, 3).GetString().Contains("DESCRIPCIÓN"); fila++) ;
                
                itemID = wb.Worksheet(hoja).Cell(fila, 4).GetString();//celda que contiene el nombre o descripción de la actividad

                // Una vez encontrada la actividad, ahora la empezaremos a añadir con respecto a la estructura del proyecto de Lanravio
                string[] IDsplited = activityID.Split('.');
                string ID_aux_Chapter = "";

                ActivityNode ChapterTemp = Proy;
                
                //esta condicion permite añadir cada nivel de manera jerarquica empezando por el proyecto y hasta tener la actividad
                for (int i = 0; i < IDsplited.Length - 1; i++)
                {
                    ID_aux_Chapter += IDsplited[i];
                    if (!ActivitiesHash.ContainsKey(ID_aux_Chapter))
                    {
                        ActivityNode aux = new ActivityNode()
                        {
                            TempId = ID_aux_Chapter,
                            Name = "Chapter " + ID_aux_Chapter,
                            Unit = ""
                        };

                        Activities.Add(aux);
                        ActivitiesHash.Add(aux.TempId, aux);

                        ChapterTemp.AddChildren(aux);
                    }                    
                    ChapterTemp = ActivitiesHash[ID_aux_Chapter];
                    if (i < IDsplited.Length - 2)
                    {
                        ID_aux_Chapter += ".";
                    }
                }
                // The column-6 value of the ITEM row goes into Unit, not into a cost.
                act = new ActivityNode()
                {
                    TempId = activityID,
                    Name = itemID.ToLower(CultureInfo.CurrentCulture),
                    Unit = precio,
                    Description = itemID.ToLower(CultureInfo.CurrentCulture)
                };
                if (!ActivitiesHash.ContainsKey(activityID))
                {
                    Activities.Add(act);
                    ActivitiesHash.Add(act.TempId, act);
                }
                // An ID with no dot leaves ID_aux_Chapter empty, so the activity hangs from the project.
                ChapterTemp = ID_aux_Chapter == "" ? Proy : ActivitiesHash[ID_aux_Chapter];
                ChapterTemp.AddChildren(act);
            
                //En este apartado es donde se le añaden los recursos a cada actividad
                //los primeros recursos se agregan por defecto con un consumo definido                
                ActivityResource ARes = new ActivityResource(Resources["%ADM"], 0.2681);
                act.Resources.Add(ARes);
                ARes = new ActivityResource(Resources["%IMP"], 0.01);
                act.Resources.Add(ARes);
                ARes = new ActivityResource(Resources["%UTI"], 0.04);
                act.Resources.Add(ARes);

                //El resto de los recursos se le agregan depende de la tabla que tiene cada ITEM, establezco que cuando se le añaden cosas a la hoja sean I.EQUIPO, 
                //II.MATERIALES, III.TRANSPORTES Y IV. MANO DE OBRA
                bool itera = false;
                bool ultimoRecurso = false;
                // Sections are read until the labour section. The section title sets the chapter
                // of resources created below it. This loop has no row limit either.
                while (!ultimoRecurso)
                {
                    //Condiciones para lograr capturar donde esta el tipo de recurso que va a continuación
                    while (!itera)
                    {
                        switch (wb.Worksheet(hoja).Cell(fila, 3).GetString())
                        {
                            case "I. EQUIPO":
                                Chapter = "2";
                                itera = true;
                                break;
                            case "II. MATERIALES":
                                Chapter = "3";
                                itera = true;
                                break;
                            case "III. TRANSPORTES":
                                Chapter = "4";
                                itera = true;
                                break;
                            case "IV. MANO DE OBRA":
                                Chapter = "1";
                                itera = true;
                                //ya que entro en el ultimo considero que es el ultimo recurso y termino el ciclo
                                ultimoRecurso = true;
                                break;
                            default:
                                break;
                        }

                        fila++;
                    }//fin while
                    if (itera)
                    {
                        itera = false;
                    }
                    fila++;
                    //Limitan la lectura de los recursos hasta el que no tenga unidad
                    while (wb.Worksheet(hoja).Cell(fila, 2).GetString() != "")
                    {
                        ID = wb.Worksheet(hoja).Cell(fila, 2).GetString().ToLower();
                        Name = wb.Worksheet(hoja).Cell(fila, 3).GetString().ToLower(CultureInfo.CurrentCulture);
                        Unit = wb.Worksheet(hoja).Cell(fila, 4).GetString();
                        // Cells that fail to parse leave the value at 0.
                        double.TryParse(wb.Worksheet(hoja).Cell(fila, 6).GetString(), out Cost);
                        double.TryParse(wb.Worksheet(hoja).Cell(fila, 5).GetString(), out Consumption);

                        // A percentage row becomes a separate resource with a "mo%" prefix and
                        // zero cost. For "herr" with unit "%MO", the ID is "mo%herr".
                        if (Unit.Contains("%"))
                        {
                            ID = "mo%" + ID;
                            Cost = 0;
                        }

                        // A resource is created once, and its first cost and chapter win. Later
                        // rows only add consumption.
                        if (!Resources.ContainsKey(ID))
                        {
                            res = new Resource()
                            {
                                ID = ID,
                                Name = Name,
                                Unit = Unit,
                                CostByConsuption = Cost
                            };
                            res.Chapter = Chapter;
                            Resources.Add(res.ID, res);
                        }
                        res = Resources[ID];
                        ARes = new ActivityResource(res, Consumption);

                        //condicion para observar que no se repitan los ID de recursos y si se repiten que se les de el consumo correcto
                        bool iitera = false;
                        // If a code repeats within one activity, the consumptions are added. For 2
                        // and 3, the result is 5.
                        foreach (ActivityResource actRes in act.Resources)
                        {
                            if (actRes.Resource.ID == res.ID)
                            {
                                actRes.consuption += Consumption;
                                iitera = true;
                                break;
                            }
                        }
                        if (!iitera)
                        {
                            act.Resources.Add(ARes);
                        }

                        fila++;
                    }//fin while
                }
            }
            wb.Dispose();

            return new AMRLoadResult
            {
                Activities = Activities,
                Resources = Resources
            };
        }

    }
}
