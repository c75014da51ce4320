// Stand-in for Xbim.Common (entity and model contracts, model factors), Xbim.Common.Step21 and
// Xbim.Common.Geometry (points, vectors, matrices, boxes, the geometry store contracts).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Xbim.Common
{
    public delegate void ReportProgressDelegate(int percentProgress, object userState);

    /// <summary>An entity of a model, identified by its label within that model.</summary>
    public interface IPersistEntity
    {
        int EntityLabel { get; }
        IModel Model { get; }
    }

    /// <summary>
    /// Common base of the entity classes. The store makes one object per instance of a type it has
    /// a class for, keeps the instance's attribute values in schema order (references resolved to
    /// entities, typed values as values) and builds the inverse relations once all are read.
    /// </summary>
    public abstract class PersistEntity : IPersistEntity
    {
        public int EntityLabel { get; internal set; }
        public IModel Model { get; internal set; }

        internal object[] Attributes = new object[0];

        internal object Attr(int index) => index < Attributes.Length ? Attributes[index] : null;

        internal string Text(int index) => Attr(index) as string;

        /// <summary>The number at an attribute (a real, an integer or a typed number), or null.</summary>
        internal double? Number(int index) => Xbim.IO.Step21.StepValue.ToDouble(Attr(index));

        internal string EnumName(int index) => (Attr(index) as Xbim.IO.Step21.StepEnum)?.Name;

        internal T Ref<T>(int index) where T : class => Attr(index) as T;

        /// <summary>The items of a list attribute that are of type T (unread types are left out).</summary>
        internal IEnumerable<T> Refs<T>(int index) where T : class =>
            (Attr(index) as List<object>)?.OfType<T>() ?? Enumerable.Empty<T>();

        /// <summary>Adds this entity to the inverse lists of the entities it relates; relationships override it.</summary>
        internal virtual void Link() { }

        /// <summary>The entities shown below this one in the model tree (decomposition and containment).</summary>
        internal virtual IEnumerable<PersistEntity> TreeChildren => Enumerable.Empty<PersistEntity>();

        /// <summary>True for spatial structure elements, which the model tree shows as spatial nodes.</summary>
        internal virtual bool IsSpatial => false;
    }

    /// <summary>A unit that converts to its SI unit by a factor (the length unit gives the model factors).</summary>
    internal interface IUnitConversion
    {
        double SiFactor { get; }
    }

    /// <summary>Names, symbols and factors of the IFC SI units (IfcSIUnitName with an IfcSIPrefix).</summary>
    internal static class SiUnits
    {
        private static readonly Dictionary<string, (double Factor, string Symbol)> prefixes = new Dictionary<string, (double, string)>
        {
            ["EXA"] = (1e18, "E"), ["PETA"] = (1e15, "P"), ["TERA"] = (1e12, "T"), ["GIGA"] = (1e9, "G"),
            ["MEGA"] = (1e6, "M"), ["KILO"] = (1e3, "k"), ["HECTO"] = (1e2, "h"), ["DECA"] = (1e1, "da"),
            ["DECI"] = (1e-1, "d"), ["CENTI"] = (1e-2, "c"), ["MILLI"] = (1e-3, "m"), ["MICRO"] = (1e-6, "\u00b5"),
            ["NANO"] = (1e-9, "n"), ["PICO"] = (1e-12, "p"), ["FEMTO"] = (1e-15, "f"), ["ATTO"] = (1e-18, "a"),
        };

        private static readonly Dictionary<string, string> symbols = new Dictionary<string, string>
        {
            ["AMPERE"] = "A", ["BECQUEREL"] = "Bq", ["CANDELA"] = "cd", ["COULOMB"] = "C", ["CUBIC_METRE"] = "m\u00b3",
            ["DEGREE_CELSIUS"] = "\u00b0C", ["FARAD"] = "F", ["GRAM"] = "g", ["GRAY"] = "Gy", ["HENRY"] = "H", ["HERTZ"] = "Hz",
            ["JOULE"] = "J", ["KELVIN"] = "K", ["LUMEN"] = "lm", ["LUX"] = "lx", ["METRE"] = "m", ["MOLE"] = "mol",
            ["NEWTON"] = "N", ["OHM"] = "\u03a9", ["PASCAL"] = "Pa", ["RADIAN"] = "rad", ["SECOND"] = "s", ["SIEMENS"] = "S",
            ["SIEVERT"] = "Sv", ["SQUARE_METRE"] = "m\u00b2", ["STERADIAN"] = "sr", ["TESLA"] = "T", ["VOLT"] = "V",
            ["WATT"] = "W", ["WEBER"] = "Wb",
        };

        /// <summary>The factor to the unprefixed unit: MILLI METRE 0.001, MILLI SQUARE_METRE 1e-6.</summary>
        public static double Factor(string prefix, string name)
        {
            double f = prefix != null && prefixes.TryGetValue(prefix, out var p) ? p.Factor : 1;
            return name != null && name.StartsWith("SQUARE_") ? f * f : name != null && name.StartsWith("CUBIC_") ? f * f * f : f;
        }

        /// <summary>e.g. mm, m², kg.</summary>
        public static string Symbol(string prefix, string name) =>
            (prefix != null && prefixes.TryGetValue(prefix, out var p) ? p.Symbol : "") + (name != null && symbols.TryGetValue(name, out var s) ? s : name);

        /// <summary>e.g. MILLIMETRE, SQUARE_METRE, CUBIC_CENTIMETRE.</summary>
        public static string FullName(string prefix, string name)
        {
            if (name == null) return null;
            int i = name.StartsWith("SQUARE_") || name.StartsWith("CUBIC_") ? name.IndexOf('_') + 1 : 0;
            return name.Substring(0, i) + prefix + name.Substring(i);
        }
    }

    public interface IModel
    {
        IEnumerable<IPersistEntity> Instances { get; }
        Step21.XbimSchemaVersion SchemaVersion { get; }
        int UserDefinedId { get; set; }
        IModelFactors ModelFactors { get; }
        Geometry.IGeometryStore GeometryStore { get; }
    }

    public interface IModelFactors
    {
        double LengthToMetresConversionFactor { get; }
    }

    /// <summary>Unit and precision factors of a model.</summary>
    public class XbimModelFactors : IModelFactors
    {
        public XbimModelFactors(double lengthToMetresConversionFactor, double precision)
        {
            LengthToMetresConversionFactor = lengthToMetresConversionFactor;
            Precision = precision;
        }

        public double LengthToMetresConversionFactor { get; }

        /// <summary>One millimetre in model length units.</summary>
        public double OneMilliMeter => 0.001 / LengthToMetresConversionFactor;

        public double Precision { get; set; }

        /// <summary>Number of decimal places matching the precision, e.g. 5 for 1e-5.</summary>
        public int Rounding => (int)Math.Round(-Math.Log10(Precision));
    }
}

