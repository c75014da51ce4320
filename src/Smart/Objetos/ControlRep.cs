/*
 * Listing data for a saved control: file path, name, cost, date and id. LoadControl updates its
 * Date.
 */
using System;

namespace Smart.Objetos
{
    public sealed class ControlRep
    {
        public String FilePath { get; set; }
        public String Name { get; set; }
        public double ActualCost { get; set; }
        public DateTime Date { get; set; }
        public int GlobalId;

        public ControlRep()
        {
        }
    }
}
