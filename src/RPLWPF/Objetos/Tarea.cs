/*
 * Holds one scheduled task and the scheduling math over an array of them. Leer_archivo builds the
 * array from a fixed-width text file and leaves start and finish values at zero.
 * Configuracion_inicial then fills those values in place with a forward pass, a backward pass, a
 * slack calculation and a predecessor lookup, and returns the plan length. ToString and the string
 * constructor turn a task into one comma-separated line and back, so a computed task can be stored
 * and restored. Successor indices are 0-based positions in the same array, and both passes rely on
 * every successor sitting at a higher index than its task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace RPLWPF.Objetos
{
    public sealed class Tarea
    {
        public int inicio_fw;
        public int inicio_bw;
        public int fin_fw;
        public int fin_bw;
        public int holgura;
        public int duracion;
        /// <summary>
        /// Indices of successor tasks in the task array; Leer_archivo makes them 0-based by
        /// subtracting one from the file's numbers.
        /// </summary>
        public int[] sucesores;
        /// <summary>
        /// Per-resource usage, one entry per resource column of the file.
        /// </summary>
        public int[] recursos;
        public int holgura_libre;
        public string nombre;
        /// <summary>
        /// Filled by Configuracion_inicial or read back by the string constructor; it stays null
        /// otherwise, and ToString then writes no eleventh field.
        /// </summary>
        public int[] precesores;
        public Tarea()
        {
            inicio_fw = 0;
            inicio_bw = 0;
            fin_fw = 0;
            fin_bw = 0;
            holgura = 0;
            duracion = 0;
            sucesores = null;
            recursos = null;
            nombre = "";
        }
        public Tarea(int duracion, int inicio_fw, int inicio_bw, int fin_fw, int fin_bw, int holgura, int[] sucesores, int[] recursos,int holgura_libre,string nombre)
        {
            this.duracion = duracion;
            this.inicio_fw = inicio_fw;
            this.inicio_bw = inicio_bw;
            this.fin_fw = fin_fw;
            this.fin_bw = fin_bw;
            this.holgura = holgura;
            this.sucesores = sucesores;
            this.recursos = recursos;
            this.holgura_libre = holgura_libre;
            this.nombre = nombre;
        }
        /// <summary>
        /// Parses the line written by ToString: ten fields, plus an eleventh with predecessors when
        /// present. nombre cannot contain a comma, since the line is split on commas.
        /// </summary>
        public Tarea(string tarea)
        {
            string[] elements = tarea.Split(',');
            inicio_fw = int.Parse(elements[0]);
            inicio_bw = int.Parse(elements[1]);
            fin_fw = int.Parse(elements[2]);
            fin_bw = int.Parse(elements[3]);
            holgura = int.Parse(elements[4]);
            duracion = int.Parse(elements[5]);
            string[] conjuntos = elements[6].Split('-');
            // An empty field splits into one empty string, so taking the smaller of piece count
            // and text length gives 0 and skips int.Parse on an empty string; for "3-5" it gives
            // min(2,3)=2.
            sucesores = new int[Math.Min(conjuntos.Length, elements[6].Length)];
            for (int i = 0; i < sucesores.Length; i++)
            {
                sucesores[i] = int.Parse(conjuntos[i]);
            }
            conjuntos = elements[7].Split('-');
            recursos = new int[Math.Min(conjuntos.Length, elements[7].Length)];
            for (int i = 0; i < recursos.Length; i++)
            {
                recursos[i] = int.Parse(conjuntos[i]);
            }
            holgura_libre = int.Parse(elements[8]);
            nombre = (elements[9]);
            if (elements.Length > 10)
            {
                conjuntos = elements[10].Split('-');
                precesores = new int[Math.Min(conjuntos.Length, elements[10].Length)];
                for (int i = 0; i < precesores.Length; i++)
                {
                    precesores[i] = int.Parse(conjuntos[i]);
                }
            }
        }
        /// <summary>
        /// Every number in the file occupies 8 characters. The first line holds task count and
        /// resource count, the second holds one limit per resource, and then there is one line per
        /// task.
        /// </summary>
        public static Tarea[] Leer_archivo(string nombre_archivo)
        {
            Tarea[] tareas = null;
            using (StreamReader sr = new StreamReader(nombre_archivo))
            {
                string linea;
                linea = sr.ReadLine();
                tareas = new Tarea[int.Parse(linea.Substring(0, 8).TrimEnd())];
                int[] cantidad_limite_recursos = new int[int.Parse(linea.Substring(8, 8).TrimEnd())];
                linea = sr.ReadLine();
                for (int i = 0; i < cantidad_limite_recursos.Length; i++)
                {
                    cantidad_limite_recursos[i] = int.Parse(linea.Substring(i * 8, 8).TrimEnd());
                }
                for (int i = 0; i < tareas.Length; i++)
                {
                    linea = sr.ReadLine();
                    Tarea tarea = new Tarea();

                    tarea.duracion = int.Parse(linea.Substring(0, 8).TrimEnd());
                    tarea.recursos = new int[cantidad_limite_recursos.Length];
                    int pos;
                    // Every task gets the file's name after the last backslash as its nombre.
                    tarea.nombre = nombre_archivo.Substring(nombre_archivo.LastIndexOf("\\") + 1);
                    for (pos = 1; pos <= cantidad_limite_recursos.Length; pos++)
                    {
                        tarea.recursos[pos - 1] = int.Parse(linea.Substring(pos * 8, 8).TrimEnd());
                    }
                    // After the resource loop pos equals R+1, the successor-count column, and the
                    // post-increment moves pos to the first successor. With R=2: resources sit in
                    // columns 1 and 2, the count in column 3, and successors start at column 4,
                    // stored at index pos-4.
                    tarea.sucesores = new int[int.Parse(linea.Substring((pos++) * 8, 8).TrimEnd())];
                    for (; (pos - cantidad_limite_recursos.Length - 2) < tarea.sucesores.Length; pos++)
                    {
                        // Subtracting 1 turns the file's 1-based task numbers into array indices,
                        // so a 3 in the file points at tareas[2].
                        tarea.sucesores[pos - cantidad_limite_recursos.Length - 2] = int.Parse(linea.Substring(pos * 8, 8).TrimEnd()) - 1;
                    }
                    tareas[i] = tarea;
                }
            }
            return tareas;
        }
        /// <summary>
        /// The forward pass only raises inicio_fw through Math.Max, so it expects starts at 0, as
        /// Leer_archivo leaves them.
        /// </summary>
        public static int Configuracion_inicial(Tarea[] tareas)
        {
            int fin_plan = 0;
            for (int i = 0; i < tareas.Length; i++)
            {
                tareas[i].fin_fw = tareas[i].inicio_fw + tareas[i].duracion;
                for (int j = 0; j < tareas[i].sucesores.Length; j++)
                {
                    // Pushes this finish into each successor's start; the value is final only
                    // because successors are visited later in the loop.
                    tareas[tareas[i].sucesores[j]].inicio_fw = Math.Max(tareas[tareas[i].sucesores[j]].inicio_fw, tareas[i].fin_fw);
                }
                fin_plan = Math.Max(tareas[i].fin_fw, fin_plan);
            }
            tareas[tareas.Length - 1].fin_bw = fin_plan;
            for (int i = tareas.Length - 1; i >= 0; i--)
            {
                // Each task starts at the plan end and is pulled earlier by its successors'
                // inicio_bw, which are already computed because this loop runs from the end.
                tareas[i].fin_bw = fin_plan;
                for (int j = 0; j < tareas[i].sucesores.Length; j++)
                {
                    tareas[i].fin_bw = Math.Min(tareas[i].fin_bw, tareas[tareas[i].sucesores[j]].inicio_bw);
                }
                tareas[i].inicio_bw = tareas[i].fin_bw - tareas[i].duracion;
            }
            int sucesor;
            // The first and last entries are skipped and keep whatever holgura values they had.
            for (int i = 1; i < tareas.Length - 1; i++)
            {
                tareas[i].holgura = (tareas[i].inicio_bw - tareas[i].inicio_fw);
                sucesor = int.MaxValue;
                for (int j = 0; j < tareas[i].sucesores.Length; j++)
                {
                    sucesor = Math.Min(sucesor, tareas[tareas[i].sucesores[j]].inicio_fw);
                }
                // Earliest successor start minus own finish; for example, a finish of 5 with
                // successors starting at 7 and 9 gives 2. A task with no successors gets
                // int.MaxValue minus its finish.
                tareas[i].holgura_libre = sucesor - tareas[i].fin_fw;
            }
            List<int> predecesores;
            for (int i=tareas.Length-1; i>=0; i--)
            {
                predecesores = new List<int>(); 
                // Only lower indices are scanned, matching the ordering the passes assume.
                for (int j=0; j<i; j++)
                {
                    for (int k = 0; k < tareas[j].sucesores.Length; k++)
                    {
                        if (tareas[j].sucesores[k] == i) predecesores.Add(j);
                    }
                }
                tareas[i].precesores = predecesores.ToArray();
            }
            return fin_plan;
        }
        public override string ToString()
        {
            string texto = "";
            // Writes the fields in the order the string constructor reads them, with arrays joined
            // by '-'.
            texto += inicio_fw.ToString() + "," + inicio_bw.ToString() + "," + fin_fw.ToString() + "," + fin_bw.ToString() + "," + holgura.ToString() + "," + duracion.ToString() + "," + String.Join("-", sucesores) + "," + String.Join("-", recursos) +"," + holgura_libre.ToString() +","+nombre;
            if (precesores!=null)
            {
                texto += "," + string.Join("-", precesores);
            }
            return texto;
        }
    }
}
