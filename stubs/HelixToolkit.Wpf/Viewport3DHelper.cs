// Stand-in for HelixToolkit.Wpf's Viewport3DHelper, Ray3D and Matrix3D extension: hit tests and
// camera rays in a Viewport3D with a perspective camera.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    public static class Viewport3DHelper
    {
        public class HitResult
        {
            public Model3D Model { get; set; }
            public Vector3D Normal { get; set; }
            public double Distance { get; set; }
        }

        /// <summary>
        /// The models under the point, nearest first, with the normal of the triangle hit.
        /// </summary>
        public static IList<HitResult> FindHits(Viewport3D viewport, Point position)
        {
            var hits = new List<HitResult>();
            VisualTreeHelper.HitTest(viewport, null, result =>
            {
                if (result is RayMeshGeometry3DHitTestResult hit)
                {
                    var p = hit.MeshHit.Positions;
                    var normal = Vector3D.CrossProduct(p[hit.VertexIndex2] - p[hit.VertexIndex1], p[hit.VertexIndex3] - p[hit.VertexIndex1]);
                    normal.Normalize();
                    hits.Add(new HitResult { Model = hit.ModelHit, Normal = normal, Distance = hit.DistanceToRayOrigin });
                }
                return HitTestResultBehavior.Continue;
            }, new PointHitTestParameters(position));
            return hits.OrderBy(h => h.Distance).ToList();
        }

        /// <summary>
        /// The ray from the perspective camera through the point, or null without one.
        /// </summary>
        public static Ray3D Point2DtoRay3D(Viewport3D viewport, Point position)
        {
            double w = viewport.ActualWidth, h = viewport.ActualHeight;
            if (!(viewport.Camera is PerspectiveCamera camera) || w <= 0 || h <= 0) return null;
            var forward = camera.LookDirection;
            forward.Normalize();
            var right = Vector3D.CrossProduct(forward, camera.UpDirection);
            right.Normalize();
            var up = Vector3D.CrossProduct(right, forward);
            double halfWidth = Math.Tan(camera.FieldOfView * Math.PI / 360);
            double halfHeight = halfWidth * h / w;
            var direction = forward + right * (2 * position.X / w - 1) * halfWidth + up * (1 - 2 * position.Y / h) * halfHeight;
            return new Ray3D(camera.Position, direction);
        }
    }

    public class Ray3D
    {
        public Ray3D(Point3D origin, Vector3D direction)
        {
            Origin = origin;
            Direction = direction;
        }

        public Point3D Origin { get; }
        public Vector3D Direction { get; }

        /// <summary>
        /// Where the ray's line meets the plane, or null when it runs parallel to it.
        /// </summary>
        public Point3D? PlaneIntersection(Point3D position, Vector3D normal)
        {
            double d = Vector3D.DotProduct(Direction, normal);
            if (Math.Abs(d) < 1e-12) return null;
            return Origin + Direction * (Vector3D.DotProduct(position - Origin, normal) / d);
        }
    }

    public static class Matrix3DExtensions
    {
        /// <summary>
        /// The 16 values row by row: M11 … M14, M21 …, OffsetX, OffsetY, OffsetZ, M44.
        /// </summary>
        public static double[] ToArray(this Matrix3D m)
        {
            return new[]
            {
                m.M11, m.M12, m.M13, m.M14,
                m.M21, m.M22, m.M23, m.M24,
                m.M31, m.M32, m.M33, m.M34,
                m.OffsetX, m.OffsetY, m.OffsetZ, m.M44
            };
        }
    }
}
