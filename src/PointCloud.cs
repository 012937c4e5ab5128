/*
 * Holds a list of points and reads and writes it in one little-endian binary layout: the ASCII tag
 * PCLD, a 32-bit point count, then for each point three 64-bit doubles for X, Y and Z and a 32-bit
 * color, 28 bytes per point. The byte-array constructor parses that layout and Export writes the
 * same one. The copy constructor duplicates every point into a new list.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace DNN3DSelect
{
    public class PointCloud
    {
        /// <summary>
        /// All fields are readonly, so a point never changes after construction; the copy
        /// constructor still makes a separate instance.
        /// </summary>
        public class Point3D
        {
            private readonly double x;
            private readonly double y;
            private readonly double z;
            private readonly uint color;

            public Point3D(Point3D source)
            {
                if (source == null)
                {
                    throw new ArgumentNullException(nameof(source));
                }
                x = source.x;
                y = source.y;
                z = source.z;
                color = source.color;
            }

            public Point3D(double x, double y, double z, uint color = 0xffffffff)
            {
                this.x = x;
                this.y = y;
                this.z = z;
                this.color = color;
            }

            public double X
            {
                get { return x; }
            }
            public double Y
            {
                get { return y; }
            }
            public double Z
            {
                get { return z; }
            }
            public uint Color
            {
                get { return color; }
            }
        }

        /// <summary>
        /// Receives each loaded point with color 0 plus the caller's extra object, and returns the
        /// color to store in place of the one in the file.
        /// </summary>
        public delegate uint ColorGenerator(Point3D point, object extra);

        private readonly List<Point3D> points;

        public PointCloud()
        {
            points = new List<Point3D>();
        }

        public PointCloud(PointCloud source)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }
            points = new List<Point3D>();
            foreach (Point3D p in source.points)
            {
                points.Add(new Point3D(p));
            }
        }

        public PointCloud(byte[] bytes, ColorGenerator colorGenerator = null, object generatorExtra = null)
        {
            if (bytes == null)
            {
                throw new ArgumentNullException(nameof(bytes));
            }
            points = new List<Point3D>();
            int ptr = 0;
            if (bytes.Length < 4)
            {
                throw new Exception("Invalid point cloud file format");
            }
            string id = "";
            for (; ptr < 4; ptr++)
            {
                id += ((char)bytes[ptr]).ToString();
            }
            if (id != "PCLD")
            {
                throw new Exception("Invalid point cloud file format");
            }
            if (bytes.Length - ptr < 4)
            {
                throw new Exception("Invalid point cloud file format");
            }
            uint n = (uint)(bytes[ptr++] | bytes[ptr++] << 8 | bytes[ptr++] << 16 | bytes[ptr++] << 24);
            // n * 3 * 8 + n * 4 is evaluated in long, so a very large n cannot wrap around.
            if (bytes.Length - ptr < (long)n * 3 * 8 + (long)n * 4)
            {
                throw new Exception("Invalid point cloud file format");
            }
            double[] v = new double[3];
            for (uint i = 0; i < n; i++)
            {
                ulong s0 = (ulong)bytes[ptr++] | (ulong)bytes[ptr++] << 8 | (ulong)bytes[ptr++] << 16 | (ulong)bytes[ptr++] << 24
                    | (ulong)bytes[ptr++] << 32 | (ulong)bytes[ptr++] << 40 | (ulong)bytes[ptr++] << 48 | (ulong)bytes[ptr++] << 56;
                ulong s1 = (ulong)bytes[ptr++] | (ulong)bytes[ptr++] << 8 | (ulong)bytes[ptr++] << 16 | (ulong)bytes[ptr++] << 24
                    | (ulong)bytes[ptr++] << 32 | (ulong)bytes[ptr++] << 40 | (ulong)bytes[ptr++] << 48 | (ulong)bytes[ptr++] << 56;
                ulong s2 = (ulong)bytes[ptr++] | (ulong)bytes[ptr++] << 8 | (ulong)bytes[ptr++] << 16 | (ulong)bytes[ptr++] << 24
                    | (ulong)bytes[ptr++] << 32 | (ulong)bytes[ptr++] << 40 | (ulong)bytes[ptr++] << 48 | (ulong)bytes[ptr++] << 56;
                // The color is always read, even when a generator replaces it, so ptr lands on the
                // next record.
                uint c = (uint)(bytes[ptr++] | bytes[ptr++] << 8 | bytes[ptr++] << 16 | bytes[ptr++] << 24);
                v[0] = BitConverter.ToDouble(BitConverter.GetBytes(s0), 0);
                v[1] = BitConverter.ToDouble(BitConverter.GetBytes(s1), 0);
                v[2] = BitConverter.ToDouble(BitConverter.GetBytes(s2), 0);
                points.Add(new Point3D(v[0], v[1], v[2], colorGenerator != null ?
                    colorGenerator(new Point3D(v[0], v[1], v[2], 0), generatorExtra) : c));
            }
        }

        public void Export(string filename)
        {
            if (filename == null)
            {
                throw new ArgumentNullException(nameof(filename));
            }
            // FileMode.Create overwrites an existing file of the same name.
            using (var outFile = new BinaryWriter(File.Open(filename, FileMode.Create)))
            {
                // With BinaryWriter's default UTF-8 encoding these four ASCII characters take four
                // bytes, and Write(int), Write(double) and Write(uint) are little-endian, giving
                // the layout the byte-array constructor expects.
                outFile.Write("PCLD".ToCharArray());
                outFile.Write(points.Count);
                foreach (Point3D p in points)
                {
                    outFile.Write(p.X);
                    outFile.Write(p.Y);
                    outFile.Write(p.Z);
                    outFile.Write(p.Color);
                }
            }
        }

        public int Count
        {
            get
            {
                return points.Count;
            }
        }

        public Point3D Point(int index)
        {
            // An index outside 0 to Count - 1 throws from the list indexer.
            return points[index];
        }
    }
}
