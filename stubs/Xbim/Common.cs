// Stand-in for Xbim.Common (entity and model contracts, model factors), Xbim.Common.Step21 and
// Xbim.Common.Geometry (points, vectors, matrices, boxes, the geometry store contracts).
using System;
using System.Collections.Generic;

namespace Xbim.Common
{
    public delegate void ReportProgressDelegate(int percentProgress, object userState);

    /// <summary>An entity of a model, identified by its label within that model.</summary>
    public interface IPersistEntity
    {
        int EntityLabel { get; }
        IModel Model { get; }
    }

    /// <summary>Common base of the stand-in entity classes; no entity is ever made by this stand-in.</summary>
    public abstract class PersistEntity : IPersistEntity
    {
        public int EntityLabel { get; }
        public IModel Model { get; }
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
