// Stand-in for HelixToolkit.Wpf: a plain viewport control that holds its visuals, lights and camera
// mode, the visual classes the program tests for, a few named materials, a plane, and the plain
// geometry the program calls (Point3D.DistanceTo, Polygon3D.IsPlanar).
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    /// <summary>A WPF Viewport3D in a control, with a light group and a perspective/orthographic switch.</summary>
    public class HelixViewport3D : ContentControl
    {
        private readonly Viewport3D viewport = new Viewport3D();

        public HelixViewport3D()
        {
            Lights = new Model3DGroup();
            viewport.Children.Add(new ModelVisual3D { Content = Lights });
            viewport.Camera = new PerspectiveCamera();
            Content = viewport;
        }

        public Visual3DCollection Children => viewport.Children;

        public Model3DGroup Lights { get; }

        public ProjectionCamera Camera => (ProjectionCamera)viewport.Camera;

        /// <summary>Switches the camera between orthographic and perspective, keeping its position and direction.</summary>
        public bool Orthographic
        {
            get => viewport.Camera is OrthographicCamera;
            set
            {
                if (value == Orthographic) return;
                var old = Camera;
                ProjectionCamera cam = value ? (ProjectionCamera)new OrthographicCamera() : new PerspectiveCamera();
                cam.Position = old.Position;
                cam.LookDirection = old.LookDirection;
                cam.UpDirection = old.UpDirection;
                viewport.Camera = cam;
            }
        }
    }

    /// <summary>A plane through a point, with its normal.</summary>
    public class Plane3D
    {
        public Plane3D(Point3D position, Vector3D normal)
        {
            Position = position;
            Normal = normal;
        }

        public Point3D Position { get; }
        public Vector3D Normal { get; }
    }

    public class MeshVisual3D : ModelVisual3D { }

    public class LinesVisual3D : ModelVisual3D { }

    public class PointsVisual3D : ModelVisual3D { }

    /// <summary>Named materials.</summary>
    public static class Materials
    {
        public static readonly Material Red = new DiffuseMaterial(Brushes.Red);
        public static readonly Material Orange = new DiffuseMaterial(Brushes.Orange);
        public static readonly Material Rainbow = new DiffuseMaterial(new LinearGradientBrush(new GradientStopCollection
        {
            new GradientStop(Colors.Red, 0), new GradientStop(Colors.Orange, 0.2), new GradientStop(Colors.Yellow, 0.4),
            new GradientStop(Colors.Green, 0.6), new GradientStop(Colors.Blue, 0.8), new GradientStop(Colors.Violet, 1)
        }, 0));
    }

    public static class Point3DExtensions
    {
        /// <summary>Euclidean distance between two points.</summary>
        public static double DistanceTo(this Point3D p1, Point3D p2) => (p2 - p1).Length;
    }

    /// <summary>A polygon in space.</summary>
    public class Polygon3D
    {
        public IList<Point3D> Points { get; } = new List<Point3D>();

        /// <summary>
        /// True when every point lies in one plane, within a millionth of the polygon's size. The plane
        /// normal is taken by Newell's method, or from the first non-collinear triple when that sums to
        /// zero; collinear or coincident points count as planar.
        /// </summary>
        public bool IsPlanar()
        {
            if (Points.Count < 4) return true;
            var normal = new Vector3D();
            double size = 0;
            for (int i = 0; i < Points.Count; i++)
            {
                Point3D a = Points[i], b = Points[(i + 1) % Points.Count];
                normal.X += (a.Y - b.Y) * (a.Z + b.Z);
                normal.Y += (a.Z - b.Z) * (a.X + b.X);
                normal.Z += (a.X - b.X) * (a.Y + b.Y);
                size = Math.Max(size, (a - Points[0]).Length);
            }
            for (int i = 2; normal.Length == 0 && i < Points.Count; i++)
                normal = Vector3D.CrossProduct(Points[1] - Points[0], Points[i] - Points[0]);
            if (normal.Length == 0 || size == 0) return true;
            normal.Normalize();
            foreach (var p in Points)
                if (Math.Abs(Vector3D.DotProduct(p - Points[0], normal)) > 1e-6 * size) return false;
            return true;
        }
    }
}
