/*
 * Runs a dataset export as a WPF window. The user picks filter values in nine option controls, and
 * each value list is built from the filters passed to the constructor. Pressing Export fixes the
 * chosen class names in exportLabels and starts a DispatcherTimer. Each tick of the timer runs one
 * step of a small state machine: Prepare builds the export folder tree and the recipe file, Search
 * asks ClientThread for the matching entry ids, and Download fetches one entry per tick and writes
 * its files. Done or Error re-enables the controls. Between ticks the dispatcher is free, so the
 * progress bar can repaint as the work goes on.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using System.Collections.Generic;
using System.Globalization;
using System.Diagnostics;
using System.Windows.Controls;
using System.Drawing.Imaging;

namespace DNN3DSelect
{
    public partial class ExportWindow : Window
    {
        /// <summary>
        /// Export stages, in the order PerformOperation moves through them. Error is a terminal
        /// state like Done, but it does not open the folder or set progress to 100.
        /// </summary>
        private enum Status {
            Prepare,
            Search,
            Download,
            Done,
            Error,
        };

        /// <summary>
        /// Available filters, each with a name and its list of values. They feed the option strings
        /// of the controls and the full class list used when "ALL" labels are chosen.
        /// </summary>
        private readonly List<ClientThread.Filter> filters;
        /// <summary>
        /// Starts as Done. The timer only starts on Export, which first sets Prepare, so this value
        /// is never acted on before then.
        /// </summary>
        private Status status = Status.Done;
        /// <summary>
        /// Holds the palette setting from when the window was made, so Window_Closed can put it
        /// back.
        /// </summary>
        private bool usePalette = ClientThread.Instance.UsePalette;
        /// <summary>
        /// Drives PerformOperation. Each step stops it and starts it again only if more work
        /// follows, so each tick runs exactly one step.
        /// </summary>
        private DispatcherTimer timer;
        /// <summary>
        /// Entry ids returned by Search. Download reads the one at index iterator on each tick.
        /// </summary>
        private List<uint> export;
        private int iterator;
        /// <summary>
        /// Ordered class names for this export. The position of a name is the class index written
        /// to export.yaml, to detection label lines and to the per-object label files.
        /// </summary>
        private List<string> exportLabels;
        /// <summary>
        /// Fixed length of the 3d_graph arrays. Longer point lists are cut to this many points, and
        /// shorter ones are padded with zeros.
        /// </summary>
        private readonly int MAX_POINTS = 256;

        public ExportWindow(List<ClientThread.Filter> filters, Window owner = null)
        {
            // Must run before the named controls below are used, because they are created by the
            // XAML initialisation.
            InitializeComponent();

            Title = FindResource("WindowCaption").ToString();
            this.filters = filters;

            // PrepareOptions gives null when filters has no entry with that name. The control then
            // gets null options.
            ctrlWind.Options = PrepareOptions("wind");
            ctrlPrecipitation.Options = PrepareOptions("precipitation");
            ctrlFog.Options = PrepareOptions("fog");
            ctrlDataSetType.Options = PrepareOptions("data_set_type");
            ctrlOrchardType.Options = PrepareOptions("orchard_type");
            ctrlFruitType.Options = PrepareOptions("fruit_type");
            ctrlTimeOfDay.Options = PrepareOptions("time_of_day");
            ctrlFruitColor.Options = PrepareOptions("fruit_color");
            ctrlLabel.Options = PrepareOptions("label");

            Owner = owner;

            // A 1 ms interval makes each step follow the last almost at once, while still going
            // back to the dispatcher in between.
            timer = new DispatcherTimer{
                Interval = TimeSpan.FromMilliseconds(1)
            };
            timer.Tick += new EventHandler(PerformOperation);
        }

        /// <summary>
        /// Turns a control's selection into filter values. An empty list means "no restriction",
        /// and it comes from a null selection, an empty one, or "ALL" chosen alone. If "ALL" is
        /// picked together with other values, every value is copied, "ALL" included.
        /// </summary>
        private List<string> GenerateSelected(FilterOptions ctrl)
        {
            if (ctrl == null)
                throw new ArgumentNullException(nameof(ctrl));

            List<string> result = new List<string>();

            if (ctrl.Values == null || ctrl.Values.Length == 0)
                return result;

            if (ctrl.Values.Length == 1 && ctrl.Values[0] == "ALL")
                return result;

            foreach (string v in ctrl.Values)
                result.Add(v);

            return result;
        }

        /// <summary>
        /// Adds a string filter under the given name only when GenerateSelected returns values. A
        /// field left at "ALL" therefore adds nothing to the search request.
        /// </summary>
        private void AppendSelected(List<ClientThread.Filter> filters, FilterOptions ctrl, string name)
        {
            if (filters == null)
                throw new ArgumentNullException(nameof(filters));

            List<string> values = GenerateSelected(ctrl);
            if (values.Count > 0)
                filters.Add(new ClientThread.Filter(name, ClientThread.Filter.Type.String, values));
        }

        /// <summary>
        /// Writes the class count and a bracketed list of quoted names. For labels a and b's the
        /// file is "nc: 2", then "names: ['a','b''s']". Any write error turns into a false return.
        /// </summary>
        private bool SaveRecipe(string filename)
        {
            string text = "nc: " + exportLabels.Count.ToString() + Environment.NewLine + "names: [";

            bool first = true;
            foreach (string s in exportLabels) {
                if (first)
                    first = false;
                else
                    text += ",";
                // A quote inside a name is doubled, as YAML's single-quoted strings need.
                text += "'" + s.Replace("'", "''") + "'";
            }

            text += "]" + Environment.NewLine;

            try {
                File.WriteAllText(filename, text);
            }
            catch {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes one line per label of the entry: the class index, then the clipped box as left,
        /// top, right, bottom in normalised coordinates. The inner loop looks for the first
        /// exportLabels position whose name equals the caption. Labels with no matching name, or
        /// whose box clips to zero width or height, write nothing. If no line is written the file
        /// is still created, empty.
        /// </summary>
        private bool SaveLabels(ClientThread.Entry entry, string filename)
        {
            if (entry == null)
                throw new ArgumentNullException(nameof(entry));

            string text = "";

            foreach (ClientThread.Label l in entry.Labels) {
                for (int i = 0; i < exportLabels.Count; i++) {

                    double left = l.Position.X;
                    double top = l.Position.Y;
                    double width = l.Size.X;
                    double height = l.Size.Y;

                    // Clips the box to the 0..1 image range. For example, left -0.1 with width 0.3
                    // becomes left 0.0 with width 0.2. Likewise, left 0.9 with width 0.3 has 0.2
                    // cut off the right, leaving width 0.1.
                    if (left < 0.0) {
                        width += left;
                        left = 0.0;
                    }

                    if (top < 0.0) {
                        height += top;
                        top = 0.0;
                    }

                    if (left + width > 1.0)
                        width -= left + width - 1.0;

                    if (top + height > 1.0)
                        height -= top + height - 1.0;

                    if (width > 0.0 && height > 0.0 && exportLabels[i] == l.Caption) {
                        // The right and bottom edges are written as left + width and top + height.
                        // The invariant culture keeps the decimal point a dot, whatever the system
                        // locale.
                        text += i.ToString() + " " +
                            left.ToString(CultureInfo.InvariantCulture) + " " +
                            top.ToString(CultureInfo.InvariantCulture) + " " +
                            (left + width).ToString(CultureInfo.InvariantCulture) + " " +
                            (top + height).ToString(CultureInfo.InvariantCulture) +
                            Environment.NewLine;
                        // Stops at the first matching class name, so each label produces at most
                        // one line.
                        break;
                    }
                }
            }

            try {
                File.WriteAllText(filename, text);
            }
            catch {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Maps a normalised image point (X, Y in 0..1) and a depth Z to world coordinates, using
        /// the camera field of view and angles in degrees. focalH and focalV are the focal distances in
        /// image units, e.g. a 90 degree FOV gives 0.5 / tan(45 degrees) = 0.5.
        /// </summary>
        private Point3D CastCameraPoint(ClientThread.Entry entry, Point3D point)
        {
            if (point == null)
                throw new ArgumentNullException(nameof(point));
            if (entry == null)
                throw new ArgumentNullException(nameof(entry));

            // Divides by 360 rather than 180 because the half angle of the field of view is
            // needed.
            double focalH = 0.5 / Math.Tan(entry.Metadata.CameraFOV.Horizontal * Math.PI / 360.0);
            double focalV = 0.5 / Math.Tan(entry.Metadata.CameraFOV.Vertical   * Math.PI / 360.0);

            // The point's angle off the image centre, added to the camera's angle on that axis.
            // For a 90 degree horizontal FOV and X = 1.0, atan(0.5 / 0.5) gives 45 degrees, and
            // with a camera angle of 0 the returned X is camera X + Z.
            double alfah = Math.Atan((point.X - 0.5) / focalH) * 180.0 / Math.PI + entry.Metadata.CameraPos.Angle.X;
            // The sign is flipped, so an image Y above 0.5 gives a smaller vertical angle than the
            // camera's own.
            double alfav = -Math.Atan((point.Y - 0.5) / focalV) * 180.0 / Math.PI + entry.Metadata.CameraPos.Angle.Y;

            // Moves from the camera position by depth Z along each angle. Z itself is added
            // directly as the distance along the camera axis.
            return new Point3D(
                entry.Metadata.CameraPos.Position.X + point.Z * Math.Tan(alfah * Math.PI / 180.0),
                entry.Metadata.CameraPos.Position.Y + point.Z * Math.Tan(alfav * Math.PI / 180.0),
                entry.Metadata.CameraPos.Position.Z + point.Z);
        }

        /// <summary>
        /// Collects the cloud points that belong to one label. Each point is projected to image
        /// coordinates with Render3D.Cast3DPoint and kept if it falls inside the label's 2D box,
        /// both edges included. Its depth must also lie within the label's Z range, offset by the
        /// camera's Z. Points keep their cloud order. The result may be empty.
        /// </summary>
        private List<PointCloud.Point3D> GetPoints(PointCloud pointCloud, ClientThread.Entry entry, int index)
        {
            if (pointCloud == null)
                throw new ArgumentNullException(nameof(pointCloud));
            if (entry == null)
                throw new ArgumentNullException(nameof(entry));
            // Only the upper bound is checked here, so an index equal to or greater than the label
            // count throws.
            if (index >= entry.Labels.Count)
                throw new ArgumentException("Object index out of boundary");

            List<PointCloud.Point3D> points = new List<PointCloud.Point3D>();

            for (int i = 0; i < pointCloud.Count; i++) {
                PointCloud.Point3D point = pointCloud.Point(i);
                Point2D pc = Render3D.Cast3DPoint(point, entry.Metadata.CameraPos, entry.Metadata.CameraFOV);

                if (
                    pc.X >= entry.Labels[index].Position.X &&
                    pc.X <= entry.Labels[index].Position.X + entry.Labels[index].Size.X &&
                    pc.Y >= entry.Labels[index].Position.Y &&
                    pc.Y <= entry.Labels[index].Position.Y + entry.Labels[index].Size.Y &&
                    point.Z >= entry.Labels[index].Position.Z + entry.Metadata.CameraPos.Position.Z &&
                    point.Z <= entry.Labels[index].Position.Z + entry.Metadata.CameraPos.Position.Z + entry.Labels[index].Size.Z
                )
                    points.Add(point);
            }

            return points;
        }

        /// <summary>
        /// Writes one line with the centre of the label's box in world coordinates. The two image
        /// corners are cast at the label's front depth, X and Y are the midpoints of the two
        /// results, and Z is the front depth plus half of Size.Z. Download calls this twice per
        /// object, once for 3d\objects and once for 3d_graph\target, so both files get the same
        /// line.
        /// </summary>
        private bool SaveObject(ClientThread.Entry entry, int index, string filename)
        {
            if (entry == null)
                throw new ArgumentNullException(nameof(entry));
            if (index >= entry.Labels.Count)
                throw new ArgumentException("Object index out of boundary");

            try {
                using (StreamWriter file = new StreamWriter(filename)) {
                    Point3D pmin = CastCameraPoint(entry, new Point3D(entry.Labels[index].Position.X, entry.Labels[index].Position.Y, entry.Labels[index].Position.Z));
                    Point3D pmax = CastCameraPoint(entry, new Point3D(entry.Labels[index].Position.X + entry.Labels[index].Size.X, entry.Labels[index].Position.Y + entry.Labels[index].Size.Y, entry.Labels[index].Position.Z));
                    file.WriteLine((0.5 * (pmin.X + pmax.X)).ToString(CultureInfo.InvariantCulture) + " " + (0.5 * (pmin.Y + pmax.Y)).ToString(CultureInfo.InvariantCulture) + " " + (pmin.Z + 0.5 * entry.Labels[index].Size.Z).ToString(CultureInfo.InvariantCulture));
                }
            }
            catch {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes only the class index, which is the position of the label's caption in
        /// exportLabels.
        /// </summary>
        private bool SaveLabel(int index, string filename)
        {
            try {
                using (StreamWriter file = new StreamWriter(filename)) {
                    file.WriteLine(index.ToString());
                }
            }
            catch {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Turns the label's two VecIn angles, in degrees, into a unit direction vector (-sin Y cos
        /// X, -sin X, -cos Y cos X). The squares of its parts always add up to 1. Angles of 0 and 0
        /// give 0 0 -1, with the zeros possibly printed as -0.
        /// </summary>
        private bool SaveVecIn(ClientThread.Entry entry, int index, string filename)
        {
            if (entry == null)
                throw new ArgumentNullException(nameof(entry));
            if (index >= entry.Labels.Count)
                throw new ArgumentException("Object index out of boundary");

            try {
                using (StreamWriter file = new StreamWriter(filename)) {
                    Point3D p = new Point3D(
                        -Math.Sin(entry.Labels[index].VecIn.Y * Math.PI / 180.0) * Math.Cos(entry.Labels[index].VecIn.X * Math.PI / 180.0),
                        -Math.Sin(entry.Labels[index].VecIn.X * Math.PI / 180.0),
                        -Math.Cos(entry.Labels[index].VecIn.Y * Math.PI / 180.0) * Math.Cos(entry.Labels[index].VecIn.X * Math.PI / 180.0)
                    );
                    file.WriteLine(p.X.ToString(CultureInfo.InvariantCulture) + " " + p.Y.ToString(CultureInfo.InvariantCulture) + " " + p.Z.ToString(CultureInfo.InvariantCulture));
                }
            }
            catch {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Same conversion as SaveVecIn, applied to the VecOut angles.
        /// </summary>
        private bool SaveVecOut(ClientThread.Entry entry, int index, string filename)
        {
            if (entry == null)
                throw new ArgumentNullException(nameof(entry));
            if (index >= entry.Labels.Count)
                throw new ArgumentException("Object index out of boundary");

            try {
                using (StreamWriter file = new StreamWriter(filename)) {
                    Point3D p = new Point3D(
                        -Math.Sin(entry.Labels[index].VecOut.Y * Math.PI / 180.0) * Math.Cos(entry.Labels[index].VecOut.X * Math.PI / 180.0),
                        -Math.Sin(entry.Labels[index].VecOut.X * Math.PI / 180.0),
                        -Math.Cos(entry.Labels[index].VecOut.Y * Math.PI / 180.0) * Math.Cos(entry.Labels[index].VecOut.X * Math.PI / 180.0)
                    );
                    file.WriteLine(p.X.ToString(CultureInfo.InvariantCulture) + " " + p.Y.ToString(CultureInfo.InvariantCulture) + " " + p.Z.ToString(CultureInfo.InvariantCulture));
                }
            }
            catch {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes a single line of exactly MAX_POINTS values, 1.0 for each real point and 0.0 for
        /// padding. With 3 points the line is three 1.0s followed by 253 0.0s, which lines up row
        /// for row with SavePoints.
        /// </summary>
        private bool SavePointMask(List<PointCloud.Point3D> points, string filename)
        {
            if (points == null)
                throw new ArgumentNullException(nameof(points));

            try {
                using (StreamWriter file = new StreamWriter(filename)) {
                    int count = 0;
                    string line = "";

                    foreach (PointCloud.Point3D point in points) {
                        if (count > 0)
                            line += " ";
                        line += "1.0";
                        count++;
                        // Stops marking once the limit is reached, so a list longer than
                        // MAX_POINTS still gives exactly MAX_POINTS ones.
                        if (count >= MAX_POINTS)
                            break;
                    }

                    if (count < MAX_POINTS) {
                        for (; count < MAX_POINTS; count++) {
                            if (count > 0)
                                line += " ";
                            line += "0.0";
                        }
                    }

                    file.WriteLine(line);
                }
            }
            catch {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes X Y Z for the first MAX_POINTS points, then pads with zero rows. The file always
        /// has exactly MAX_POINTS lines, and any points past the limit are dropped.
        /// </summary>
        private bool SavePoints(List<PointCloud.Point3D> points, string filename)
        {
            if (points == null)
                throw new ArgumentNullException(nameof(points));

            try {
                using (StreamWriter file = new StreamWriter(filename)) {
                    int count = 0;

                    foreach (PointCloud.Point3D point in points) {
                        file.WriteLine(
                            point.X.ToString(CultureInfo.InvariantCulture) + " " +
                            point.Y.ToString(CultureInfo.InvariantCulture) + " " +
                            point.Z.ToString(CultureInfo.InvariantCulture)
                        );
                        count++;
                        if (count >= MAX_POINTS)
                            break;
                    }

                    if (count < MAX_POINTS) {
                        for (; count < MAX_POINTS; count++)
                            file.WriteLine("0.0 0.0 0.0");
                    }
                }
            }
            catch {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes one line per point holding the three bytes of Color: bits 16-23, 8-15 and 0-7,
        /// each divided by 256.0. A byte of 255 therefore becomes 0.99609375, and 0 becomes 0. The
        /// file is padded with zero rows up to MAX_POINTS lines, matching SavePoints row for row.
        /// </summary>
        private bool SaveEdgeMask(List<PointCloud.Point3D> points, string filename)
        {
            if (points == null)
                throw new ArgumentNullException(nameof(points));

            try {
                using (StreamWriter file = new StreamWriter(filename)) {
                    int count = 0;

                    foreach (PointCloud.Point3D point in points) {
                        file.WriteLine(
                            ((point.Color >> 16 & 0xFF) / 256.0).ToString(CultureInfo.InvariantCulture) + " " +
                            ((point.Color >> 8 & 0xFF) / 256.0).ToString(CultureInfo.InvariantCulture) + " " +
                            ((point.Color & 0xFF) / 256.0).ToString(CultureInfo.InvariantCulture)
                        );
                        count++;
                        if (count >= MAX_POINTS)
                            break;
                    }

                    if (count < MAX_POINTS) {
                        for (; count < MAX_POINTS; count++)
                            file.WriteLine("0.0 0.0 0.0");
                    }
                }
            }
            catch {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes a full MAX_POINTS by MAX_POINTS distance table in row-major order, always 65536
        /// lines of "value 0.0". Row count and column b hold the Euclidean distance between those
        /// two points, so the diagonal is 0. Points (0,0,0) and (3,4,0) give 5 in both cells. Cells
        /// past the real points are "0.0 0.0".
        /// </summary>
        private bool SaveEdges(List<PointCloud.Point3D> points, string filename)
        {
            if (points == null)
                throw new ArgumentNullException(nameof(points));

            try {
                using (StreamWriter file = new StreamWriter(filename)) {
                    int count = 0;

                    for (; count < points.Count; count++) {
                        if (count >= MAX_POINTS)
                            break;

                        int b = 0;

                        for (; b < points.Count; b++) {
                            if (b >= MAX_POINTS)
                                break;

                            double distance =
                                Math.Sqrt(
                                    (points[count].X - points[b].X) * (points[count].X - points[b].X) +
                                    (points[count].Y - points[b].Y) * (points[count].Y - points[b].Y) +
                                    (points[count].Z - points[b].Z) * (points[count].Z - points[b].Z)
                                );
                            file.WriteLine(
                                distance.ToString(CultureInfo.InvariantCulture) + " 0.0"
                            );
                        }

                        // Pads the rest of this row when there are fewer than MAX_POINTS points.
                        if (b < MAX_POINTS) {
                            for (; b < MAX_POINTS; b++)
                                file.WriteLine("0.0 0.0");
                        }
                    }

                    // Adds whole rows of padding for the missing points, so the table always keeps
                    // its fixed size.
                    if (count < MAX_POINTS) {
                        for (; count < MAX_POINTS; count++) {
                            for (int a = 0; a < MAX_POINTS; a++)
                                file.WriteLine("0.0 0.0");
                        }
                    }
                }
            }
            catch {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes every point as X Y Z, with no limit and no padding. It is the only per-object
        /// file whose length follows the real point count.
        /// </summary>
        private bool SavePointCloud(List<PointCloud.Point3D> points, string filename)
        {
            if (points == null)
                throw new ArgumentNullException(nameof(points));

            try {
                using (StreamWriter file = new StreamWriter(filename)) {
                    foreach (PointCloud.Point3D point in points)
                        file.WriteLine(
                            point.X.ToString(CultureInfo.InvariantCulture) + " " +
                            point.Y.ToString(CultureInfo.InvariantCulture) + " " +
                            point.Z.ToString(CultureInfo.InvariantCulture)
                        );
                }
            }
            catch {
                return false;
            }

            return true;
        }

        /// <summary>
        /// One step of the export, run on the UI thread from a timer tick. Stopping the timer first
        /// means nothing else fires until the step decides whether to start it again.
        /// </summary>
        private void PerformOperation(object sender, EventArgs e)
        {
            timer.Stop();

            // ClientThread.Instance is read once per tick and shared by Search and Download.
            ClientThread ct = ClientThread.Instance;

            switch (status) {
                // Any failure in this stage, from the file system or from SaveRecipe, shows the
                // error box and moves to Error.
                case Status.Prepare: {
                    try {
                        try {
                            // Clears any previous export, recursively. A missing folder is fine,
                            // but other delete errors reach the outer catch. The folder is a
                            // relative path, so it lives under the process's current directory.
                            Directory.Delete("export", true);
                        }
                        catch (DirectoryNotFoundException) { }

                        Directory.CreateDirectory("export");

                        // Each output type only gets its folders when its checkbox is ticked. The
                        // Download stage writes under the same conditions, so it never writes to a
                        // folder that was not made.
                        if (exportDetection.IsChecked == true) {
                            // detection
                            Directory.CreateDirectory("export\\detection");
                            Directory.CreateDirectory("export\\detection\\images");
                            Directory.CreateDirectory("export\\detection\\labels");
                        }

                        if (export3D.IsChecked == true) {
                            // gt + gnn, point cloud
                            Directory.CreateDirectory("export\\3d");
                            Directory.CreateDirectory("export\\3d\\point_clouds");
                            Directory.CreateDirectory("export\\3d\\objects");
                            Directory.CreateDirectory("export\\3d\\vec_in");
                            Directory.CreateDirectory("export\\3d\\vec_out");
                            Directory.CreateDirectory("export\\3d\\labels");
                            // graph-nn
                            Directory.CreateDirectory("export\\3d_graph");
                            Directory.CreateDirectory("export\\3d_graph\\point_mask");
                            Directory.CreateDirectory("export\\3d_graph\\points");
                            Directory.CreateDirectory("export\\3d_graph\\edge_mask");
                            Directory.CreateDirectory("export\\3d_graph\\edges");
                            Directory.CreateDirectory("export\\3d_graph\\target");
                            Directory.CreateDirectory("export\\3d_graph\\vec_in");
                            Directory.CreateDirectory("export\\3d_graph\\vec_out");
                            Directory.CreateDirectory("export\\3d_graph\\labels");
                        }

                        // The recipe is written once, before any entry is fetched, from the
                        // exportLabels fixed when Export was pressed.
                        if (SaveRecipe("export\\export.yaml") == false)
                            throw new Exception("Cannot save recipe file");
                    }
                    catch (Exception) {
                        MessageBox.Show(FindResource("ExportFailureError").ToString(), Title, MessageBoxButton.OK, MessageBoxImage.Error);
                        status = Status.Error;
                        timer.Start();
                        return;
                    }
                    progress.Value = 1;
                    status = Status.Search;
                    timer.Start();
                } break;

                // Builds the search request from the controls, which stay disabled from the Export
                // click onward. A field left at "ALL" adds no filter. A thrown search ends the
                // export with the error box.
                case Status.Search: {
                    List<ClientThread.Filter> requested = new List<ClientThread.Filter>();

                    AppendSelected(requested, ctrlWind, "wind");
                    AppendSelected(requested, ctrlPrecipitation, "precipitation");
                    AppendSelected(requested, ctrlFog, "fog");
                    AppendSelected(requested, ctrlDataSetType, "data_set_type");
                    AppendSelected(requested, ctrlOrchardType, "orchard_type");
                    AppendSelected(requested, ctrlFruitType, "fruit_type");
                    AppendSelected(requested, ctrlTimeOfDay, "time_of_day");
                    AppendSelected(requested, ctrlFruitColor, "fruit_color");
                    AppendSelected(requested, ctrlLabel, "label");

                    try {
                        export = ct.Search(requested);
                    }
                    catch (Exception) {
                        MessageBox.Show(FindResource("ExportFailureError").ToString(), Title, MessageBoxButton.OK, MessageBoxImage.Error);
                        status = Status.Error;
                        timer.Start();
                        return;
                    }

                    iterator = 0;

                    // No matching entries skips Download entirely: progress goes to 95 here and
                    // then to 100 in Done.
                    if (export != null && export.Count > 0) {
                        iterator = 0;
                        progress.Value = 5;
                        status = Status.Download;
                    }
                    else {
                        progress.Value = 95;
                        status = Status.Done;
                    }
                    timer.Start();
                } break;

                // Handles one entry per tick. If any file fails, the step throws, the export stops
                // in Error, and files already written stay on disk.
                case Status.Download: {
                    ClientThread.Entry entry = null;

                    try {
                        // download entry from server
                        entry = ct.Get(export[iterator]);

                        if (exportDetection.IsChecked == true) {
                            // save image
                            entry.Image.Save("export\\detection\\images\\" + entry.ID.ToString() + ".png", ImageFormat.Png);
                            if (SaveLabels(entry, "export\\detection\\labels\\" + entry.ID.ToString() + ".txt") == false)
                                throw new Exception("Cannot save labels file");
                        }

                        if (export3D.IsChecked == true) {
                            // extract points
                            PointCloud pointCloud = new PointCloud(entry.Data, null, null);
                            for (int i = 0; i < entry.Labels.Count; i++) {
                                // When exportVecSet is ticked, labels whose four VecIn and VecOut
                                // angles are all 0 are skipped.
                                if (exportVecSet.IsChecked != true || (entry.Labels[i].VecIn.X != 0.0 || entry.Labels[i].VecIn.Y != 0.0 || entry.Labels[i].VecOut.X != 0.0 || entry.Labels[i].VecOut.Y != 0.0)) {
                                    // Only labels whose caption is in exportLabels are written.
                                    // The loop ends at the first match, so j is that caption's
                                    // class index.
                                    for (int j = 0; j < exportLabels.Count; j++) {
                                        if (exportLabels[j] == entry.Labels[i].Caption) {
                                            // export blocks
                                            List<PointCloud.Point3D> points = GetPoints(pointCloud, entry, i);
                                            // Every file for an object is named
                                            // entryID_labelID.txt, so the same name joins the
                                            // thirteen files across the 3d and 3d_graph folders.
                                            if (SavePointCloud(points, "export\\3d\\point_clouds\\" + entry.ID.ToString() + "_" + entry.Labels[i].ID.ToString() + ".txt") == false)
                                                throw new Exception("Cannot save point cloud file");
                                            if (SaveObject(entry, i, "export\\3d\\objects\\" + entry.ID.ToString() + "_" + entry.Labels[i].ID.ToString() + ".txt") == false)
                                                throw new Exception("Cannot save object file");
                                            if (SaveVecIn(entry, i, "export\\3d\\vec_in\\" + entry.ID.ToString() + "_" + entry.Labels[i].ID.ToString() + ".txt") == false)
                                                throw new Exception("Cannot save vector in file");
                                            if (SaveVecOut(entry, i, "export\\3d\\vec_out\\" + entry.ID.ToString() + "_" + entry.Labels[i].ID.ToString() + ".txt") == false)
                                                throw new Exception("Cannot save vector out file");
                                            if (SaveLabel(j, "export\\3d\\labels\\" + entry.ID.ToString() + "_" + entry.Labels[i].ID.ToString() + ".txt") == false)
                                                throw new Exception("Cannot save label file");

                                            if (SavePointMask(points, "export\\3d_graph\\point_mask\\" + entry.ID.ToString() + "_" + entry.Labels[i].ID.ToString() + ".txt") == false)
                                                throw new Exception("Cannot save point mask file");
                                            if (SavePoints(points, "export\\3d_graph\\points\\" + entry.ID.ToString() + "_" + entry.Labels[i].ID.ToString() + ".txt") == false)
                                                throw new Exception("Cannot save points file");
                                            if (SaveEdgeMask(points, "export\\3d_graph\\edge_mask\\" + entry.ID.ToString() + "_" + entry.Labels[i].ID.ToString() + ".txt") == false)
                                                throw new Exception("Cannot save edge mask file");
                                            if (SaveEdges(points, "export\\3d_graph\\edges\\" + entry.ID.ToString() + "_" + entry.Labels[i].ID.ToString() + ".txt") == false)
                                                throw new Exception("Cannot save edges file");
                                            if (SaveObject(entry, i, "export\\3d_graph\\target\\" + entry.ID.ToString() + "_" + entry.Labels[i].ID.ToString() + ".txt") == false)
                                                throw new Exception("Cannot save object file");
                                            if (SaveVecIn(entry, i, "export\\3d_graph\\vec_in\\" + entry.ID.ToString() + "_" + entry.Labels[i].ID.ToString() + ".txt") == false)
                                                throw new Exception("Cannot save vector in file");
                                            if (SaveVecOut(entry, i, "export\\3d_graph\\vec_out\\" + entry.ID.ToString() + "_" + entry.Labels[i].ID.ToString() + ".txt") == false)
                                                throw new Exception("Cannot save vector out file");
                                            if (SaveLabel(j, "export\\3d_graph\\labels\\" + entry.ID.ToString() + "_" + entry.Labels[i].ID.ToString() + ".txt") == false)
                                                throw new Exception("Cannot save label file");

                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception) {
                        MessageBox.Show(FindResource("ExportFailureError").ToString(), Title, MessageBoxButton.OK, MessageBoxImage.Error);
                        status = Status.Error;
                        timer.Start();
                        return;
                    }

                    // Progress runs from 5 to 95 over the entries. For example, after 3 of 10
                    // entries it is (int)(0.3 * 90 + 5) = 32.
                    iterator++;
                    progress.Value = (int)(((double)iterator / export.Count * 90.0) + 5);

                    // After the last entry the next tick goes to Done. Otherwise the next tick
                    // fetches export[iterator].
                    if (iterator >= export.Count)
                        status = Status.Done;
                    timer.Start();
                } break;

                // Both end states re-enable the controls so a new export can start. Neither
                // restarts the timer, which ends the tick loop.
                case Status.Done:
                case Status.Error: {
                    if (status == Status.Done) {
                        if (Directory.Exists("export") == true) {
                            // Opens the export folder in Windows Explorer.
                            Process.Start(new ProcessStartInfo {
                                Arguments = "export",
                                FileName = "explorer.exe"
                            });
                        }
                        progress.Value = 100;
                    }

                    ctrlWind.IsEnabled = true;
                    ctrlPrecipitation.IsEnabled = true;
                    ctrlFog.IsEnabled = true;
                    ctrlDataSetType.IsEnabled = true;
                    ctrlOrchardType.IsEnabled = true;
                    ctrlFruitType.IsEnabled = true;
                    ctrlTimeOfDay.IsEnabled = true;
                    ctrlFruitColor.IsEnabled = true;
                    ctrlLabel.IsEnabled = true;
                    btnExport.IsEnabled = true;
                    progress.IsEnabled = false;
                } break;

                // Any status not handled above is treated as an error. The restarted timer then
                // lands in the Error case, which re-enables the controls.
                default: {
                    MessageBox.Show(FindResource("ExportFailureError").ToString(), Title, MessageBoxButton.OK, MessageBoxImage.Error);
                    status = Status.Error;
                    timer.Start();
                } break;
            }
        }

        /// <summary>
        /// Builds the option string for a control as "ALL" followed by the filter's values, each
        /// joined with "|". Values a and b give "ALL|a|b". If no filter has that name, it returns
        /// null.
        /// </summary>
        private string PrepareOptions(string filter)
        {
            List<string> values = null;

            foreach (ClientThread.Filter f in filters) {
                if (f.Name == filter) {
                    values = f.Values;
                    break;
                }
            }

            if (values == null)
                return null;

            string opt = "ALL";

            foreach (string str in values)
                opt += "|" + str;

            return opt;
        }

        /// <summary>
        /// Runs each time the window becomes active, so the owner is disabled again and the
        /// ClientThread flags are set again every time.
        /// </summary>
        private void Window_Activated(object sender, EventArgs e)
        {
            if (Owner != null)
                Owner.IsEnabled = false;

            // While this window is active the server is asked for images without the palette and
            // with the detection export size. Window_Closed restores the palette and turns the
            // size flag off.
            ClientThread.Instance.UsePalette = false;
            ClientThread.Instance.YoloSize = true;
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Closing ends an export in progress after the current step, as Cancel does.
            timer.Stop();
            // usePalette was read when the window was created, so the palette setting from that
            // moment comes back here.
            ClientThread.Instance.UsePalette = usePalette;
            ClientThread.Instance.YoloSize = false;
            if (Owner != null) {
                Owner.IsEnabled = true;
                Owner.Focus();
            }
        }

        /// <summary>
        /// Stopping the timer first stops any further step before the window closes.
        /// </summary>
        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            timer.Stop();
            Close();
        }

        /// <summary>
        /// Locks the filter controls for the whole export, then fixes the class list that every
        /// stage will use.
        /// </summary>
        private void ButtonExport_Click(object sender, RoutedEventArgs e)
        {
            ctrlWind.IsEnabled = false;
            ctrlPrecipitation.IsEnabled = false;
            ctrlFog.IsEnabled = false;
            ctrlDataSetType.IsEnabled = false;
            ctrlOrchardType.IsEnabled = false;
            ctrlFruitType.IsEnabled = false;
            ctrlTimeOfDay.IsEnabled = false;
            ctrlFruitColor.IsEnabled = false;
            ctrlLabel.IsEnabled = false;
            btnExport.IsEnabled = false;

            string[] values = ctrlLabel.Values;

            // If the label control has no values, or if "ALL" is picked and filters has no "label"
            // entry, the list stays empty. The recipe then says "nc: 0" and no per-label files are
            // written.
            exportLabels = new List<string>();
            if (values != null) {
                if (values.Length == 1 && values[0] == "ALL") {
                    foreach (ClientThread.Filter f in filters) {
                        if (f.Name == "label") {
                            // Values hands over a copy of the filter's list.
                            exportLabels = f.Values;
                            break;
                        }
                    }
                }
                else if (values != null && values.Length > 0) {
                    // "ALL" is left out when it is picked together with other names, so only real
                    // class names get indices.
                    foreach (string val in values) {
                        if (val != "ALL")
                            exportLabels.Add(val);
                    }
                }
            }

            // The first tick runs Prepare. Progress starts from 0 and is enabled for the run.
            status = Status.Prepare;
            progress.IsEnabled = true;
            progress.Value = 0;
            timer.Start();
        }
    }
}