namespace Xbim.Common.Step21
{
    public enum XbimSchemaVersion
    {
        Ifc2X3,
        Ifc4,
        Ifc4x1,
    }
}

namespace Xbim.Common.Geometry
{
    public enum XbimGeometryRepresentationType
    {
        OpeningsAndAdditionsExcluded,
    }

    public enum XbimGeometryType : byte
    {
        PolyhedronBinary,
    }

    public struct XbimPoint3D
    {
        public XbimPoint3D(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    public struct XbimVector3D
    {
        public XbimVector3D(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

        /// <summary>The unit vector of the same direction (components are NaN for a zero vector).</summary>
        public XbimVector3D Normalized() => this * (1 / Length);

        public static XbimVector3D CrossProduct(XbimVector3D a, XbimVector3D b) =>
            new XbimVector3D(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

        public static double DotProduct(XbimVector3D a, XbimVector3D b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

        public static XbimVector3D operator +(XbimVector3D a, XbimVector3D b) => new XbimVector3D(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XbimVector3D operator -(XbimVector3D a, XbimVector3D b) => new XbimVector3D(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XbimVector3D operator *(XbimVector3D v, double f) => new XbimVector3D(v.X * f, v.Y * f, v.Z * f);
        public static XbimVector3D operator *(double f, XbimVector3D v) => v * f;
    }

    /// <summary>
    /// A 4x4 matrix for row vectors (a point is transformed as p * M), so the translation is in the
    /// last row, and a * b applies a first, then b.
    /// </summary>
    public struct XbimMatrix3D
    {
        private readonly double[] m; // row-major, 16 values; null means identity

        public XbimMatrix3D(double m11, double m12, double m13, double m14,
                            double m21, double m22, double m23, double m24,
                            double m31, double m32, double m33, double m34,
                            double offsetX, double offsetY, double offsetZ, double m44)
        {
            m = new[] { m11, m12, m13, m14, m21, m22, m23, m24, m31, m32, m33, m34, offsetX, offsetY, offsetZ, m44 };
        }

        public static XbimMatrix3D Identity => new XbimMatrix3D(1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1);

        private double this[int row, int col] => m == null ? (row == col ? 1 : 0) : m[row * 4 + col];

        public XbimVector3D Translation => new XbimVector3D(this[3, 0], this[3, 1], this[3, 2]);

        public XbimPoint3D Transform(XbimPoint3D p)
        {
            double x = p.X * this[0, 0] + p.Y * this[1, 0] + p.Z * this[2, 0] + this[3, 0];
            double y = p.X * this[0, 1] + p.Y * this[1, 1] + p.Z * this[2, 1] + this[3, 1];
            double z = p.X * this[0, 2] + p.Y * this[1, 2] + p.Z * this[2, 2] + this[3, 2];
            double w = p.X * this[0, 3] + p.Y * this[1, 3] + p.Z * this[2, 3] + this[3, 3];
            return w == 1 || w == 0 ? new XbimPoint3D(x, y, z) : new XbimPoint3D(x / w, y / w, z / w);
        }

        public static XbimMatrix3D operator *(XbimMatrix3D a, XbimMatrix3D b)
        {
            var r = new double[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    for (int k = 0; k < 4; k++)
                        r[i * 4 + j] += a[i, k] * b[k, j];
            return new XbimMatrix3D(r[0], r[1], r[2], r[3], r[4], r[5], r[6], r[7], r[8], r[9], r[10], r[11], r[12], r[13], r[14], r[15]);
        }
    }

    /// <summary>An axis-aligned box given by its corner of least coordinates and its sizes.</summary>
    public struct XbimRect3D
    {
        public XbimPoint3D Location { get; }
        public double SizeX { get; }
        public double SizeY { get; }
        public double SizeZ { get; }

        public XbimPoint3D Min => Location;
        public XbimPoint3D Max => new XbimPoint3D(Location.X + SizeX, Location.Y + SizeY, Location.Z + SizeZ);
        public double Volume => SizeX * SizeY * SizeZ;

        public XbimPoint3D Centroid() => new XbimPoint3D(Location.X + SizeX / 2, Location.Y + SizeY / 2, Location.Z + SizeZ / 2);
    }

    /// <summary>A placed shape of a product, as kept in a geometry store.</summary>
    public class XbimShapeInstance
    {
        public int InstanceLabel { get; }
        public int IfcProductLabel { get; }
        public short IfcTypeId { get; }
        public int ShapeGeometryLabel { get; }
        public XbimGeometryRepresentationType RepresentationType { get; }
        public XbimMatrix3D Transformation { get; }
        public XbimRect3D BoundingBox { get; }
    }

    public interface IXbimShapeGeometryData
    {
        byte Format { get; }
        byte[] ShapeData { get; }
    }

    public interface IGeometryStore : IDisposable
    {
        bool IsEmpty { get; }
        IGeometryStoreReader BeginRead();
    }

    public interface IGeometryStoreReader : IDisposable
    {
        IEnumerable<XbimShapeInstance> ShapeInstancesOfEntity(IPersistEntity entity);
        IXbimShapeGeometryData ShapeGeometry(int shapeGeometryLabel);
    }
}
