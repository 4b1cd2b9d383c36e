// Stand-in for the CAD kernel's geometry values: points, vectors, directions, frames, affine matrices, boxes, line curves.
using System;
using System.Linq;

namespace SpaceClaim.Api.V16.Geometry
{
    public struct Vector
    {
        public Vector(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public double Magnitude => Math.Sqrt(X * X + Y * Y + Z * Z);

        public static Vector Create(double x, double y, double z) => new Vector(x, y, z);
        public static Vector operator +(Vector a, Vector b) => new Vector(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector operator -(Vector a, Vector b) => new Vector(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector operator -(Vector a) => new Vector(-a.X, -a.Y, -a.Z);
        public static Vector operator *(double s, Vector a) => new Vector(s * a.X, s * a.Y, s * a.Z);
        public static Vector Cross(Vector a, Vector b) => new Vector(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        public Direction Direction => Direction.Create(X, Y, Z);
    }

    // default(Point) is the origin.
    public struct Point
    {
        public Point(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public Vector Vector => new Vector(X, Y, Z);
        public static Point Origin => default(Point);

        public static Point Create(double x, double y, double z) => new Point(x, y, z);
        public static Vector operator -(Point a, Point b) => new Vector(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point operator +(Point a, Vector b) => new Point(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    }

    public struct Direction
    {
        private Direction(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public Vector UnitVector => new Vector(X, Y, Z);
        public static Direction DirX => new Direction(1, 0, 0);
        public static Direction DirY => new Direction(0, 1, 0);
        public static Direction DirZ => new Direction(0, 0, 1);

        public static Direction Create(double x, double y, double z)
        {
            var length = Math.Sqrt(x * x + y * y + z * z);
            if (length < 1e-12)
            {
                throw new ArgumentException("A direction needs a non-zero vector.");
            }

            return new Direction(x / length, y / length, z / length);
        }

        public static Direction operator -(Direction a) => new Direction(-a.X, -a.Y, -a.Z);
        public static Direction Cross(Direction a, Direction b) => Vector.Cross(a.UnitVector, b.UnitVector).Direction;
    }

    public struct Frame
    {
        private Frame(Point origin, Direction dirX, Direction dirY)
        {
            Origin = origin;
            DirX = dirX;
            DirY = dirY;
        }

        public Point Origin { get; }
        public Direction DirX { get; }
        public Direction DirY { get; }
        public Direction DirZ => Direction.Cross(DirX, DirY);
        public static Frame World => new Frame(default(Point), Direction.DirX, Direction.DirY);

        // dirY is made perpendicular to dirX.
        public static Frame Create(Point origin, Direction dirX, Direction dirY)
        {
            var x = dirX.UnitVector;
            var y = dirY.UnitVector;
            var dot = x.X * y.X + x.Y * y.Y + x.Z * y.Z;
            return new Frame(origin, dirX, (y - dot * x).Direction);
        }
    }

    // Affine map: 3x3 linear part (row-major) plus translation; default(Matrix) acts as Identity.
    public struct Matrix
    {
        private readonly double[] mM;
        private readonly Vector mT;

        private Matrix(double[] m, Vector t)
        {
            mM = m;
            mT = t;
        }

        private double[] M => mM ?? new double[] { 1, 0, 0, 0, 1, 0, 0, 0, 1 };

        public static Matrix Identity => new Matrix(new double[] { 1, 0, 0, 0, 1, 0, 0, 0, 1 }, default(Vector));
        public Vector Translation => mT;
        public double Determinant
        {
            get
            {
                var m = M;
                return m[0] * (m[4] * m[8] - m[5] * m[7]) - m[1] * (m[3] * m[8] - m[5] * m[6]) + m[2] * (m[3] * m[7] - m[4] * m[6]);
            }
        }

        public static Matrix CreateTranslation(Vector translation) => new Matrix(Identity.M, translation);

        // Maps world coordinates onto the frame: the world axes go to the frame's axes, the origin to its origin.
        public static Matrix CreateMapping(Frame frame)
        {
            Vector x = frame.DirX.UnitVector, y = frame.DirY.UnitVector, z = frame.DirZ.UnitVector;
            return new Matrix(new[] { x.X, y.X, z.X, x.Y, y.Y, z.Y, x.Z, y.Z, z.Z }, frame.Origin.Vector);
        }

        // Rotation by angle (radians, right-handed) about the axis through the origin.
        public static Matrix CreateRotation(Direction axis, double angle)
        {
            double c = Math.Cos(angle), s = Math.Sin(angle), k = 1 - c, x = axis.X, y = axis.Y, z = axis.Z;
            return new Matrix(new[]
            {
                c + x * x * k, x * y * k - z * s, x * z * k + y * s,
                y * x * k + z * s, c + y * y * k, y * z * k - x * s,
                z * x * k - y * s, z * y * k + x * s, c + z * z * k
            }, default(Vector));
        }

        public Matrix Inverse
        {
            get
            {
                var m = M;
                var det = Determinant;
                if (Math.Abs(det) < 1e-15)
                {
                    throw new InvalidOperationException("The matrix cannot be inverted.");
                }

                var i = new[]
                {
                    (m[4] * m[8] - m[5] * m[7]) / det, (m[2] * m[7] - m[1] * m[8]) / det, (m[1] * m[5] - m[2] * m[4]) / det,
                    (m[5] * m[6] - m[3] * m[8]) / det, (m[0] * m[8] - m[2] * m[6]) / det, (m[2] * m[3] - m[0] * m[5]) / det,
                    (m[3] * m[7] - m[4] * m[6]) / det, (m[1] * m[6] - m[0] * m[7]) / det, (m[0] * m[4] - m[1] * m[3]) / det
                };
                var linear = new Matrix(i, default(Vector));
                return new Matrix(i, -(linear * mT));
            }
        }

        public static Vector operator *(Matrix a, Vector v)
        {
            var m = a.M;
            return new Vector(m[0] * v.X + m[1] * v.Y + m[2] * v.Z, m[3] * v.X + m[4] * v.Y + m[5] * v.Z, m[6] * v.X + m[7] * v.Y + m[8] * v.Z);
        }

        public static Point operator *(Matrix a, Point p) => default(Point) + (a * p.Vector + a.mT);
        public static Direction operator *(Matrix a, Direction d) => (a * d.UnitVector).Direction;
        public static Frame operator *(Matrix a, Frame f) => Frame.Create(a * f.Origin, a * f.DirX, a * f.DirY);

        public static Matrix operator *(Matrix a, Matrix b)
        {
            var m = a.M;
            var n = b.M;
            var r = new double[9];
            for (var row = 0; row < 3; row++)
            {
                for (var col = 0; col < 3; col++)
                {
                    r[row * 3 + col] = m[row * 3] * n[col] + m[row * 3 + 1] * n[3 + col] + m[row * 3 + 2] * n[6 + col];
                }
            }

            return new Matrix(r, a * b.mT + a.mT);
        }

        // True when the linear part is a proper rotation; the angle is in radians. For a rotation about +/-Z
        // the axis is given as +Z and the angle signed in (-pi, pi].
        public bool TryGetRotation(out Direction axis, out double angle)
        {
            var m = M;
            axis = Direction.DirZ;
            angle = 0;
            var orthonormal = Enumerable.Range(0, 3).All(r => Enumerable.Range(0, 3).All(c =>
                Math.Abs(m[r] * m[c] + m[3 + r] * m[3 + c] + m[6 + r] * m[6 + c] - (r == c ? 1 : 0)) < 1e-9));
            if (!orthonormal || Determinant < 0)
            {
                return false;
            }

            var cos = Math.Max(-1, Math.Min(1, (m[0] + m[4] + m[8] - 1) / 2));
            angle = Math.Acos(cos);
            var w = new Vector(m[7] - m[5], m[2] - m[6], m[3] - m[1]);
            if (w.Magnitude > 1e-12)
            {
                axis = w.Direction;
            }
            else if (angle > 1e-9)
            {
                // Half turn: the axis is the column of (m + I) with the largest length.
                var column = Enumerable.Range(0, 3).Select(c => new Vector(m[c] + (c == 0 ? 1 : 0), m[3 + c] + (c == 1 ? 1 : 0), m[6 + c] + (c == 2 ? 1 : 0)))
                    .OrderByDescending(v => v.Magnitude).First();
                axis = column.Direction;
            }

            if (axis.Z < 0)
            {
                axis = -axis;
                angle = -angle;
            }

            return true;
        }
    }

    // default(Box) is empty; | joins two boxes.
    public struct Box
    {
        private readonly bool mNotEmpty;

        private Box(Point min, Point max)
        {
            MinCorner = min;
            MaxCorner = max;
            mNotEmpty = true;
        }

        public Point MinCorner { get; }
        public Point MaxCorner { get; }
        public bool IsEmpty => !mNotEmpty;
        public Vector Size => MaxCorner - MinCorner;
        public static Box Empty => default(Box);

        public static Box Create(params Point[] points)
        {
            if (points.Length == 0)
            {
                return Empty;
            }

            return new Box(Point.Create(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)),
                Point.Create(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z)));
        }

        public static Box operator |(Box a, Box b)
        {
            if (a.IsEmpty)
            {
                return b;
            }

            return b.IsEmpty ? a : Create(a.MinCorner, a.MaxCorner, b.MinCorner, b.MaxCorner);
        }
    }

    // A straight curve between two points.
    public class CurveSegment
    {
        public CurveSegment(Point startPoint, Point endPoint)
        {
            StartPoint = startPoint;
            EndPoint = endPoint;
        }

        public Point StartPoint { get; }
        public Point EndPoint { get; }

        /// <summary>
        /// This stub's CurveSegment only holds a straight line between two points, and its bounding
        /// box and transformed copy come straight from those two end points. SpaceClaim's
        /// CurveSegment instead trims any curve geometry, such as an arc or a spline, over a
        /// parameter interval.
        /// </summary>
        public static CurveSegment Create(Point startPoint, Point endPoint) => new CurveSegment(startPoint, endPoint);
        public Box GetBoundingBox(Matrix trans) => Box.Create(trans * StartPoint, trans * EndPoint);
        public CurveSegment CreateTransformedCopy(Matrix trans) => new CurveSegment(trans * StartPoint, trans * EndPoint);
    }
}
