/*
 * Reads an S10 budget sheet into a tree of activity nodes under one root built from header cells.
 * Activity rows start at row 15, and each row's dotted code decides its parent. Each row gets a
 * quantity from column 13 and a cost from column 16, recorded as an amount of a single currency
 * resource. Once all rows are read, parent activities lose their quantities and resources.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClosedXML.Excel;
using Newtonsoft.Json;
using Lanravio.Dialogos;
using Smart.Paneles;

namespace Smart.Objetos
{
    /// <summary>
    /// Clase estática con las funciones necesarias para realizar la carga de datos de S10.
    /// </summary>
    public class Process_S10
    {
        /// <summary>
        /// Se valida si el archivo seleccionado tiene la estructura aceptada por Paneles para archivos S10.
        /// </summary>
        /// <param name="arhivo">Ubicación del archivo que se desea procesar.</param>
        /// <returns>
        /// Retorna un objeto que contiene la jerarquía de actividades (debe ser un sólo nodo parent) y 
        /// su diccionario de recursos.
        /// </returns>
        public static S10LoadResult Procesar_S10(string arhivo)
        {
            var Recursos = new Dictionary<string, Resource>();

            var Actividades = new List<ActivityNode>();
            var ActividadesTemp = new Dictionary<string, ActivityNode>();
            ActivityNode nuevaActividad;

            XLWorkbook excel = new XLWorkbook(arhivo);

            // A pseudo-resource named after Variables.DDBB_Currency with unit cost 1. An
            // activity's cost becomes an amount consumed of it, and it is the only entry in the
            // returned Resources.
            Resource Currency = new Resource
            {
                ID = Variables.DDBB_Currency,
                Unit = Variables.DDBB_Currency,
                Name = Variables.DDBB_Currency,
                CostByConsuption = 1,
                MaximunAvalability = 1,
                Chapter = "0"
            };
            Recursos.Add(Currency.ID, Currency);

            ActivityNode Root = new ActivityNode
            {
                TempId = excel.Worksheet(1).Cell(7, 4).GetString().Trim(),
                Name = excel.Worksheet(1).Cell(7, 4).GetString().Trim() + " - " + excel.Worksheet(1).Cell(11, 4).GetString().Trim(),
                Description = excel.Worksheet(1).Cell(7, 7).GetString().Trim(),
            };
            Actividades.Add(Root);
            ActividadesTemp.Add(Root.TempId, Root);

            // Before each activity, up to maxSearch rows that lack an id or a name are skipped.
            // With data at row 29 after blank rows 20 to 28, reading continues; blank rows 20 to
            // 29 end the loop.
            int startRow = 15;
            int maxSearch = 10;
            int i;

            while (true)
            {
                for (i = 0; i < maxSearch; i++)
                {
                    string Id = excel.Worksheet(1).Cell(startRow, 2).GetString().Trim();
                    string Name = excel.Worksheet(1).Cell(startRow, 6).GetString().Trim();

                    if (Id == "" || Name == "")
                    {
                        startRow++;
                        continue;
                    }
                    else
                    {
                        break;
                    }
                }

                if (i == maxSearch)
                {
                    break;
                }

                nuevaActividad = new ActivityNode
                {
                    TempId = excel.Worksheet(1).Cell(startRow, 2).GetString().Trim(),
                    Name = excel.Worksheet(1).Cell(startRow, 6).GetString().Trim(),
                    Description = "",
                    Unit = excel.Worksheet(1).Cell(startRow, 11).GetString().Trim(),
                };

                // Uso del TempId para emparentar elementos del S10: 01.01.01.001 es un hijo de 01.01.01.
                string[] TempIds = nuevaActividad.TempId.Split('.');
                string auxId = "";

                // Joins every segment except the last, so "02.03.004" gives "02.03" and a
                // one-segment code such as "01" gives an empty string.
                for (int j = 0; j < (TempIds.Length - 1); j++)
                {
                    auxId = auxId + TempIds[j] + ((j < (TempIds.Length - 2)) ? "." : "");
                }

                // The parent must come earlier in the sheet; a code whose prefix matches no
                // earlier row is attached to Root.
                ActivityNode Parent = Actividades.FirstOrDefault(x => x.TempId == auxId);

                if (Parent == null)
                {
                    Parent = Root;
                }

                // Crear cantidad para la actividad.
                excel.Worksheet(1).Cell(startRow, 13).TryGetValue(out double quantityValor);

                // TryGetValue leaves the quantity at 0 when the cell is not numeric, so such rows
                // get a zero length instead of failing.
                var Quantity = new CPropertyItem
                {
                    Name = "Total cantidad",
                    Units = nuevaActividad.Unit,
                    ItemRepeats = 1,
                    Length = quantityValor,
                    Width = 0,
                    Wide = 0,
                    IsEnabled = true
                };
                nuevaActividad.AddQuantity(Quantity, false, false);

                // Crear recurso Subcontrato para la actividad.
                excel.Worksheet(1).Cell(startRow, 16).TryGetValue(out double resourceValor);
                // The column 16 cost is read the same way, so a non-numeric cell gives an amount
                // of 0.
                nuevaActividad.AddResource(Currency, resourceValor, false);

                Actividades.Add(nuevaActividad);
                Parent.AddChildren(nuevaActividad);
                // Dictionary.Add throws on a repeated code, including one equal to the root's
                // TempId, which aborts the import.
                ActividadesTemp.Add(nuevaActividad.TempId, nuevaActividad);

                startRow++;
            }

            // Limpiar actividades padres de los recursos y de las cantidades.
            foreach (ActivityNode Activity in Actividades.Where(x => !x.IsFinal))
            {
                // This runs after every AddChildren call has been made. Only nodes whose IsFinal
                // is true keep their quantity and currency amount.
                Activity.Quantities.Clear();
                Activity.Resources.Clear();
            }

            excel.Dispose();
            return new S10LoadResult
            {
                Activities = Actividades,
                Resources = Recursos
            };
        }
    }

    public class S10LoadResult
    {
        public List<ActivityNode> Activities;
        public Dictionary<string, Resource> Resources;
    }
}
