namespace DNN3DSelect
{
    /// <summary>
    /// Mutable 3D point; callers change coordinates in place and copy with the copy constructor.
    /// </summary>
    public class Point3D
    {
        public Point3D(double x, double y, double z)
        {
            this.X = x;
            this.Y = y;
            this.Z = z;
        }

        public Point3D(Point3D source) : this(source.X, source.Y, source.Z)
        {
        }

        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
    }

    /// <summary>
    /// Mutable 2D point, such as a pair of angles.
    /// </summary>
    public class Point2D
    {
        public Point2D(double x, double y)
        {
            this.X = x;
            this.Y = y;
        }

        public Point2D(Point2D source) : this(source.X, source.Y)
        {
        }

        public double X { get; set; }
        public double Y { get; set; }
    }
}
