using System;
using System.Linq;

namespace MetaFOAM
{
    public readonly struct Vec3
    {
        public Vec3(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public static Vec3 operator +(Vec3 a, Vec3 b) => new Vec3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);

        public static Vec3 operator *(Vec3 a, double s) => new Vec3(a.X * s, a.Y * s, a.Z * s);
    }

    /// <summary>
    /// The frame of the outdoor domain: <see cref="YAxis"/> is the horizontal wind direction,
    /// <see cref="ZAxis"/> points up and <see cref="XAxis"/> = YAxis x ZAxis.
    /// </summary>
    public sealed class WindPlane
    {
        private readonly Vec3 _origin;

        public WindPlane(Vec3 origin, Vec3 windDirection)
        {
            _origin = origin;
            double length = Math.Sqrt(windDirection.X * windDirection.X + windDirection.Y * windDirection.Y);
            YAxis = new Vec3(windDirection.X / length, windDirection.Y / length, 0);
            ZAxis = new Vec3(0, 0, 1);
            XAxis = new Vec3(YAxis.Y, -YAxis.X, 0);
        }

        public Vec3 XAxis { get; }
        public Vec3 YAxis { get; }
        public Vec3 ZAxis { get; }

        public WindPlane WithOrigin(Vec3 origin) => new WindPlane(origin, YAxis);

        /// <summary>Plane coordinates of a world point.</summary>
        internal Vec3 ToPlane(Vec3 p)
        {
            Vec3 d = p + _origin * -1;
            return new Vec3(Dot(d, XAxis), Dot(d, YAxis), Dot(d, ZAxis));
        }

        /// <summary>World point of plane coordinates.</summary>
        internal Vec3 ToWorld(double x, double y, double z) => _origin + XAxis * x + YAxis * y + ZAxis * z;

        private static double Dot(Vec3 a, Vec3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    }

    public sealed class Extent
    {
        public Extent(double MinVal, double MaxVal)
        {
            Min = MinVal;
            Max = MaxVal;
        }

        public double Min { get; }
        public double Max { get; }
        public double Length => Max - Min;
    }

    /// <summary>A box aligned with a <see cref="WindPlane"/>; its extents are in plane coordinates.</summary>
    public sealed class OrientedBox
    {
        private readonly WindPlane _plane;

        public OrientedBox(WindPlane plane, Extent x, Extent y, Extent z)
        {
            _plane = plane;
            X = x;
            Y = y;
            Z = z;
        }

        public Extent X { get; }
        public Extent Y { get; }
        public Extent Z { get; }

        public Vec3 Center => _plane.ToWorld((X.Min + X.Max) / 2, (Y.Min + Y.Max) / 2, (Z.Min + Z.Max) / 2);

        public static OrientedBox FromPoints(WindPlane plane, Vec3[] points)
        {
            Vec3[] local = points.Select(plane.ToPlane).ToArray();
            return new OrientedBox(plane,
                new Extent(local.Min(p => p.X), local.Max(p => p.X)),
                new Extent(local.Min(p => p.Y), local.Max(p => p.Y)),
                new Extent(local.Min(p => p.Z), local.Max(p => p.Z)));
        }

        /// <summary>The box around a mesh's vertices; null for a mesh without vertices.</summary>
        public static OrientedBox? FromMesh(WindPlane plane, STLMesh mesh)
        {
            if (mesh.Vertices.Count == 0)
            {
                return null;
            }
            return FromPoints(plane, mesh.Vertices.Select(v => new Vec3(v[0], v[1], v[2])).ToArray());
        }

        /// <summary>The box grown by the paddings on both sides.</summary>
        public OrientedBox Inflated(double Xpad, double Ypad, double Zpad)
        {
            return new OrientedBox(_plane,
                new Extent(X.Min - Xpad, X.Max + Xpad),
                new Extent(Y.Min - Ypad, Y.Max + Ypad),
                new Extent(Z.Min - Zpad, Z.Max + Zpad));
        }

        /// <summary>
        /// The 8 corners in blockMesh order: 0 (xmin,ymin), 1 (xmax,ymin), 2 (xmax,ymax), 3 (xmin,ymax)
        /// at zmin, then 4-7 the same at zmax.
        /// </summary>
        public Vec3[] GetCorners()
        {
            Vec3[] corners = new Vec3[8];
            for (int i = 0; i < 8; i++)
            {
                int j = i % 4;
                corners[i] = _plane.ToWorld(j == 1 || j == 2 ? X.Max : X.Min, j >= 2 ? Y.Max : Y.Min, i >= 4 ? Z.Max : Z.Min);
            }
            return corners;
        }

        /// <summary>The box as a closed surface of 12 outward-facing triangles.</summary>
        public STLMesh ToMesh()
        {
            STLMesh mesh = new STLMesh();
            foreach (Vec3 c in GetCorners())
            {
                mesh.Vertices.Add(new[] { c.X, c.Y, c.Z });
            }
            int[][] faces =
            {
                new[] { 0, 3, 2 }, new[] { 0, 2, 1 }, new[] { 4, 5, 6 }, new[] { 4, 6, 7 },
                new[] { 0, 1, 5 }, new[] { 0, 5, 4 }, new[] { 1, 2, 6 }, new[] { 1, 6, 5 },
                new[] { 2, 3, 7 }, new[] { 2, 7, 6 }, new[] { 3, 0, 4 }, new[] { 3, 4, 7 }
            };
            mesh.Faces.AddRange(faces);
            return mesh;
        }
    }
}
