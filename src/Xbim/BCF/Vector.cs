using Newtonsoft.Json;
using System.Xml.Serialization;
using Xbim.BCF.XMLNodes;

namespace Xbim.BCF
{
	/// <summary>
	/// Keep the public parameterless constructor: XmlSerializer needs it to create instances.
	/// Coordinates then default to 0.
	/// </summary>
	public class Vector
	{
		public double X { get; set; }
		public double Y { get; set; }
		public double Z { get; set; }

        /// <summary>
        /// Create a new instance of a Vector object.
        /// </summary>
        public Vector()
        {
        }

        /// <summary>
        /// Create a new instance of a Vector object with the given coordinates.
        /// </summary>
        /// <param name="x">The X coordinate.</param>
        /// <param name="y">The Y coordinate.</param>
        /// <param name="z">The Z coordinate.</param>
        public Vector(double x,double y,double z)
        {
            X = x;
            Y = y;
            Z = z;
        }
	}
}
