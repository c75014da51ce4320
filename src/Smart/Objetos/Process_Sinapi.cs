using System;
using System.Collections.Generic;
using System.Globalization;
using ClosedXML.Excel;
using Newtonsoft.Json;
using Lanravio.Dialogos;
using Smart.Paneles;

namespace Smart.Objetos
{
    /// <summary>
    /// Clase estática con las funciones necesarias para realizar la carga de datos de Sinapi.
    /// </summary>
    public class Process_Sinapi
    {
        /// <summary>
        /// Se valida si el archivo seleccionado tiene la estructura aceptada por Paneles para archivos Sinapi.
        /// </summary>
        /// <param name="arhivo">Ubicación del archivo que se desea procesar.</param>
        /// <returns>
        /// Retorna un objeto que contiene la jerarquía de actividades (debe ser un sólo nodo parent) y 
        /// su diccionario de recursos.
        /// </returns>
        public static SinapiLoadResult Procesar_Sinapi(string arhivo)
        {
            // Una lista de los recursos consumidos en las actividades del presupuesto.
            var Recursos = new Dictionary<string, Resource>();

            // Lista de actividades que se obtiene del presupuesto.
            var Actividades = new List<ActivityNode>();
            // Every activity is top level here; no parent links are made.
            ActivityNode actividadNueva;

            // Diccionario de actividades que se utiliza para acelerar el procesamiento de las actividades del
            // presupuesto.
            var ActividadesTemp = new Dictionary<string, ActivityNode>();

            // Apuntador de recurso que se usa mientrás se procesan las actividades.
            Resource TempRecurso;

            XLWorkbook excel = new XLWorkbook(arhivo);
            string Id, currentId;
            // Sinapi numbers use a comma decimal separator, so they are parsed with the pt-BR
            // culture.
            CultureInfo BrasilCulture = new CultureInfo("pt-BR");

            // Actividades de primer nivel.
            int Row = 8;

            // Rows from 8 on are read until column A is empty.
            while (excel.Worksheet(1).Cell(Row, 1).GetString() != "")
            {
                actividadNueva = new ActivityNode
                {
                    TempId = excel.Worksheet(1).Cell(Row, 7).GetString(),
                    Name = excel.Worksheet(1).Cell(Row, 8).GetString(),
                    Description = excel.Worksheet(1).Cell(Row, 8).GetString(),
                    Unit = excel.Worksheet(1).Cell(Row, 9).GetString(),
                    Quantity = 0,
                };

                // Resource rows that follow repeat the activity code in column G; the first
                // different code starts the next activity.
                currentId = actividadNueva.TempId;
                Actividades.Add(actividadNueva);
                // A repeated activity code throws here, because Add refuses duplicate keys.
                ActividadesTemp.Add(actividadNueva.TempId, actividadNueva);

                // Cargar los recursos de la actividad CU.
                Row += 1;
                // The inner loop leaves Row on the next activity's first line, so the outer loop
                // does not advance Row itself.
                while (excel.Worksheet(1).Cell(Row, 7).GetString() == currentId)
                {
                    Id = excel.Worksheet(1).Cell(Row, 13).GetString();
                    // A resource is created once, from its first row; later rows reuse it and
                    // their price column is ignored.
                    if (!Recursos.ContainsKey(Id))
                    {
                        TempRecurso = new Resource
                        {
                            ID = Id,
                            Name = excel.Worksheet(1).Cell(Row, 14).GetString(),
                            Unit = excel.Worksheet(1).Cell(Row, 15).GetString(),
                            CostByConsuption = Double.Parse(excel.Worksheet(1).Cell(Row, 18).GetString(), BrasilCulture),
                            MaximunAvalability = 1,
                            WorkByDay = Variables.JornadaRecursos
                        };

                        var ResourceFamily = excel.Worksheet(1).Cell(Row, 24).GetString();
                        // Family "H" maps to chapter 1, "CHP"/"CHI" to chapter 2, and everything
                        // else to chapter 4.
                        if (ResourceFamily == "H")
                        {
                            TempRecurso.Chapter = "1";
                        }
                        else if (ResourceFamily == "CHP" || ResourceFamily == "CHI")
                        {
                            TempRecurso.Chapter = "2";
                        }
                        else
                        {
                            TempRecurso.Chapter = "4";
                        }

                        Recursos.Add(TempRecurso.ID, TempRecurso);
                    }
                    else
                    {
                        TempRecurso = Recursos[Id];
                    }

                    // Column Q is the amount consumed by this activity, distinct from the unit
                    // cost in column R.
                    double valor = Double.Parse(excel.Worksheet(1).Cell(Row, 17).GetString(), BrasilCulture);
                    actividadNueva.AddResource(TempRecurso, valor, false);

                    Row += 1;
                }
            }
            excel.Dispose();
            return new SinapiLoadResult
            {
                Activities = Actividades,
                Resources = Recursos
            };
        }
    }

    public class SinapiLoadResult
    {
        public List<ActivityNode> Activities;
        public Dictionary<string, Resource> Resources;
    }
}
