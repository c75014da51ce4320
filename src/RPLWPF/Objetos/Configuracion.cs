using System;
using System.Xml.Serialization;

namespace RPLWPF.Objetos
{
    /// <summary>
    /// Variation range, current and best position, and slack for one element, identified by id.
    /// </summary>
    public sealed class Configuracion
    {
        public int variacion_minima;
        public int variacion_maxima;
        public int posicion_actual;
        public int mejor_posiscion;
        public int holgura;
        public int id;
        public Configuracion() { }
        /// <summary>
        /// Expects at least six comma-separated integers in ToString order. Otherwise int.Parse or
        /// the indexing throws.
        /// </summary>
        public Configuracion(string configuracion)
        {
            string[] elements = configuracion.Split(',');
            variacion_minima = int.Parse(elements[0]);
            variacion_maxima = int.Parse(elements[1]);
            posicion_actual = int.Parse(elements[2]);
            mejor_posiscion = int.Parse(elements[3]);
            holgura = int.Parse(elements[4]);
            id = int.Parse(elements[5]);
        }
        /// <summary>
        /// Vuelve a calcular la holgura de la tarea en función de variacion mínima y variación máximima.
        /// </summary>
        public void Recalcular_holgura() { holgura = variacion_maxima - variacion_minima; }
        /// <summary>
        /// Genera una cadena con el rango máximo y mínimo de variación para una colección de grupos.
        /// </summary>
        /// <param name="configuracion">Arreglo de tipo Configuracion que se desea representar.</param>
        /// <returns>Devuelve la cadena cin el formato (V1b:..:Vnb - V1e:...:Vne), donde V1b representa la variación mínima
        /// de la tarea 1 y V1e representa la variación máxima de la tarea 1.</returns>
        public static string Rango(Configuracion[] configuracion)
        {
            string begin = "", end = "";
            for (int i = 0; i < configuracion.Length; i++)
            {
                begin += ":" + configuracion[i].variacion_minima.ToString();
                end += ":" + configuracion[i].variacion_maxima.ToString();
            }
            // Substring(1) drops the leading colon. Minimums 1,3 and maximums 4,6 give "1:3 -
            // 4:6". An empty array throws here.
            return begin.Substring(1) + " - " + end.Substring(1);
        }
        /// <summary>
        /// Devuelve la cadena que representa los datos de variacion de la tarea.
        /// </summary>
        /// <returns>La cadena en el formato (variación mínima, variación máxima, posición actual, mejor
        /// posición, holgura, id).</returns>
        public override string ToString()
        {
            // Output is read back by Configuracion(string).
            return variacion_minima.ToString() + "," + variacion_maxima.ToString() + "," + posicion_actual.ToString() + "," + mejor_posiscion.ToString()
                + "," + holgura.ToString() + "," + id.ToString();
        }
    }
}
