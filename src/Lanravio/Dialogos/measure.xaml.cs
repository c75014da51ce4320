/*
 * Holds the values for one measurement as plain settable properties: its order, three coordinates,
 * partial and accumulated lengths, and per-axis and projected areas, with no logic.
 */
namespace Lanravio.Dialogos
{
    public class Measure
    {
        public double Order { get; set; }
        public double PointX { get; set; }
        public double PointY { get; set; }
        public double PointZ { get; set; }
        public double Length_Partial { get; set; }
        public double Length_Acumulated { get; set; }
        public double AreaZ { get; set; }
        public double AreaX { get; set; }
        public double AreaY { get; set; }
        public double AreaProyected { get; set; }


        public Measure() {}
    }
}
