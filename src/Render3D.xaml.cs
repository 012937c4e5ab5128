/*
 * Draws, with SharpGL in a WPF user control, a scene seen by a free-moving observer: a gradient
 * background, a ground grid, a coloured point cloud, a capture-camera marker, boxes given in that
 * camera's normalized image coordinates plus depth, view buttons and an axis gizmo. Each draw
 * event repaints every layer in a fixed order from the shared observer_pos and observer_angle,
 * which the mouse handlers change. With Ctrl or Shift held, drags edit the selected box's depth
 * and size or its in and out angles instead, then invoke the objects' handlers. Cast3DPoint and
 * CastCameraPoint map between world points and image positions through the camera set by
 * SetCamera.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SharpGL;
using DNN3DSelect.Properties;

namespace DNN3DSelect
{
    /// <summary>
    /// Interaction logic for Render3D.xaml
    /// </summary>
    public partial class Render3D : UserControl
    {
        /// <summary>
        /// Horizontal field of view in degrees for both the main projection and the gizmo; Resized
        /// turns it into a frustum half-width of tan(50°) ≈ 1.192 at the near plane 1.
        /// </summary>
        private const float HORIZONTAL_FOV = 100f;
        /// <summary>
        /// Together with VIEW_CENTER_POS_Z, the point that the starting view and the three preset
        /// views are placed around, each at OBS_START_POS_DISTANCE from it.
        /// </summary>
        private readonly float VIEW_CENTER_POS_X;
        private readonly float VIEW_CENTER_POS_Y;
        private const float VIEW_CENTER_POS_Z = -5f;
        /// <summary>
        /// Starting observer placement relative to the view center: 10 units away horizontally, 5
        /// units up and turned -30 degrees in yaw; the constructor converts these into a position
        /// and angles.
        /// </summary>
        private const float OBS_START_POS_DISTANCE = 10f;
        private const float OBS_START_POS_HEIGHT = 5f;
        private const float OBS_START_POS_ANGLE = -30f;

        /// <summary>
        /// Initial capture-camera position, used until SetCamera replaces cam_pos.
        /// </summary>
        private readonly float CAM_POS_X;
        private readonly float CAM_POS_Y;
        private readonly float CAM_POS_Z;
        /// <summary>
        /// Initial capture-camera field of view in degrees, 30 horizontal and 60 vertical;
        /// Cast3DPoint and CastCameraPoint read these through cam_fov.
        /// </summary>
        private const float CAM_FOV_HORIZ = 30f;
        private const float CAM_FOV_VERT = 60f;

        /// <summary>
        /// Scale applied only when coordinates are handed to OpenGL. The projection math, the box
        /// depth test and the object positions all stay in unscaled units, so a point at data X = 1
        /// is drawn at X = 5.
        /// </summary>
        private const float POINT_CLOUD_SCALE = 5f;

        /// <summary>
        /// Axis gizmo sizes in eye units: shafts 0.3 long and 0.0125 thick, each ending in a
        /// pyramid tip 0.07 long on a 0.035 square base.
        /// </summary>
        private const float AXIS_LENGTH = 0.3f;
        private const float AXIS_WIDTH = 0.0125f;
        private const float AXIS_ARROW_LENGTH = 0.07f;
        private const float AXIS_ARROW_WIDTH = 0.035f;
        /// <summary>
        /// Offsets of the gizmo origin from the viewport's left and bottom edges, as a fraction of
        /// its width and height; 0.125 puts it one eighth of the way in.
        /// </summary>
        private const float AXIS_LEFT_OFFSET = 0.125f;
        private const float AXIS_BOTTOM_OFFSET = 0.125f;

        /// <summary>
        /// Length of the drawn in and out direction lines in unscaled units, which becomes 2.5
        /// units once POINT_CLOUD_SCALE is applied.
        /// </summary>
        private const float VECTOR_LENGTH = 0.5f;

        /// <summary>
        /// Button geometry in normalized device units, counted from the lower right corner. Heights
        /// and vertical steps are later multiplied by the screen ratio, so a button keeps an 8:3
        /// pixel aspect at any window shape.
        /// </summary>
        private const float BUTTONS_RIGHT_OFFSET = 0.125f;
        private const float BUTTONS_BOTTOM_OFFSET = 0.125f;
        private const float BUTTONS_WIDTH = 0.2f;
        private const float BUTTONS_HEIGHT = 0.075f;
        private const float BUTTONS_SPACING = 0.01f;

        /// <summary>
        /// The ground grid has lines every 5 units and reaches 50 units on each side of the
        /// observer on X and Z. It lies on a plane 10 units below world Y = 0.
        /// </summary>
        private const float GRID_SPACING = 5f;
        private const float GRID_DRAW_DISTANCE = 50f;
        private const float GRID_Y_OFFSET = -10f;

        /// <summary>
        /// Win32 virtual-key codes for Shift and Ctrl, used as indexes into the 256-byte keyboard
        /// state.
        /// </summary>
        private const int VK_SHIFT = 0x10;
        private const int VK_CONTROL = 0x11;

        /// <summary>
        /// Radius of the pentagon drawn for every cloud point and for the camera marker; it is
        /// exposed through PointRadius and read at each draw.
        /// </summary>
        private float point_radius = 0.15f;
        /// <summary>
        /// RGB colours in the 0 to 1 range; the background blends from the upper colour at the top
        /// edge to the lower colour at the bottom edge.
        /// </summary>
        private readonly float[] BACKGROUND_COLOR_UPPER = new float[3] { 0.27f, 0.52f, 0.78f };
        private readonly float[] BACKGROUND_COLOR_LOWER = new float[3] { 0.08f, 0.24f, 0.40f };
        private readonly float[] AXIS_X_COLOR = new float[3] { 1f, 0f, 0f };
        private readonly float[] AXIS_Y_COLOR = new float[3] { 0f, 1f, 0f };
        private readonly float[] AXIS_Z_COLOR = new float[3] { 0f, 0f, 1f };
        private readonly float[] GRID_COLOR = new float[3] { 0.49f, 0.54f, 0.60f };

        /// <summary>
        /// Observer position in drawing units, that is already scaled. The 3D passes translate by
        /// its negation, and the mouse handlers and preset buttons move it.
        /// </summary>
        private Point3D observer_pos;
        /// <summary>
        /// Capture camera pose and field of view, in unscaled units and degrees. SetCamera replaces
        /// them together, and they are used for the camera marker, the box drawing and the
        /// point-in-box test.
        /// </summary>
        private Point3D cam_pos;
        private Point3D cam_angle;
        /// <summary>
        /// Observer yaw in X and pitch in Y, both in degrees; each 3D pass hands pitch and yaw to
        /// gl.Rotate before translating by the negated position.
        /// </summary>
        private Point2D observer_angle;
        private Point2D cam_fov;

        /// <summary>
        /// Homogeneous 4-element column of doubles; X, Y and Z read the first three entries, and
        /// Data returns any of the four, including W.
        /// </summary>
        private class Vector4x1
        {
            private double[] data;

            /// <summary>
            /// W defaults to 1, which makes the translation column of a Matrix4x4 apply; a vector
            /// with W = 0 would ignore translation.
            /// </summary>
            public Vector4x1(double x, double y, double z, double w = 1.0)
            {
                data = new double[4];
                data[0] = x;
                data[1] = y;
                data[2] = z;
                data[3] = w;
            }

            public double Data(int index)
            {
                return data[index];
            }

            public double X
            {
                get { return data[0]; }
            }

            public double Y
            {
                get { return data[1]; }
            }

            public double Z
            {
                get { return data[2]; }
            }
        }

        /// <summary>
        /// A 4x4 matrix stored row-major in 16 doubles, with entry (row i, column j) at index i * 4
        /// + j. Matrices are built through the static factories and combined with the * operators.
        /// </summary>
        private class Matrix4x4
        {
            private double[] data;

            /// <summary>
            /// Every entry starts at 1.0. Each factory below writes all 16 entries, and the matrix
            /// product sets each entry to 0 before summing, so this start value never reaches their
            /// results.
            /// </summary>
            public Matrix4x4()
            {
                data = new double[16];
                for (int i = 0; i < 16; i += 1)
                    data[i] = 1.0;
            }

            /// <summary>
            /// Projection for near-plane extents width by height: X is scaled by 2n/width, Y by
            /// 2n/height, and the bottom row (0, 0, -1, 0) makes W equal to -z. For width 2 * dw
            /// and near 1 the X scale is 1 / dw. Z becomes -(far + near) / (far - near) times z,
            /// about -1.002 for near 1 and far 1000, with no constant term.
            /// </summary>
            public static Matrix4x4 Perspective(double width, double height, double near, double far)
            {
                Matrix4x4 ret = new Matrix4x4();
                ret.data[0] = 2 * near / width;
                ret.data[1] = 0.0;
                ret.data[2] = 0.0;
                ret.data[3] = 0.0;
                ret.data[4] = 0.0;
                ret.data[5] = 2 * near / height;
                ret.data[6] = 0.0;
                ret.data[7] = 0.0;
                ret.data[8] = 0.0;
                ret.data[9] = 0.0;
                ret.data[10] = -(far + near) / (far - near);
                ret.data[11] = 0.0;
                ret.data[12] = 0.0;
                ret.data[13] = 0.0;
                ret.data[14] = -1.0;
                ret.data[15] = 0.0;
                return ret;
            }

            /// <summary>
            /// Writes the negated arguments into the last column, so the matrix moves a point by
            /// (-x, -y, -z) times its W. For example, Translate(-0.75, -0.75, 0) shifts a point
            /// with W = 1 by +0.75 on both X and Y.
            /// </summary>
            public static Matrix4x4 Translate(double x, double y, double z)
            {
                Matrix4x4 ret = new Matrix4x4();
                ret.data[0] = 1.0;
                ret.data[1] = 0.0;
                ret.data[2] = 0.0;
                ret.data[3] = -x;
                ret.data[4] = 0.0;
                ret.data[5] = 1.0;
                ret.data[6] = 0.0;
                ret.data[7] = -y;
                ret.data[8] = 0.0;
                ret.data[9] = 0.0;
                ret.data[10] = 1.0;
                ret.data[11] = -z;
                ret.data[12] = 0.0;
                ret.data[13] = 0.0;
                ret.data[14] = 0.0;
                ret.data[15] = 1.0;
                return ret;
            }

            /// <summary>
            /// Rotation about the X axis by an angle in degrees, in the usual right-handed sense:
            /// at 90 degrees, (0, 1, 0) goes to (0, 0, 1).
            /// </summary>
            public static Matrix4x4 RotationX(double angle)
            {
                double s = Math.Sin(angle * Math.PI / 180);
                double c = Math.Cos(angle * Math.PI / 180);
                Matrix4x4 ret = new Matrix4x4();
                ret.data[0] = 1.0;
                ret.data[1] = 0.0;
                ret.data[2] = 0.0;
                ret.data[3] = 0.0;
                ret.data[4] = 0.0;
                ret.data[5] = c;
                ret.data[6] = -s;
                ret.data[7] = 0.0;
                ret.data[8] = 0.0;
                ret.data[9] = s;
                ret.data[10] = c;
                ret.data[11] = 0.0;
                ret.data[12] = 0.0;
                ret.data[13] = 0.0;
                ret.data[14] = 0.0;
                ret.data[15] = 1.0;
                return ret;
            }

            /// <summary>
            /// Rotation about the Y axis by an angle in degrees: at 90 degrees, (0, 0, 1) goes to
            /// (1, 0, 0).
            /// </summary>
            public static Matrix4x4 RotationY(double angle)
            {
                double s = Math.Sin(angle * Math.PI / 180);
                double c = Math.Cos(angle * Math.PI / 180);
                Matrix4x4 ret = new Matrix4x4();
                ret.data[0] = c;
                ret.data[1] = 0.0;
                ret.data[2] = s;
                ret.data[3] = 0.0;
                ret.data[4] = 0.0;
                ret.data[5] = 1.0;
                ret.data[6] = 0.0;
                ret.data[7] = 0.0;
                ret.data[8] = -s;
                ret.data[9] = 0.0;
                ret.data[10] = c;
                ret.data[11] = 0.0;
                ret.data[12] = 0.0;
                ret.data[13] = 0.0;
                ret.data[14] = 0.0;
                ret.data[15] = 1.0;
                return ret;
            }

            /// <summary>
            /// Matrix times column vector: each result entry is the dot product of one matrix row
            /// with the vector, so the rightmost factor in a chain acts first.
            /// </summary>
            public static Vector4x1 operator *(Matrix4x4 a, Vector4x1 b)
            {
                return new Vector4x1(a.data[0] * b.Data(0) + a.data[1] * b.Data(1) + a.data[2] * b.Data(2) + a.data[3] * b.Data(3),
                  a.data[4] * b.Data(0) + a.data[5] * b.Data(1) + a.data[6] * b.Data(2) + a.data[7] * b.Data(3),
                  a.data[8] * b.Data(0) + a.data[9] * b.Data(1) + a.data[10] * b.Data(2) + a.data[11] * b.Data(3),
                  a.data[12] * b.Data(0) + a.data[13] * b.Data(1) + a.data[14] * b.Data(2) + a.data[15] * b.Data(3));
            }

            /// <summary>
            /// Row vector times matrix: each result entry is the dot product of the vector with one
            /// matrix column, which equals multiplying by the transpose from the left.
            /// </summary>
            public static Vector4x1 operator *(Vector4x1 a, Matrix4x4 b)
            {
                return new Vector4x1(a.Data(0) * b.data[0] + a.Data(1) * b.data[4] + a.Data(2) * b.data[8] + a.Data(3) * b.data[12],
                    a.Data(0) * b.data[1] + a.Data(1) * b.data[5] + a.Data(2) * b.data[9] + a.Data(3) * b.data[13],
                    a.Data(0) * b.data[2] + a.Data(1) * b.data[6] + a.Data(2) * b.data[10] + a.Data(3) * b.data[14],
                    a.Data(0) * b.data[3] + a.Data(1) * b.data[7] + a.Data(2) * b.data[11] + a.Data(3) * b.data[15]);
            }

            /// <summary>
            /// Standard matrix product, in which entry (i, j) sums row i of a times column j of b.
            /// A chain such as A * B * C evaluates left to right in C#, as (A * B) * C.
            /// </summary>
            public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
            {
                Matrix4x4 ret = new Matrix4x4();
                for (int i = 0; i < 4; i += 1)
                    for (int j = 0; j < 4; j += 1)
                    {
                        ret.data[j + i * 4] = 0.0;
                        for (int k = 0; k < 4; k += 1)
                            ret.data[j + i * 4] += a.data[i * 4 + k] * b.data[j + k * 4];
                    }
                return ret;
            }
        }

        /// <summary>
        /// Meaning of a mouse drag, chosen by GetMouseActionByKeyPressed from the modifier keys
        /// held at that moment.
        /// </summary>
        private enum MouseAction
        {
            View,
            Selection,
            Vectors
        }

        /// <summary>
        /// Button flags and positions for the drag in progress: MouseDown sets it, MouseMove reads
        /// the movement from it, and MouseUp clears it.
        /// </summary>
        private MouseStatus mouse;

        /// <summary>
        /// One texture per entry of buttons, in the same order, so button i is drawn with
        /// textures[i]. The list is filled in the constructor, and each texture is handed to OpenGL
        /// on the first draw.
        /// </summary>
        private List<Texture> textures;
        /// <summary>
        /// Resource names of the button images, from top to bottom; a button's index decides which
        /// preset it applies in MouseDown.
        /// </summary>
        private readonly string[] buttons = { "Left", "Front", "Right" };
        private Font font;

        /// <summary>
        /// Points drawn on each frame; the PointCloud setter replaces this object.
        /// </summary>
        private PointCloud point_cloud;
        /// <summary>
        /// Object boxes and the current selection. This stays null until UpdateObjects is called,
        /// and the points pass, the box pass and the edit drags read it without a null check, so
        /// UpdateObjects has to run before the first frame is drawn.
        /// </summary>
        private Objects objects;

        /// <summary>
        /// Fills a 256-byte array with the calling thread's key states from Windows; a key is down
        /// when bit 0x80 of its entry is set.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetKeyboardState", SetLastError = true)]
        private static extern bool NativeGetKeyboardState([Out] byte[] keyStates);

        /// <summary>
        /// Sets up the starting observer and camera, then loads and resizes the button images. The
        /// GL objects for those images are created later, in OpenGLControl_DrawControls, which
        /// receives an OpenGL instance.
        /// </summary>
        public Render3D()
        {
            point_cloud = new PointCloud();

            InitializeComponent();

            mouse = new MouseStatus();

            // Places the observer on a circle of radius 10 around the view center. With the angle
            // at -30 degrees, X = center X - 10 * sin(-30°) = center X + 5, and Z = -5 + 10 *
            // cos(-30°) ≈ 3.66. Y is 5 above center Y.
            observer_pos = new Point3D(VIEW_CENTER_POS_X - (float)(OBS_START_POS_DISTANCE * Math.Sin(OBS_START_POS_ANGLE * Math.PI / 180)),
              VIEW_CENTER_POS_Y + OBS_START_POS_HEIGHT,
              VIEW_CENTER_POS_Z + (float)(OBS_START_POS_DISTANCE * Math.Cos(OBS_START_POS_ANGLE * Math.PI / 180)));
            // Yaw matches the placement angle, and pitch is atan(5 / 10) ≈ 26.57 degrees, the
            // elevation of the start height over the start distance.
            observer_angle = new Point2D(OBS_START_POS_ANGLE,
              (float)(Math.Atan(OBS_START_POS_HEIGHT / OBS_START_POS_DISTANCE) * 180 / Math.PI));

            // The camera looks straight ahead, with zero angles on all three axes, until SetCamera
            // is called.
            cam_pos = new Point3D(CAM_POS_X, CAM_POS_Y, CAM_POS_Z);
            cam_angle = new Point3D(0.0, 0.0, 0.0);
            cam_fov = new Point2D(CAM_FOV_HORIZ, CAM_FOV_VERT);

            font = new Font("Euphemia");

            textures = new List<Texture>();
            // Each name is looked up in the project resources; an entry that is not a bitmap comes
            // back as null from the as cast.
            foreach (string it in buttons)
            {
                textures.Add(new Texture(Properties.Resources.ResourceManager.GetObject(it) as System.Drawing.Bitmap, false));
            }
            foreach (Texture it in textures)
                it.Normalize(512);

            objects = null;
        }

        /// <summary>
        /// Pentagon radius in drawing units; the next frame uses the new value for both the cloud
        /// points and the camera marker.
        /// </summary>
        public float PointRadius
        {
            get { return this.point_radius; }
            set { this.point_radius = value; }
        }

        /// <summary>
        /// Stores the given objects and registers ObjectsEventHandler with them; a null argument
        /// throws before anything changes.
        /// </summary>
        public void UpdateObjects(Objects objects)
        {
            if (objects == null)
                throw new ArgumentNullException("objects");
            this.objects = objects;
            this.objects.AddEventHandler(this.ObjectsEventHandler);
        }

        /// <summary>
        /// Write-only property. It stores a new PointCloud built from the value, or a new empty one
        /// when given null, so drawing never iterates a null cloud.
        /// </summary>
        public PointCloud PointCloud
        {
            set { this.point_cloud = value != null ? new PointCloud(value) : new PointCloud(); }
        }

        /// <summary>
        /// Maps a camera-relative point to normalized image coordinates in [0, 1], with X growing
        /// to the right and Y growing as world Y falls. It returns (-1, -1) for a point outside the
        /// field of view. Example, with the camera at the origin, zero angles and FOV 30 by 60:
        /// (0.1, -0.2, 1) gives X = 0.5 + 0.5 / tan(15°) * 0.1 ≈ 0.687 and Y = 0.5 + 0.5 / tan(30°)
        /// * 0.2 ≈ 0.673.
        /// </summary>
        public static Point2D Cast3DPoint(PointCloud.Point3D point, ClientThread.CameraPos cameraPos, ClientThread.CameraFOV cameraFOV)
        {
            if (point == null)
                throw new ArgumentNullException("point");
            if (cameraPos == null)
                throw new ArgumentNullException("cameraPos");
            if (cameraFOV == null)
                throw new ArgumentNullException("cameraFOV");

            // Angles in degrees of the point off the camera axis, each taken from the ratio of its
            // X or Y offset to its Z offset. Camera yaw is subtracted from the horizontal angle,
            // and pitch is added to the negated vertical angle.
            double angle_h = Math.Atan((point.X - cameraPos.Position.X) / (point.Z - cameraPos.Position.Z)) * 180.0 / Math.PI - cameraPos.Angle.X;
            double angle_v = -Math.Atan((point.Y - cameraPos.Position.Y) / (point.Z - cameraPos.Position.Z)) * 180.0 / Math.PI + cameraPos.Angle.Y;

            // The image half-width and half-height of 0.5 are mapped to the half field of view, so
            // an angle of exactly FOV / 2 lands on ±0.5.
            double screen_pos_x = 0.5 / Math.Tan(cameraFOV.Horizontal * Math.PI / 360.0) * Math.Tan(angle_h * Math.PI / 180.0);
            double screen_pos_y = 0.5 / Math.Tan(cameraFOV.Vertical * Math.PI / 360.0) * Math.Tan(angle_v * Math.PI / 180.0);

            // A point past the image edge in any direction is reported as (-1, -1) rather than as
            // a clamped position.
            if (screen_pos_x < -0.5 || screen_pos_x > 0.5 || screen_pos_y < -0.5 || screen_pos_y > 0.5)
                return new Point2D(-1.0, -1.0);

            // Shifts the result from the centred range to [0, 1].
            return new Point2D(screen_pos_x + 0.5, screen_pos_y + 0.5);
        }

        /// <summary>
        /// Fills the viewport with a vertical colour gradient by drawing one quad in normalized
        /// device coordinates under identity matrices. Depth testing is off, so the quad writes no
        /// depth and hides nothing drawn later.
        /// </summary>
        private void OpenGLControl_DrawBackground(OpenGL gl)
        {
            gl.Disable(OpenGL.GL_DEPTH_TEST);

            gl.MatrixMode(OpenGL.GL_MODELVIEW);
            gl.PushMatrix();
            gl.LoadIdentity();

            // Both matrix stacks are pushed and reset, so the quad's corners map straight onto the
            // viewport corners; the pops below restore the projection set in Resized and the
            // model-view.
            gl.MatrixMode(OpenGL.GL_PROJECTION);
            gl.PushMatrix();
            gl.LoadIdentity();

            // Colours are set per vertex: the top two corners take the upper colour, the bottom
            // two take the lower colour, and OpenGL interpolates between them.
            gl.Begin(OpenGL.GL_QUADS);
            gl.Color(BACKGROUND_COLOR_UPPER[0], BACKGROUND_COLOR_UPPER[1], BACKGROUND_COLOR_UPPER[2]);
            gl.Vertex(-1.0f, 1.0f, 0.0f);
            gl.Vertex(1.0f, 1.0f, 0.0f);
            gl.Color(BACKGROUND_COLOR_LOWER[0], BACKGROUND_COLOR_LOWER[1], BACKGROUND_COLOR_LOWER[2]);
            gl.Vertex(1.0f, -1.0f, 0.0f);
            gl.Vertex(-1.0f, -1.0f, 0.0f);
            gl.End();

            gl.PopMatrix();
            gl.MatrixMode(OpenGL.GL_MODELVIEW);
            gl.PopMatrix();

            gl.Flush();
        }

        private void OpenGLControl_DrawGrid(OpenGL gl)
        {
            float grid_left = (float)observer_pos.X - GRID_DRAW_DISTANCE;
            float grid_front = (float)observer_pos.Z - GRID_DRAW_DISTANCE;
            float grid_right = (float)observer_pos.X + GRID_DRAW_DISTANCE;
            float grid_back = (float)observer_pos.Z + GRID_DRAW_DISTANCE;

            gl.Enable(OpenGL.GL_DEPTH_TEST);
            // Clearing depth here starts the 3D passes with an empty depth buffer, because
            // OpenGLControl_OpenGLDraw itself issues no clear before this pass.
            gl.Clear(OpenGL.GL_DEPTH_BUFFER_BIT);

            gl.MatrixMode(OpenGL.GL_MODELVIEW);
            gl.PushMatrix();
            gl.LoadIdentity();
            gl.Rotate((float)observer_angle.Y, (float)observer_angle.X, 0.0f);
            // Adding GRID_Y_OFFSET to the translation puts the grid plane, at y = 0 in its own
            // coordinates, 10 units below world Y = 0.
            gl.Translate(-(float)observer_pos.X, -(float)observer_pos.Y + GRID_Y_OFFSET, -(float)observer_pos.Z);

            gl.Begin(OpenGL.GL_LINES);
            gl.Color(GRID_COLOR[0], GRID_COLOR[1], GRID_COLOR[2]);
            // Lines start at a multiple of 5, found by truncating toward zero. Example: observer X
            // = 12.3 gives left = -37.7, and -7.54 truncates to -7, so the first line is at X =
            // -35. Observer X = 62.3 gives left = 12.3, and the first line is at 10.
            for (float x = (float)Math.Truncate(grid_left / GRID_SPACING) * GRID_SPACING; x < grid_right; x += GRID_SPACING)
            {
                gl.Vertex(x, 0.0f, grid_front);
                gl.Vertex(x, 0.0f, grid_back);
            }
            for (float z = (float)Math.Truncate(grid_front / GRID_SPACING) * GRID_SPACING; z < grid_back; z += GRID_SPACING)
            {
                gl.Vertex(grid_left, 0.0f, z);
                gl.Vertex(grid_right, 0.0f, z);
            }
            gl.End();

            gl.PopMatrix();

            gl.Flush();
        }

        /// <summary>
        /// Draws the X, Y and Z axis gizmo in the lower left corner with its own frustum. It uses
        /// the observer's rotation but no translation, so it turns with the view without moving.
        /// The three letter labels are then placed with a CPU copy of the transform.
        /// </summary>
        private void OpenGLControl_DrawAxis(OpenGL gl)
        {
            gl.Enable(OpenGL.GL_DEPTH_TEST);
            // Clearing depth lets the gizmo draw over everything already in the frame, while the
            // gizmo's own parts still hide each other.
            gl.Clear(OpenGL.GL_DEPTH_BUFFER_BIT);

            gl.MatrixMode(OpenGL.GL_MODELVIEW);
            gl.PushMatrix();
            gl.LoadIdentity();
            // Pushes the gizmo back by 1.37, so its nearest tip, 0.37 from the origin, stays at or
            // beyond the near plane at 1 in any rotation.
            gl.Translate(0.0f, 0.0f, -(1.0f + AXIS_LENGTH + AXIS_ARROW_LENGTH));
            gl.Rotate((float)observer_angle.Y, (float)observer_angle.X, 0.0f);

            gl.MatrixMode(OpenGL.GL_PROJECTION);
            gl.PushMatrix();

            // dw is the main frustum's half-width at the near plane, and dh = dw / screen ratio is
            // its matching half-height, so the gizmo shares the main view's field of view and
            // aspect.
            float dw = (float)Math.Tan(HORIZONTAL_FOV * Math.PI / 360);
            float dh = dw / (float)font.ScreenRatio;

            gl.LoadIdentity();
            // The frustum spans the same 2 * dw by 2 * dh as the main view, but it is shifted so
            // the origin falls 0.125 of the way in from the left and bottom edges. Horizontally it
            // runs from -0.25 * dw to 1.75 * dw.
            gl.Frustum(-AXIS_LEFT_OFFSET * 2 * dw, (2 - AXIS_LEFT_OFFSET * 2) * dw, -AXIS_BOTTOM_OFFSET * 2 * dh, (2 - AXIS_BOTTOM_OFFSET * 2) * dh, 1.0f, 1000.0f);

            // Each axis shaft is made of four side quads, and at its far end a square at half
            // brightness forms the base of the pyramid tip.
            gl.Begin(OpenGL.GL_QUADS);

            // left X axis side
            gl.Color(AXIS_X_COLOR[0], AXIS_X_COLOR[1], AXIS_X_COLOR[2]);
            gl.Vertex(0, AXIS_WIDTH / 2, AXIS_WIDTH / 2);
            gl.Vertex(AXIS_LENGTH, AXIS_WIDTH / 2, AXIS_WIDTH / 2);
            gl.Vertex(AXIS_LENGTH, -AXIS_WIDTH / 2, AXIS_WIDTH / 2);
            gl.Vertex(0, -AXIS_WIDTH / 2, AXIS_WIDTH / 2);

            // right X axis side
            gl.Vertex(AXIS_LENGTH, AXIS_WIDTH / 2, -AXIS_WIDTH / 2);
            gl.Vertex(0, AXIS_WIDTH / 2, -AXIS_WIDTH / 2);
            gl.Vertex(0, -AXIS_WIDTH / 2, -AXIS_WIDTH / 2);
            gl.Vertex(AXIS_LENGTH, -AXIS_WIDTH / 2, -AXIS_WIDTH / 2);

            // top X axis side
            gl.Vertex(0, AXIS_WIDTH / 2, -AXIS_WIDTH / 2);
            gl.Vertex(AXIS_LENGTH, AXIS_WIDTH / 2, -AXIS_WIDTH / 2);
            gl.Vertex(AXIS_LENGTH, AXIS_WIDTH / 2, AXIS_WIDTH / 2);
            gl.Vertex(0, AXIS_WIDTH / 2, AXIS_WIDTH / 2);

            // bottom X axis side
            gl.Vertex(AXIS_LENGTH, -AXIS_WIDTH / 2, -AXIS_WIDTH / 2);
            gl.Vertex(0, -AXIS_WIDTH / 2, -AXIS_WIDTH / 2);
            gl.Vertex(0, -AXIS_WIDTH / 2, AXIS_WIDTH / 2);
            gl.Vertex(AXIS_LENGTH, -AXIS_WIDTH / 2, AXIS_WIDTH / 2);

            // arrow
            gl.Color(AXIS_X_COLOR[0] * 0.5, AXIS_X_COLOR[1] * 0.5, AXIS_X_COLOR[2] * 0.5);
            gl.Vertex(AXIS_LENGTH, AXIS_ARROW_WIDTH / 2, -AXIS_ARROW_WIDTH / 2);
            gl.Vertex(AXIS_LENGTH, AXIS_ARROW_WIDTH / 2, AXIS_ARROW_WIDTH / 2);
            gl.Vertex(AXIS_LENGTH, -AXIS_ARROW_WIDTH / 2, AXIS_ARROW_WIDTH / 2);
            gl.Vertex(AXIS_LENGTH, -AXIS_ARROW_WIDTH / 2, -AXIS_ARROW_WIDTH / 2);

            // right Y axis side
            gl.Color(AXIS_Y_COLOR[0], AXIS_Y_COLOR[1], AXIS_Y_COLOR[2]);
            gl.Vertex(AXIS_WIDTH / 2, AXIS_LENGTH, AXIS_WIDTH / 2);
            gl.Vertex(AXIS_WIDTH / 2, AXIS_LENGTH, -AXIS_WIDTH / 2);
            gl.Vertex(AXIS_WIDTH / 2, 0, -AXIS_WIDTH / 2);
            gl.Vertex(AXIS_WIDTH / 2, 0, AXIS_WIDTH / 2);

            // left Y axis side
            gl.Vertex(-AXIS_WIDTH / 2, AXIS_LENGTH, -AXIS_WIDTH / 2);
            gl.Vertex(-AXIS_WIDTH / 2, AXIS_LENGTH, AXIS_WIDTH / 2);
            gl.Vertex(-AXIS_WIDTH / 2, 0, AXIS_WIDTH / 2);
            gl.Vertex(-AXIS_WIDTH / 2, 0, -AXIS_WIDTH / 2);

            // back Y axis side
            gl.Vertex(-AXIS_WIDTH / 2, AXIS_LENGTH, AXIS_WIDTH / 2);
            gl.Vertex(AXIS_WIDTH / 2, AXIS_LENGTH, AXIS_WIDTH / 2);
            gl.Vertex(AXIS_WIDTH / 2, 0, AXIS_WIDTH / 2);
            gl.Vertex(-AXIS_WIDTH / 2, 0, AXIS_WIDTH / 2);

            // front Y axis side
            gl.Vertex(AXIS_WIDTH / 2, AXIS_LENGTH, -AXIS_WIDTH / 2);
            gl.Vertex(-AXIS_WIDTH / 2, AXIS_LENGTH, -AXIS_WIDTH / 2);
            gl.Vertex(-AXIS_WIDTH / 2, 0, -AXIS_WIDTH / 2);
            gl.Vertex(AXIS_WIDTH / 2, 0, -AXIS_WIDTH / 2);

            // arrow
            gl.Color(AXIS_Y_COLOR[0] * 0.5, AXIS_Y_COLOR[1] * 0.5, AXIS_Y_COLOR[2] * 0.5);
            gl.Vertex(AXIS_ARROW_WIDTH / 2, AXIS_LENGTH, AXIS_ARROW_WIDTH / 2);
            gl.Vertex(AXIS_ARROW_WIDTH / 2, AXIS_LENGTH, -AXIS_ARROW_WIDTH / 2);
            gl.Vertex(-AXIS_ARROW_WIDTH / 2, AXIS_LENGTH, -AXIS_ARROW_WIDTH / 2);
            gl.Vertex(-AXIS_ARROW_WIDTH / 2, AXIS_LENGTH, AXIS_ARROW_WIDTH / 2);

            // top Z axis side
            gl.Color(AXIS_Z_COLOR[0], AXIS_Z_COLOR[1], AXIS_Z_COLOR[2]);
            gl.Vertex(AXIS_WIDTH / 2, -AXIS_WIDTH / 2, -AXIS_LENGTH);
            gl.Vertex(-AXIS_WIDTH / 2, -AXIS_WIDTH / 2, -AXIS_LENGTH);
            gl.Vertex(-AXIS_WIDTH / 2, -AXIS_WIDTH / 2, 0);
            gl.Vertex(AXIS_WIDTH / 2, -AXIS_WIDTH / 2, 0);

            // bottom Z axis side
            gl.Vertex(-AXIS_WIDTH / 2, AXIS_WIDTH / 2, -AXIS_LENGTH);
            gl.Vertex(AXIS_WIDTH / 2, AXIS_WIDTH / 2, -AXIS_LENGTH);
            gl.Vertex(AXIS_WIDTH / 2, AXIS_WIDTH / 2, 0);
            gl.Vertex(-AXIS_WIDTH / 2, AXIS_WIDTH / 2, 0);

            // left Z axis side
            gl.Vertex(-AXIS_WIDTH / 2, -AXIS_WIDTH / 2, -AXIS_LENGTH);
            gl.Vertex(-AXIS_WIDTH / 2, AXIS_WIDTH / 2, -AXIS_LENGTH);
            gl.Vertex(-AXIS_WIDTH / 2, AXIS_WIDTH / 2, 0);
            gl.Vertex(-AXIS_WIDTH / 2, -AXIS_WIDTH / 2, 0);

            // right Z axis side
            gl.Vertex(AXIS_WIDTH / 2, AXIS_WIDTH / 2, -AXIS_LENGTH);
            gl.Vertex(AXIS_WIDTH / 2, -AXIS_WIDTH / 2, -AXIS_LENGTH);
            gl.Vertex(AXIS_WIDTH / 2, -AXIS_WIDTH / 2, 0);
            gl.Vertex(AXIS_WIDTH / 2, AXIS_WIDTH / 2, 0);

            // arrow
            gl.Color(AXIS_Z_COLOR[0] * 0.5, AXIS_Z_COLOR[1] * 0.5, AXIS_Z_COLOR[2] * 0.5);
            gl.Vertex(AXIS_ARROW_WIDTH / 2, AXIS_ARROW_WIDTH / 2, -AXIS_LENGTH);
            gl.Vertex(AXIS_ARROW_WIDTH / 2, -AXIS_ARROW_WIDTH / 2, -AXIS_LENGTH);
            gl.Vertex(-AXIS_ARROW_WIDTH / 2, -AXIS_ARROW_WIDTH / 2, -AXIS_LENGTH);
            gl.Vertex(-AXIS_ARROW_WIDTH / 2, AXIS_ARROW_WIDTH / 2, -AXIS_LENGTH);

            gl.End();

            // Each tip is a four-sided pyramid rising from the base square to a point
            // AXIS_ARROW_LENGTH beyond the shaft, in the axis colour. The Z tip lies along -Z,
            // matching the Z negation used for scene points.
            gl.Begin(OpenGL.GL_TRIANGLES);

            // top X axis arrow
            gl.Color(AXIS_X_COLOR[0], AXIS_X_COLOR[1], AXIS_X_COLOR[2]);
            gl.Vertex(AXIS_LENGTH, -AXIS_ARROW_WIDTH / 2, AXIS_ARROW_WIDTH / 2);
            gl.Vertex(AXIS_LENGTH, AXIS_ARROW_WIDTH / 2, AXIS_ARROW_WIDTH / 2);
            gl.Vertex(AXIS_LENGTH + AXIS_ARROW_LENGTH, 0, 0);

            // right X axis arrow
            gl.Vertex(AXIS_LENGTH, AXIS_ARROW_WIDTH / 2, -AXIS_ARROW_WIDTH / 2);
            gl.Vertex(AXIS_LENGTH, -AXIS_ARROW_WIDTH / 2, -AXIS_ARROW_WIDTH / 2);
            gl.Vertex(AXIS_LENGTH + AXIS_ARROW_LENGTH, 0, 0);

            // bottom X axis arrow
            gl.Vertex(AXIS_LENGTH, -AXIS_ARROW_WIDTH / 2, -AXIS_ARROW_WIDTH / 2);
            gl.Vertex(AXIS_LENGTH, -AXIS_ARROW_WIDTH / 2, AXIS_ARROW_WIDTH / 2);
            gl.Vertex(AXIS_LENGTH + AXIS_ARROW_LENGTH, 0, 0);

            // left X axis arrow
            gl.Vertex(AXIS_LENGTH, AXIS_ARROW_WIDTH / 2, AXIS_ARROW_WIDTH / 2);
            gl.Vertex(AXIS_LENGTH, AXIS_ARROW_WIDTH / 2, -AXIS_ARROW_WIDTH / 2);
            gl.Vertex(AXIS_LENGTH + AXIS_ARROW_LENGTH, 0, 0);

            // top Y axis arrow
            gl.Color(AXIS_Y_COLOR[0], AXIS_Y_COLOR[1], AXIS_Y_COLOR[2]);
            gl.Vertex(AXIS_ARROW_WIDTH / 2, AXIS_LENGTH, AXIS_ARROW_WIDTH / 2);
            gl.Vertex(-AXIS_ARROW_WIDTH / 2, AXIS_LENGTH, AXIS_ARROW_WIDTH / 2);
            gl.Vertex(0, AXIS_LENGTH + AXIS_ARROW_LENGTH, 0);

            // right Y axis arrow
            gl.Vertex(-AXIS_ARROW_WIDTH / 2, AXIS_LENGTH, -AXIS_ARROW_WIDTH / 2);
            gl.Vertex(AXIS_ARROW_WIDTH / 2, AXIS_LENGTH, -AXIS_ARROW_WIDTH / 2);
            gl.Vertex(0, AXIS_LENGTH + AXIS_ARROW_LENGTH, 0);

            // bottom Y axis arrow
            gl.Vertex(-AXIS_ARROW_WIDTH / 2, AXIS_LENGTH, AXIS_ARROW_WIDTH / 2);
            gl.Vertex(-AXIS_ARROW_WIDTH / 2, AXIS_LENGTH, -AXIS_ARROW_WIDTH / 2);
            gl.Vertex(0, AXIS_LENGTH + AXIS_ARROW_LENGTH, 0);

            // left Y axis arrow
            gl.Vertex(AXIS_ARROW_WIDTH / 2, AXIS_LENGTH, -AXIS_ARROW_WIDTH / 2);
            gl.Vertex(AXIS_ARROW_WIDTH / 2, AXIS_LENGTH, AXIS_ARROW_WIDTH / 2);
            gl.Vertex(0, AXIS_LENGTH + AXIS_ARROW_LENGTH, 0);

            // top Z axis arrow
            gl.Color(AXIS_Z_COLOR[0], AXIS_Z_COLOR[1], AXIS_Z_COLOR[2]);
            gl.Vertex(AXIS_ARROW_WIDTH / 2, AXIS_ARROW_WIDTH / 2, -AXIS_LENGTH);
            gl.Vertex(-AXIS_ARROW_WIDTH / 2, AXIS_ARROW_WIDTH / 2, -AXIS_LENGTH);
            gl.Vertex(0, 0, -AXIS_LENGTH - AXIS_ARROW_LENGTH);

            // right Z axis arrow
            gl.Vertex(-AXIS_ARROW_WIDTH / 2, -AXIS_ARROW_WIDTH / 2, -AXIS_LENGTH);
            gl.Vertex(AXIS_ARROW_WIDTH / 2, -AXIS_ARROW_WIDTH / 2, -AXIS_LENGTH);
            gl.Vertex(0, 0, -AXIS_LENGTH - AXIS_ARROW_LENGTH);

            // bottom Z axis arrow
            gl.Vertex(-AXIS_ARROW_WIDTH / 2, AXIS_ARROW_WIDTH / 2, -AXIS_LENGTH);
            gl.Vertex(-AXIS_ARROW_WIDTH / 2, -AXIS_ARROW_WIDTH / 2, -AXIS_LENGTH);
            gl.Vertex(0, 0, -AXIS_LENGTH - AXIS_ARROW_LENGTH);

            // left Z axis arrow
            gl.Vertex(AXIS_ARROW_WIDTH / 2, -AXIS_ARROW_WIDTH / 2, -AXIS_LENGTH);
            gl.Vertex(AXIS_ARROW_WIDTH / 2, AXIS_ARROW_WIDTH / 2, -AXIS_LENGTH);
            gl.Vertex(0, 0, -AXIS_LENGTH - AXIS_ARROW_LENGTH);

            gl.End();

            // The matrix mode is still projection here, so this first pop restores the projection
            // from Resized, and the second pop restores the model-view.
            gl.PopMatrix();
            gl.MatrixMode(OpenGL.GL_MODELVIEW);
            gl.PopMatrix();

            gl.Flush();

            // Computes the X label's anchor on the CPU. The anchor is a point 0.44 along the X
            // axis, twice the tip length past the shaft, taken through rotations by the negated
            // observer angles, a translation, the perspective and a corner shift. Because
            // Translate negates its arguments, the two translations shift by +1.37 on Z and by
            // +0.75 times W on X and Y.
            Vector4x1 pos = Matrix4x4.Translate(-1.0 + 2 * AXIS_LEFT_OFFSET, -1.0 + 2 * AXIS_BOTTOM_OFFSET, 0.0) *
              Matrix4x4.Perspective(2 * dw, 2 * dh, 1.0, 1000.0) *
              Matrix4x4.Translate(0.0, 0.0, -(1.0 + AXIS_LENGTH + AXIS_ARROW_LENGTH)) *
              Matrix4x4.RotationX(-observer_angle.Y) * Matrix4x4.RotationY(-observer_angle.X) *
              new Vector4x1(AXIS_LENGTH + 2 * AXIS_ARROW_LENGTH, 0.0, 0.0);
            // The label's screen position is pos.X and pos.Y divided by -pos.Z, with X further
            // multiplied by the screen ratio. The letter's size is twice the tip width, and its
            // colour is the axis colour.
            font.RenderTextGL(gl, "X", (float)pos.X * (float)font.ScreenRatio / -(float)pos.Z,
              (float)pos.Y / -(float)pos.Z, 2 * AXIS_ARROW_WIDTH, AXIS_X_COLOR);

            // The same anchor chain is used for the Y label, at 0.44 up the Y axis.
            pos = Matrix4x4.Translate(-1.0 + 2 * AXIS_LEFT_OFFSET, -1.0 + 2 * AXIS_BOTTOM_OFFSET, 0.0) *
              Matrix4x4.Perspective(2 * dw, 2 * dh, 1.0, 1000.0) *
              Matrix4x4.Translate(0.0, 0.0, -(1.0 + AXIS_LENGTH + AXIS_ARROW_LENGTH)) *
              Matrix4x4.RotationX(-observer_angle.Y) * Matrix4x4.RotationY(-observer_angle.X) *
              new Vector4x1(0.0, AXIS_LENGTH + 2 * AXIS_ARROW_LENGTH, 0.0);
            font.RenderTextGL(gl, "Y", (float)pos.X * (float)font.ScreenRatio / -(float)pos.Z,
              (float)pos.Y / -(float)pos.Z, 2 * AXIS_ARROW_WIDTH, AXIS_Y_COLOR);

            // The same chain is used for the Z label, at 0.44 along -Z to match the drawn Z axis.
            pos = Matrix4x4.Translate(-1.0 + 2 * AXIS_LEFT_OFFSET, -1.0 + 2 * AXIS_BOTTOM_OFFSET, 0.0) *
              Matrix4x4.Perspective(2 * dw, 2 * dh, 1.0, 1000.0) *
              Matrix4x4.Translate(0.0, 0.0, -(1.0 + AXIS_LENGTH + AXIS_ARROW_LENGTH)) *
              Matrix4x4.RotationX(-observer_angle.Y) * Matrix4x4.RotationY(-observer_angle.X) *
              new Vector4x1(0.0, 0.0, -AXIS_LENGTH - 2 * AXIS_ARROW_LENGTH, 1.0);
            font.RenderTextGL(gl, "Z", (float)pos.X * (float)font.ScreenRatio / -(float)pos.Z,
           (float)pos.Y / -(float)pos.Z, 2 * AXIS_ARROW_WIDTH, AXIS_Z_COLOR);
        }

        /// <summary>
        /// Draws each cloud point as a small pentagon in its packed colour. While a box is selected
        /// and Ctrl or Shift is held, points outside that box in image position or depth are drawn
        /// at a quarter opacity, so the box's contents stand out.
        /// </summary>
        private void OpenGLControl_DrawPoints(OpenGL gl)
        {
            // Becomes true only when a selection exists and an edit modifier is held; with no
            // selection the key state is not read.
            bool show_in_out = false;

            if (this.objects.SelectedIndex >= 0)
            {
                MouseAction action = GetMouseActionByKeyPressed();
                if (action == MouseAction.Selection || action == MouseAction.Vectors)
                    show_in_out = true;
            }

            gl.Enable(OpenGL.GL_DEPTH_TEST);
            // Blending is switched on only for the dimming case and is switched off again at the
            // end, so other passes are not blended.
            if (show_in_out)
            {
                gl.Enable(OpenGL.GL_BLEND);
                gl.BlendFunc(OpenGL.GL_SRC_ALPHA, OpenGL.GL_ONE_MINUS_SRC_ALPHA);
            }

            gl.MatrixMode(OpenGL.GL_MODELVIEW);
            gl.PushMatrix();
            gl.LoadIdentity();
            gl.Rotate((float)observer_angle.Y, (float)observer_angle.X, 0.0f);
            gl.Translate(-(float)observer_pos.X, -(float)observer_pos.Y, -(float)observer_pos.Z);

            // Corners of a regular pentagon of radius point_radius, at 72-degree steps starting
            // straight up: (0, 1), then (cos 18°, sin 18°) ≈ (0.95, 0.31), and so on, all scaled
            // by the radius.
            var relative_pos = new Vector4x1[5];
            var relative_pos_cam = new Vector4x1[5];
            relative_pos[0] = new Vector4x1(0.0 * point_radius, 1.0 * point_radius, 0.0);
            relative_pos[1] = new Vector4x1(0.95 * point_radius, 0.31 * point_radius, 0.0);
            relative_pos[2] = new Vector4x1(0.59 * point_radius, -0.81 * point_radius, 0.0);
            relative_pos[3] = new Vector4x1(-0.59 * point_radius, -0.81 * point_radius, 0.0);
            relative_pos[4] = new Vector4x1(-0.95 * point_radius, 0.31 * point_radius, 0.0);
            // The pentagon outline is rotated by the observer's yaw and pitch, so every marker is
            // oriented with the view rather than lying flat in a fixed plane. The five rotated
            // offsets are computed once and shared by all points.
            relative_pos_cam[0] = Matrix4x4.RotationY(observer_angle.X) * Matrix4x4.RotationX(observer_angle.Y) * relative_pos[0];
            relative_pos_cam[1] = Matrix4x4.RotationY(observer_angle.X) * Matrix4x4.RotationX(observer_angle.Y) * relative_pos[1];
            relative_pos_cam[2] = Matrix4x4.RotationY(observer_angle.X) * Matrix4x4.RotationX(observer_angle.Y) * relative_pos[2];
            relative_pos_cam[3] = Matrix4x4.RotationY(observer_angle.X) * Matrix4x4.RotationX(observer_angle.Y) * relative_pos[3];
            relative_pos_cam[4] = Matrix4x4.RotationY(observer_angle.X) * Matrix4x4.RotationX(observer_angle.Y) * relative_pos[4];

            gl.Begin(OpenGL.GL_TRIANGLES);

            var selected = this.objects.Selected;
            // The camera pose and field of view are wrapped for Cast3DPoint once per frame, not
            // once per point.
            var cameraPos = new ClientThread.CameraPos(cam_pos, cam_angle);
            var cameraFov = new ClientThread.CameraFOV(cam_fov.X, cam_fov.Y);
            for (int i = 0; i < point_cloud.Count; i += 1)
            {
                var point = point_cloud.Point(i);
                // Only the drawn position is scaled; the image-position and depth tests below use
                // the unscaled point.
                double x = point.X * POINT_CLOUD_SCALE;
                double y = point.Y * POINT_CLOUD_SCALE;
                double z = point.Z * POINT_CLOUD_SCALE;

                double alpha = 1.0;
                if (show_in_out)
                {
                    // Projects the unscaled point into the capture camera's image. An off-image
                    // point returns (-1, -1), which falls outside any box that starts at 0 or
                    // more.
                    var point2D = Cast3DPoint(point, cameraPos, cameraFov);

                    // A point keeps full opacity only if its image X and Y lie within the box's
                    // position and size, and its Z lies within the box's depth range measured from
                    // the camera's Z. Example: a box at X 0.4 with width 0.2 passes image X 0.55
                    // and dims image X 0.65.
                    if (point2D.X < selected.Position.X || point2D.X > selected.Position.X + selected.Size.X ||
                        point2D.Y < selected.Position.Y || point2D.Y > selected.Position.Y + selected.Size.Y ||
                        point.Z < (selected.Position.Z + cameraPos.Position.Z) || point.Z > (selected.Position.Z + cameraPos.Position.Z + selected.Size.Z))
                    {
                        alpha = 0.25;
                    }
                }

                // Colour is packed as 0xRRGGBB, and each byte is divided by 256, so 0x3366FF gives
                // about 0.199, 0.398 and 0.996.
                gl.Color(((point.Color >> 16) & 0xFF) / 256.0,
                  ((point.Color >> 8) & 0xFF) / 256.0,
                  (point.Color & 0xFF) / 256.0, alpha);
                // The pentagon is split into three triangles: 0-1-4, 4-1-2 and 4-2-3. Their
                // winding has to stay consistent with the CW front face set at initialisation,
                // because face culling is enabled. Z is negated to turn the data's
                // forward-positive depth into OpenGL's forward-negative Z.
                gl.Vertex(x + relative_pos_cam[0].X, y + relative_pos_cam[0].Y, -z - relative_pos_cam[0].Z);
                gl.Vertex(x + relative_pos_cam[1].X, y + relative_pos_cam[1].Y, -z - relative_pos_cam[1].Z);
                gl.Vertex(x + relative_pos_cam[4].X, y + relative_pos_cam[4].Y, -z - relative_pos_cam[4].Z);
                gl.Vertex(x + relative_pos_cam[4].X, y + relative_pos_cam[4].Y, -z - relative_pos_cam[4].Z);
                gl.Vertex(x + relative_pos_cam[1].X, y + relative_pos_cam[1].Y, -z - relative_pos_cam[1].Z);
                gl.Vertex(x + relative_pos_cam[2].X, y + relative_pos_cam[2].Y, -z - relative_pos_cam[2].Z);
                gl.Vertex(x + relative_pos_cam[4].X, y + relative_pos_cam[4].Y, -z - relative_pos_cam[4].Z);
                gl.Vertex(x + relative_pos_cam[2].X, y + relative_pos_cam[2].Y, -z - relative_pos_cam[2].Z);
                gl.Vertex(x + relative_pos_cam[3].X, y + relative_pos_cam[3].Y, -z - relative_pos_cam[3].Z);
            }

            gl.End();

            gl.PopMatrix();

            if (show_in_out)
                gl.Disable(OpenGL.GL_BLEND);

            gl.Flush();
        }

        /// <summary>
        /// Draws a yellow pentagon, shaped and turned like the cloud markers, at the capture
        /// camera's position scaled into drawing units.
        /// </summary>
        private void OpenGLControl_DrawObjects(OpenGL gl)
        {
            gl.Enable(OpenGL.GL_DEPTH_TEST);

            gl.MatrixMode(OpenGL.GL_MODELVIEW);
            gl.PushMatrix();
            gl.LoadIdentity();
            gl.Rotate((float)observer_angle.Y, (float)observer_angle.X, 0.0f);
            gl.Translate(-(float)observer_pos.X, -(float)observer_pos.Y, -(float)observer_pos.Z);

            var relative_pos = new Vector4x1[5];
            var relative_pos_cam = new Vector4x1[5];
            relative_pos[0] = new Vector4x1(0.0 * point_radius, 1.0 * point_radius, 0.0);
            relative_pos[1] = new Vector4x1(0.95 * point_radius, 0.31 * point_radius, 0.0);
            relative_pos[2] = new Vector4x1(0.59 * point_radius, -0.81 * point_radius, 0.0);
            relative_pos[3] = new Vector4x1(-0.59 * point_radius, -0.81 * point_radius, 0.0);
            relative_pos[4] = new Vector4x1(-0.95 * point_radius, 0.31 * point_radius, 0.0);
            relative_pos_cam[0] = Matrix4x4.RotationY(observer_angle.X) * Matrix4x4.RotationX(observer_angle.Y) * relative_pos[0];
            relative_pos_cam[1] = Matrix4x4.RotationY(observer_angle.X) * Matrix4x4.RotationX(observer_angle.Y) * relative_pos[1];
            relative_pos_cam[2] = Matrix4x4.RotationY(observer_angle.X) * Matrix4x4.RotationX(observer_angle.Y) * relative_pos[2];
            relative_pos_cam[3] = Matrix4x4.RotationY(observer_angle.X) * Matrix4x4.RotationX(observer_angle.Y) * relative_pos[3];
            relative_pos_cam[4] = Matrix4x4.RotationY(observer_angle.X) * Matrix4x4.RotationX(observer_angle.Y) * relative_pos[4];

            gl.Begin(OpenGL.GL_TRIANGLES);
            gl.Color(1.0f, 1.0f, 0.0f);

            // Z is negated when it is sent to OpenGL, as with the cloud points, so the marker sits
            // where a point at the camera's coordinates would be drawn.
            double x = cam_pos.X * POINT_CLOUD_SCALE;
            double y = cam_pos.Y * POINT_CLOUD_SCALE;
            double z = cam_pos.Z * POINT_CLOUD_SCALE;

            gl.Vertex(x + relative_pos_cam[0].X, y + relative_pos_cam[0].Y, -z - relative_pos_cam[0].Z);
            gl.Vertex(x + relative_pos_cam[1].X, y + relative_pos_cam[1].Y, -z - relative_pos_cam[1].Z);
            gl.Vertex(x + relative_pos_cam[4].X, y + relative_pos_cam[4].Y, -z - relative_pos_cam[4].Z);
            gl.Vertex(x + relative_pos_cam[4].X, y + relative_pos_cam[4].Y, -z - relative_pos_cam[4].Z);
            gl.Vertex(x + relative_pos_cam[1].X, y + relative_pos_cam[1].Y, -z - relative_pos_cam[1].Z);
            gl.Vertex(x + relative_pos_cam[2].X, y + relative_pos_cam[2].Y, -z - relative_pos_cam[2].Z);
            gl.Vertex(x + relative_pos_cam[4].X, y + relative_pos_cam[4].Y, -z - relative_pos_cam[4].Z);
            gl.Vertex(x + relative_pos_cam[2].X, y + relative_pos_cam[2].Y, -z - relative_pos_cam[2].Z);
            gl.Vertex(x + relative_pos_cam[3].X, y + relative_pos_cam[3].Y, -z - relative_pos_cam[3].Z);

            gl.End();

            gl.PopMatrix();

            gl.Flush();
        }

        /// <summary>
        /// Turns a box coordinate, made of normalized image X and Y plus a depth in Z, into a
        /// camera-relative world point at that depth in front of the capture camera. Example, with
        /// the camera at the origin, zero angles and FOV 30 by 60: (0.687, 0.5, 1) gives
        /// screen_width = 0.5 / tan(15°) ≈ 1.866, an angle of atan(0.187 / 1.866) ≈ 5.71° and X =
        /// tan(5.71°) ≈ 0.1 at Z = 1, which undoes Cast3DPoint for that case.
        /// </summary>
        private Point3D CastCameraPoint(Point3D point)
        {
            if (point == null)
                throw new ArgumentNullException("point");

            // Distance from the eye to an image plane of width 1 that spans the horizontal field
            // of view; screen_height is the same for the vertical field of view.
            double screen_width = 0.5 / Math.Tan(cam_fov.X * Math.PI / 360.0);
            double screen_height = 0.5 / Math.Tan(cam_fov.Y * Math.PI / 360.0);

            // Yaw is added here, where Cast3DPoint subtracts it. The vertical angle is negated
            // because image Y grows downward.
            double angle_h = Math.Atan((point.X - 0.5) / screen_width) * 180.0 / Math.PI + cam_angle.X;
            double angle_v = -Math.Atan((point.Y - 0.5) / screen_height) * 180.0 / Math.PI + cam_angle.Y;

            // X and Y spread with depth, so one image rectangle covers a wider world area at
            // larger Z, and a box is drawn as a truncated pyramid. When Position.Z is 0, the near
            // face collapses to the camera position.
            return new Point3D(cam_pos.X + point.Z * Math.Tan(angle_h * Math.PI / 180.0),
                cam_pos.Y + point.Z * Math.Tan(angle_v * Math.PI / 180.0),
                cam_pos.Z + point.Z);
        }

        /// <summary>
        /// Draws every object box as twelve edges through CastCameraPoint. The selected box is
        /// yellow and also gets a sight line from the camera plus its in and out direction markers.
        /// Boxes with any non-zero direction angle are orange, and the rest are magenta.
        /// </summary>
        private void OpenGLControl_DrawSelected(OpenGL gl)
        {
            gl.Enable(OpenGL.GL_DEPTH_TEST);

            gl.MatrixMode(OpenGL.GL_MODELVIEW);
            gl.PushMatrix();
            gl.LoadIdentity();
            gl.Rotate((float)observer_angle.Y, (float)observer_angle.X, 0.0f);
            gl.Translate(-(float)observer_pos.X, -(float)observer_pos.Y, -(float)observer_pos.Z);

            gl.Begin(OpenGL.GL_LINES);

            var camera_pos = new Point3D(cam_pos.X, cam_pos.Y, cam_pos.Z);
            var selected = this.objects.SelectedIndex;
            var list = this.objects.All;

            for (int i = 0; i < list.Count; i += 1)
            {
                if (i == selected)
                {
                    gl.Color(1.0f, 1.0f, 0.0f);

                    var center = list[i].Position;
                    var center_size = list[i].Size;
                    // The selected box's centre is taken halfway across each size, in image
                    // coordinates and depth, and turned into a world point; all of the extra lines
                    // start from it.
                    var center_rev = CastCameraPoint(new Point3D(center.X + center_size.X * 0.5, center.Y + center_size.Y * 0.5, center.Z + center_size.Z * 0.5));

                    // Line from the camera to the box centre, in drawing units.
                    gl.Vertex(camera_pos.X * POINT_CLOUD_SCALE, camera_pos.Y * POINT_CLOUD_SCALE, -camera_pos.Z * POINT_CLOUD_SCALE);
                    gl.Vertex(center_rev.X * POINT_CLOUD_SCALE, center_rev.Y * POINT_CLOUD_SCALE, -center_rev.Z * POINT_CLOUD_SCALE);

                    gl.Color(0.0f, 1.0f, 0.0f);

                    var vector = list[i].VectorIn;
                    // The in direction holds pitch in X and yaw in Y, in degrees. Its end lies 0.5
                    // from the centre along (sin yaw cos pitch, sin pitch, -cos yaw cos pitch), so
                    // at yaw 0 and pitch 0 the end is 0.5 smaller in depth, toward the camera.
                    var vector_end = new Point3D(center_rev.X + VECTOR_LENGTH * Math.Sin(vector.Y * Math.PI / 180.0) * Math.Cos(vector.X * Math.PI / 180.0),
                      center_rev.Y + VECTOR_LENGTH * Math.Sin(vector.X * Math.PI / 180.0),
                      center_rev.Z - VECTOR_LENGTH * Math.Cos(vector.Y * Math.PI / 180.0) * Math.Cos(vector.X * Math.PI / 180.0));
                    gl.Vertex(vector_end.X * POINT_CLOUD_SCALE, vector_end.Y * POINT_CLOUD_SCALE, -vector_end.Z * POINT_CLOUD_SCALE);
                    gl.Vertex(center_rev.X * POINT_CLOUD_SCALE, center_rev.Y * POINT_CLOUD_SCALE, -center_rev.Z * POINT_CLOUD_SCALE);

                    // The second line shows the direction's yaw alone, at half length, in the
                    // horizontal plane through the centre.
                    vector_end = new Point3D(center_rev.X + VECTOR_LENGTH * 0.5 * Math.Sin(vector.Y * Math.PI / 180.0),
                      center_rev.Y,
                      center_rev.Z - VECTOR_LENGTH * 0.5 * Math.Cos(vector.Y * Math.PI / 180.0));
                    gl.Vertex(vector_end.X * POINT_CLOUD_SCALE, vector_end.Y * POINT_CLOUD_SCALE, -vector_end.Z * POINT_CLOUD_SCALE);
                    gl.Vertex(center_rev.X * POINT_CLOUD_SCALE, center_rev.Y * POINT_CLOUD_SCALE, -center_rev.Z * POINT_CLOUD_SCALE);

                    // Ten short segments at radius 0.2 sweep the pitch from 0 up to the full angle
                    // at the same yaw, marking the pitch as an arc. Segment j runs from j / 10 to
                    // (j + 1) / 10 of the pitch.
                    for (int j = 0; j < 10; j += 1)
                    {
                        vector_end = new Point3D(center_rev.X + VECTOR_LENGTH * 0.4 * Math.Sin(vector.Y * Math.PI / 180.0) * Math.Cos(j / 10.0 * vector.X * Math.PI / 180.0),
                          center_rev.Y + VECTOR_LENGTH * 0.4 * Math.Sin(j / 10.0 * vector.X * Math.PI / 180.0),
                          center_rev.Z - VECTOR_LENGTH * 0.4 * Math.Cos(vector.Y * Math.PI / 180.0) * Math.Cos(j / 10.0 * vector.X * Math.PI / 180.0));
                        var vector_end2 = new Point3D(center_rev.X + VECTOR_LENGTH * 0.4 * Math.Sin(vector.Y * Math.PI / 180.0) * Math.Cos((j + 1.0) / 10.0 * vector.X * Math.PI / 180.0),
                          center_rev.Y + VECTOR_LENGTH * 0.4 * Math.Sin((j + 1.0) / 10.0 * vector.X * Math.PI / 180.0),
                          center_rev.Z - VECTOR_LENGTH * 0.4 * Math.Cos(vector.Y * Math.PI / 180.0) * Math.Cos((j + 1.0) / 10.0 * vector.X * Math.PI / 180.0));
                        gl.Vertex(vector_end.X * POINT_CLOUD_SCALE, vector_end.Y * POINT_CLOUD_SCALE, -vector_end.Z * POINT_CLOUD_SCALE);
                        gl.Vertex(vector_end2.X * POINT_CLOUD_SCALE, vector_end2.Y * POINT_CLOUD_SCALE, -vector_end2.Z * POINT_CLOUD_SCALE);
                    }

                    gl.Color(1.0f, 0.0f, 0.0f);

                    // The out direction gets the same three markers, in red.
                    vector = list[i].VectorOut;
                    vector_end = new Point3D(center_rev.X + VECTOR_LENGTH * Math.Sin(vector.Y * Math.PI / 180.0) * Math.Cos(vector.X * Math.PI / 180.0),
                      center_rev.Y + VECTOR_LENGTH * Math.Sin(vector.X * Math.PI / 180.0),
                      center_rev.Z - VECTOR_LENGTH * Math.Cos(vector.Y * Math.PI / 180.0) * Math.Cos(vector.X * Math.PI / 180.0));
                    gl.Vertex(vector_end.X * POINT_CLOUD_SCALE, vector_end.Y * POINT_CLOUD_SCALE, -vector_end.Z * POINT_CLOUD_SCALE);
                    gl.Vertex(center_rev.X * POINT_CLOUD_SCALE, center_rev.Y * POINT_CLOUD_SCALE, -center_rev.Z * POINT_CLOUD_SCALE);

                    vector_end = new Point3D(center_rev.X + VECTOR_LENGTH * 0.5 * Math.Sin(vector.Y * Math.PI / 180.0),
                      center_rev.Y,
                      center_rev.Z - VECTOR_LENGTH * 0.5 * Math.Cos(vector.Y * Math.PI / 180.0));
                    gl.Vertex(vector_end.X * POINT_CLOUD_SCALE, vector_end.Y * POINT_CLOUD_SCALE, -vector_end.Z * POINT_CLOUD_SCALE);
                    gl.Vertex(center_rev.X * POINT_CLOUD_SCALE, center_rev.Y * POINT_CLOUD_SCALE, -center_rev.Z * POINT_CLOUD_SCALE);

                    for (int j = 0; j < 10; j += 1)
                    {
                        vector_end = new Point3D(center_rev.X + VECTOR_LENGTH * 0.4 * Math.Sin(vector.Y * Math.PI / 180.0) * Math.Cos(j / 10.0 * vector.X * Math.PI / 180.0),
                          center_rev.Y + VECTOR_LENGTH * 0.4 * Math.Sin(j / 10.0 * vector.X * Math.PI / 180.0),
                          center_rev.Z - VECTOR_LENGTH * 0.4 * Math.Cos(vector.Y * Math.PI / 180.0) * Math.Cos(j / 10.0 * vector.X * Math.PI / 180.0));
                        var vector_end2 = new Point3D(center_rev.X + VECTOR_LENGTH * 0.4 * Math.Sin(vector.Y * Math.PI / 180.0) * Math.Cos((j + 1.0) / 10.0 * vector.X * Math.PI / 180.0),
                          center_rev.Y + VECTOR_LENGTH * 0.4 * Math.Sin((j + 1.0) / 10.0 * vector.X * Math.PI / 180.0),
                          center_rev.Z - VECTOR_LENGTH * 0.4 * Math.Cos(vector.Y * Math.PI / 180.0) * Math.Cos((j + 1.0) / 10.0 * vector.X * Math.PI / 180.0));
                        gl.Vertex(vector_end.X * POINT_CLOUD_SCALE, vector_end.Y * POINT_CLOUD_SCALE, -vector_end.Z * POINT_CLOUD_SCALE);
                        gl.Vertex(vector_end2.X * POINT_CLOUD_SCALE, vector_end2.Y * POINT_CLOUD_SCALE, -vector_end2.Z * POINT_CLOUD_SCALE);
                    }

                    // Switches back to yellow, so the box edges drawn after this branch take the
                    // selection colour.
                    gl.Color(1.0f, 1.0f, 0.0f);
                }
                else if (list[i].VectorIn.X != 0.0 || list[i].VectorIn.Y != 0.0 ||
                  list[i].VectorOut.X != 0.0 || list[i].VectorOut.Y != 0.0)
                {
                    // Orange marks a box whose in or out angles have been set to anything but
                    // zero.
                    gl.Color(1.0f, 0.5f, 0.0f);
                }
                else
                {
                    // Magenta marks a box with no direction set.
                    gl.Color(1.0f, 0.0f, 1.0f);
                }
                var position = list[i].Position;
                var size = list[i].Size;

                // Corners 1 to 4 form the near face at depth Position.Z, and corners 5 to 8 form
                // the far face at Position.Z + Size.Z. Both faces go around the image rectangle in
                // the same order.
                var point1 = CastCameraPoint(new Point3D(position.X,
                    position.Y,
                    position.Z));
                var point2 = CastCameraPoint(new Point3D(position.X + size.X,
                    position.Y,
                    position.Z));
                var point3 = CastCameraPoint(new Point3D(position.X + size.X,
                    position.Y + size.Y,
                    position.Z));
                var point4 = CastCameraPoint(new Point3D(position.X,
                    position.Y + size.Y,
                    position.Z));

                var point5 = CastCameraPoint(new Point3D(position.X,
                    position.Y,
                    position.Z + size.Z));
                var point6 = CastCameraPoint(new Point3D(position.X + size.X,
                    position.Y,
                    position.Z + size.Z));
                var point7 = CastCameraPoint(new Point3D(position.X + size.X,
                    position.Y + size.Y,
                    position.Z + size.Z));
                var point8 = CastCameraPoint(new Point3D(position.X,
                    position.Y + size.Y,
                    position.Z + size.Z));

                // Four line pairs go around the near face: 1-2, 2-3, 3-4 and 4-1.
                gl.Vertex(point1.X * POINT_CLOUD_SCALE, point1.Y * POINT_CLOUD_SCALE, -point1.Z * POINT_CLOUD_SCALE);
                gl.Vertex(point2.X * POINT_CLOUD_SCALE, point2.Y * POINT_CLOUD_SCALE, -point2.Z * POINT_CLOUD_SCALE);
                gl.Vertex(point2.X * POINT_CLOUD_SCALE, point2.Y * POINT_CLOUD_SCALE, -point2.Z * POINT_CLOUD_SCALE);
                gl.Vertex(point3.X * POINT_CLOUD_SCALE, point3.Y * POINT_CLOUD_SCALE, -point3.Z * POINT_CLOUD_SCALE);
                gl.Vertex(point3.X * POINT_CLOUD_SCALE, point3.Y * POINT_CLOUD_SCALE, -point3.Z * POINT_CLOUD_SCALE);
                gl.Vertex(point4.X * POINT_CLOUD_SCALE, point4.Y * POINT_CLOUD_SCALE, -point4.Z * POINT_CLOUD_SCALE);
                gl.Vertex(point4.X * POINT_CLOUD_SCALE, point4.Y * POINT_CLOUD_SCALE, -point4.Z * POINT_CLOUD_SCALE);
                gl.Vertex(point1.X * POINT_CLOUD_SCALE, point1.Y * POINT_CLOUD_SCALE, -point1.Z * POINT_CLOUD_SCALE);

                // The same loop goes around the far face: 5-6, 6-7, 7-8 and 8-5.
                gl.Vertex(point5.X * POINT_CLOUD_SCALE, point5.Y * POINT_CLOUD_SCALE, -point5.Z * POINT_CLOUD_SCALE);
                gl.Vertex(point6.X * POINT_CLOUD_SCALE, point6.Y * POINT_CLOUD_SCALE, -point6.Z * POINT_CLOUD_SCALE);
                gl.Vertex(point6.X * POINT_CLOUD_SCALE, point6.Y * POINT_CLOUD_SCALE, -point6.Z * POINT_CLOUD_SCALE);
                gl.Vertex(point7.X * POINT_CLOUD_SCALE, point7.Y * POINT_CLOUD_SCALE, -point7.Z * POINT_CLOUD_SCALE);
                gl.Vertex(point7.X * POINT_CLOUD_SCALE, point7.Y * POINT_CLOUD_SCALE, -point7.Z * POINT_CLOUD_SCALE);
                gl.Vertex(point8.X * POINT_CLOUD_SCALE, point8.Y * POINT_CLOUD_SCALE, -point8.Z * POINT_CLOUD_SCALE);
                gl.Vertex(point8.X * POINT_CLOUD_SCALE, point8.Y * POINT_CLOUD_SCALE, -point8.Z * POINT_CLOUD_SCALE);
                gl.Vertex(point5.X * POINT_CLOUD_SCALE, point5.Y * POINT_CLOUD_SCALE, -point5.Z * POINT_CLOUD_SCALE);

                // Four lines join each near corner to the far corner behind it.
                gl.Vertex(point1.X * POINT_CLOUD_SCALE, point1.Y * POINT_CLOUD_SCALE, -point1.Z * POINT_CLOUD_SCALE);
                gl.Vertex(point5.X * POINT_CLOUD_SCALE, point5.Y * POINT_CLOUD_SCALE, -point5.Z * POINT_CLOUD_SCALE);
                gl.Vertex(point2.X * POINT_CLOUD_SCALE, point2.Y * POINT_CLOUD_SCALE, -point2.Z * POINT_CLOUD_SCALE);
                gl.Vertex(point6.X * POINT_CLOUD_SCALE, point6.Y * POINT_CLOUD_SCALE, -point6.Z * POINT_CLOUD_SCALE);
                gl.Vertex(point3.X * POINT_CLOUD_SCALE, point3.Y * POINT_CLOUD_SCALE, -point3.Z * POINT_CLOUD_SCALE);
                gl.Vertex(point7.X * POINT_CLOUD_SCALE, point7.Y * POINT_CLOUD_SCALE, -point7.Z * POINT_CLOUD_SCALE);
                gl.Vertex(point4.X * POINT_CLOUD_SCALE, point4.Y * POINT_CLOUD_SCALE, -point4.Z * POINT_CLOUD_SCALE);
                gl.Vertex(point8.X * POINT_CLOUD_SCALE, point8.Y * POINT_CLOUD_SCALE, -point8.Z * POINT_CLOUD_SCALE);
            }

            gl.End();

            gl.PopMatrix();

            gl.Flush();
        }

        /// <summary>
        /// Draws the view buttons as textured, slightly transparent quads stacked at the lower
        /// right in normalized device coordinates, over the scene with depth testing off.
        /// </summary>
        private void OpenGLControl_DrawControls(OpenGL gl)
        {
            gl.Disable(OpenGL.GL_DEPTH_TEST);

            // One loaded texture is needed per button name; with fewer textures or a null entry,
            // no button is drawn.
            if (textures.Count < buttons.Length)
                return;
            foreach (Texture it in textures)
                if (it == null)
                    return;

            // Textures are uploaded to OpenGL here, on first use, because InitGL needs the OpenGL
            // instance that only the draw events provide.
            foreach (Texture it in textures)
                if (!it.Initialized)
                    it.InitGL(gl);

            gl.Enable(OpenGL.GL_BLEND);
            gl.BlendFunc(OpenGL.GL_SRC_ALPHA, OpenGL.GL_ONE_MINUS_SRC_ALPHA);
            gl.Enable(OpenGL.GL_TEXTURE_2D);

            gl.MatrixMode(OpenGL.GL_MODELVIEW);
            gl.PushMatrix();
            gl.LoadIdentity();

            gl.MatrixMode(OpenGL.GL_PROJECTION);
            gl.PushMatrix();
            gl.LoadIdentity();

            // Button i is drawn in slot (buttons.Length - i - 1), counted up from the bottom, so
            // index 0 ends up on top.
            for (int i = 0; i < buttons.Length; i += 1)
            {
                double l = 1.0 - BUTTONS_RIGHT_OFFSET - BUTTONS_WIDTH;
                double r = 1.0 - BUTTONS_RIGHT_OFFSET;
                // Here b is the upper edge and t the lower edge. Example with a 4:3 ratio: for i =
                // 2, t = -0.875 and b = -0.875 + 0.075 * 1.333 = -0.775; for i = 0, t = -0.875 + 2
                // * 0.085 * 1.333 ≈ -0.648.
                double b = -1.0 + BUTTONS_BOTTOM_OFFSET +
                  ((double)(buttons.Length - i) * (double)BUTTONS_HEIGHT +
                  (double)(buttons.Length - i - 1) * BUTTONS_SPACING) * font.ScreenRatio;
                double t = -1.0 + BUTTONS_BOTTOM_OFFSET +
                  ((double)(buttons.Length - i - 1) * ((double)BUTTONS_HEIGHT + BUTTONS_SPACING)) * font.ScreenRatio;

                gl.BindTexture(OpenGL.GL_TEXTURE_2D, textures[i].TextureGL);
                gl.Begin(OpenGL.GL_QUADS);
                // Alpha 0.8, with the blend function set above, lets the scene show faintly
                // through each button.
                gl.Color(1.0f, 1.0f, 1.0f, 0.8f);
                // Texture v = 0 is placed at the upper edge b, and v = 1 at the lower edge t.
                gl.TexCoord(0, 0);
                gl.Vertex(l, b);
                gl.TexCoord(1, 0);
                gl.Vertex(r, b);
                gl.TexCoord(1, 1);
                gl.Vertex(r, t);
                gl.TexCoord(0, 1);
                gl.Vertex(l, t);
                gl.End();
            }

            gl.PopMatrix();
            gl.MatrixMode(OpenGL.GL_MODELVIEW);
            gl.PopMatrix();

            gl.Disable(OpenGL.GL_TEXTURE_2D);
            gl.Disable(OpenGL.GL_BLEND);

            foreach (Texture it in textures)
                if (!it.Initialized)
                    it.DeInitGL(gl);

            gl.Flush();
        }

        /// <summary>
        /// Layers are drawn back to front. The background goes first, without depth; the grid,
        /// points, camera marker and boxes follow, with depth; the buttons come next, without
        /// depth. The gizmo is drawn last, because it clears depth and must stay on top.
        /// </summary>
        private void OpenGLControl_OpenGLDraw(object sender, OpenGLEventArgs args)
        {
            //  Get the OpenGL instance that's been passed to us.
            OpenGL gl = args.OpenGL;

            OpenGLControl_DrawBackground(gl);
            OpenGLControl_DrawGrid(gl);
            OpenGLControl_DrawPoints(gl);
            OpenGLControl_DrawObjects(gl);
            OpenGLControl_DrawSelected(gl);
            OpenGLControl_DrawControls(gl);

            OpenGLControl_DrawAxis(gl);
        }

        private void OpenGLControl_OpenGLInitialized(object sender, OpenGLEventArgs args)
        {
            OpenGL gl = args.OpenGL;

            // Only CW faces are drawn, the winding all geometry here has as seen on screen. Any new
            // geometry must keep that winding or it will vanish.
            gl.Enable(OpenGL.GL_CULL_FACE);
            gl.FrontFace(OpenGL.GL_CW);
        }

        /// <summary>
        /// Keeps the main projection at a 100-degree horizontal field of view with the window's
        /// aspect, and records the width-to-height ratio that the gizmo, the labels and the buttons
        /// use. Example for 800 by 600: half-width 1.192, half-height 0.894, ratio 1.333.
        /// </summary>
        private void OpenGLControl_Resized(object sender, OpenGLEventArgs args)
        {
            OpenGL gl = args.OpenGL;

            float width = (float)Math.Tan(HORIZONTAL_FOV * Math.PI / 360);
            float height = width * gl.RenderContextProvider.Height / gl.RenderContextProvider.Width;
            font.ScreenRatio = (double)gl.RenderContextProvider.Width / gl.RenderContextProvider.Height;

            gl.MatrixMode(OpenGL.GL_PROJECTION);
            gl.LoadIdentity();
            gl.Frustum(-width, width, -height, height, 1.0, 1000.0);
        }

        /// <summary>
        /// Reads the live key state rather than event modifiers, so the draw passes can ask for it
        /// too. Shift takes priority over Ctrl when both are held, and with neither held the drag
        /// moves the view.
        /// </summary>
        private static MouseAction GetMouseActionByKeyPressed()
        {
            byte[] keyStates = new byte[256];
            // If the call fills nothing, every entry stays zero and the result is View.
            NativeGetKeyboardState(keyStates);

            if ((keyStates[VK_SHIFT] & 128) > 0)
                return MouseAction.Vectors;

            if ((keyStates[VK_CONTROL] & 128) > 0)
                return MouseAction.Selection;

            return MouseAction.View;
        }

        /// <summary>
        /// Applies the movement since the last event according to the held buttons and modifier
        /// keys. The scales are 50 units of mouse movement per world unit when panning, 5 per
        /// degree of rotation, 200 per unit of box depth and 1 per degree of direction.
        /// </summary>
        private void OpenGLControl_MouseMove(object sender, MouseEventArgs args)
        {
            // If a flagged button is no longer down, for example after a release that MouseUp did
            // not see, the flag is cleared and the reference position is reset.
            if (mouse.LeftButton && args.LeftButton != MouseButtonState.Pressed)
            {
                mouse.Zero(args.GetPosition(this));
                mouse.LeftButton = false;
            }

            if (mouse.RightButton && args.RightButton != MouseButtonState.Pressed)
            {
                mouse.Zero(args.GetPosition(this));
                mouse.RightButton = false;
            }

            if (mouse.LeftButton || mouse.RightButton)
            {
                // From here on, Delta is used as the movement since the previous reference point.
                mouse.Update(args.GetPosition(this));

                MouseAction action = GetMouseActionByKeyPressed();
                switch (action)
                {
                    case MouseAction.View:
                        // With both buttons held, vertical drag moves along the viewing direction
                        // and horizontal drag moves sideways. At yaw and pitch 0, a 50-unit drag
                        // down moves Z by -1, which is forward, and a 50-unit drag right moves X
                        // by -1.
                        if (mouse.LeftButton && mouse.RightButton)
                        {
                            observer_pos.X += mouse.Delta.Y / 50 * Math.Sin(observer_angle.X * Math.PI / 180) * Math.Cos(observer_angle.Y * Math.PI / 180)
                              - mouse.Delta.X / 50 * Math.Cos(observer_angle.X * Math.PI / 180);
                            observer_pos.Y -= mouse.Delta.Y / 50 * Math.Sin(observer_angle.Y * Math.PI / 180);
                            observer_pos.Z -= mouse.Delta.Y / 50 * Math.Cos(observer_angle.X * Math.PI / 180) * Math.Cos(observer_angle.Y * Math.PI / 180)
                              + mouse.Delta.X / 50 * Math.Sin(observer_angle.X * Math.PI / 180);
                        }
                        else if (mouse.LeftButton && !mouse.RightButton)
                        {
                            // With the left button alone, the view pans in the view plane, and the
                            // zero-weighted terms add nothing. At yaw and pitch 0, a 50-unit drag
                            // right moves X by -1 and a 50-unit drag down raises Y by 1, so the
                            // scene follows the cursor.
                            observer_pos.X +=
                              (0 * mouse.Delta.Y -
                              mouse.Delta.X / 50 * Math.Cos(observer_angle.X * Math.PI / 180) +
                              mouse.Delta.Y / 50 * Math.Sin(observer_angle.Y * Math.PI / 180) * Math.Sin(observer_angle.X * Math.PI / 180));
                            observer_pos.Y +=
                              (0 * mouse.Delta.X +
                              0 * mouse.Delta.Y +
                              mouse.Delta.Y / 50 * Math.Cos(observer_angle.Y * Math.PI / 180));
                            observer_pos.Z +=
                              (0 * mouse.Delta.Y -
                              mouse.Delta.X / 50 * Math.Sin(observer_angle.X * Math.PI / 180) -
                              mouse.Delta.Y / 50 * Math.Sin(observer_angle.Y * Math.PI / 180) * Math.Cos(observer_angle.X * Math.PI / 180));
                        }
                        else if (!mouse.LeftButton && mouse.RightButton)
                        {
                            // With the right button alone, the view rotates: a 50-unit drag right
                            // lowers yaw by 10 degrees, and pitch is not limited.
                            observer_angle.X -= mouse.Delta.X / 5;
                            observer_angle.Y -= mouse.Delta.Y / 5;
                        }
                        break;
                    // With Ctrl held, left drag moves the selected box's near depth and right drag
                    // changes its depth size, each by Delta.X / 200, so a 100-unit drag right adds
                    // 0.5. Both values are kept at 0 or more.
                    case MouseAction.Selection:
                        if (this.objects.SelectedIndex >= 0)
                        {
                            if (mouse.LeftButton)
                            {
                                this.objects.Selected.Position.Z += mouse.Delta.X / 200;
                                if (this.objects.Selected.Position.Z < 0.0)
                                    this.objects.Selected.Position.Z = 0.0;
                            }
                            if (mouse.RightButton)
                            {
                                this.objects.Selected.Size.Z += mouse.Delta.X / 200;
                                if (this.objects.Selected.Size.Z < 0.0)
                                    this.objects.Selected.Size.Z = 0.0;
                            }
                            // The box was changed in place, so the objects' handlers are told.
                            this.objects.InvokeHandlers();
                        }
                        break;
                    // With Shift held, left drag turns the in direction and right drag turns the
                    // out direction, at one degree per unit: moving up raises pitch, and moving
                    // right raises yaw.
                    case MouseAction.Vectors:
                        if (this.objects.SelectedIndex >= 0)
                        {
                            if (mouse.LeftButton)
                            {
                                this.objects.Selected.VectorIn.X -= mouse.Delta.Y;
                                this.objects.Selected.VectorIn.Y += mouse.Delta.X;
                                // Yaw wraps into (-180, 180]: 170 plus 30 gives 200, which then
                                // becomes 200 - 360 = -160.
                                while (this.objects.Selected.VectorIn.Y <= -180)
                                    this.objects.Selected.VectorIn.Y += 360;
                                while (this.objects.Selected.VectorIn.Y > 180)
                                    this.objects.Selected.VectorIn.Y -= 360;
                                // Pitch is held to [-90, 90], so going past straight up or
                                // straight down stops there instead of wrapping.
                                while (this.objects.Selected.VectorIn.X < -90)
                                    this.objects.Selected.VectorIn.X = -90;
                                while (this.objects.Selected.VectorIn.X > 90)
                                    this.objects.Selected.VectorIn.X = 90;
                            }
                            if (mouse.RightButton)
                            {
                                this.objects.Selected.VectorOut.X -= mouse.Delta.Y;
                                this.objects.Selected.VectorOut.Y += mouse.Delta.X;
                                while (this.objects.Selected.VectorOut.Y <= -180)
                                    this.objects.Selected.VectorOut.Y += 360;
                                while (this.objects.Selected.VectorOut.Y > 180)
                                    this.objects.Selected.VectorOut.Y -= 360;
                                while (this.objects.Selected.VectorOut.X < -90)
                                    this.objects.Selected.VectorOut.X = -90;
                                while (this.objects.Selected.VectorOut.X > 90)
                                    this.objects.Selected.VectorOut.X = 90;
                            }
                            // Called once per move, after both directions have been updated.
                            this.objects.InvokeHandlers();
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Moves the observer along its viewing direction by the wheel delta divided by 250. One
        /// standard notch of 120 moves 0.48 units, forward for a wheel turned away from the user at
        /// yaw and pitch 0.
        /// </summary>
        private void OpenGLControl_MouseWheel(object sender, MouseWheelEventArgs args)
        {
            observer_pos.X += args.Delta / 250.0 * Math.Sin(observer_angle.X * Math.PI / 180) * Math.Cos(observer_angle.Y * Math.PI / 180);
            observer_pos.Y -= args.Delta / 250.0 * Math.Sin(observer_angle.Y * Math.PI / 180);
            observer_pos.Z -= args.Delta / 250.0 * Math.Cos(observer_angle.X * Math.PI / 180) * Math.Cos(observer_angle.Y * Math.PI / 180);
        }

        /// <summary>
        /// A press on a view button jumps to that preset and ends there; any other press starts a
        /// drag with the pressed buttons.
        /// </summary>
        private void OpenGLControl_MouseDown(object sender, MouseButtonEventArgs args)
        {
            var pos = args.GetPosition(this);
            // Converts the pixel position to normalized device coordinates with Y pointing up; in
            // an 800 by 600 control, (700, 560) becomes (0.75, -0.867).
            var normalizedPos = new Point(-1 + 2 * pos.X / this.ActualWidth, 1 - 2 * pos.Y / this.ActualHeight);

            for (int i = 0; i < buttons.Length; i += 1)
            {
                // The hit rectangle is the same one the button is drawn in, given by its lower
                // edge and its height. With ratio 1.333, button 2 spans X from 0.675 to 0.875 and
                // Y from -0.875 to -0.775, so the click above hits it.
                var button = new Rect(1 - BUTTONS_RIGHT_OFFSET - BUTTONS_WIDTH,
                  -1 + BUTTONS_BOTTOM_OFFSET + ((double)(buttons.Length - i - 1) * ((double)BUTTONS_HEIGHT + BUTTONS_SPACING)) *
                  font.ScreenRatio, BUTTONS_WIDTH, BUTTONS_HEIGHT * font.ScreenRatio);
                if (button.Contains(normalizedPos))
                {
                    switch (i)
                    {
                        // Index 0 looks along +X from 10 units left of the view center, index 1
                        // looks along -Z from 10 units in front of it, and index 2 looks along -X
                        // from 10 units right of it; all three are level.
                        case 0:
                            observer_pos.X = VIEW_CENTER_POS_X - OBS_START_POS_DISTANCE;
                            observer_pos.Y = VIEW_CENTER_POS_Y;
                            observer_pos.Z = VIEW_CENTER_POS_Z;
                            observer_angle.X = 90.0;
                            observer_angle.Y = 0.0;
                            break;
                        case 1:
                            observer_pos.X = VIEW_CENTER_POS_X;
                            observer_pos.Y = VIEW_CENTER_POS_Y;
                            observer_pos.Z = VIEW_CENTER_POS_Z + OBS_START_POS_DISTANCE;
                            observer_angle.X = 0.0;
                            observer_angle.Y = 0.0;
                            break;
                        case 2:
                            observer_pos.X = VIEW_CENTER_POS_X + OBS_START_POS_DISTANCE;
                            observer_pos.Y = VIEW_CENTER_POS_Y;
                            observer_pos.Z = VIEW_CENTER_POS_Z;
                            observer_angle.X = -90.0;
                            observer_angle.Y = 0.0;
                            break;
                    }
                    // Returning here keeps a button press from also starting a drag.
                    return;
                }
            }

            // Sets the drag's reference point. Buttons already flagged stay flagged, so pressing
            // the second button mid-drag switches to two-button mode.
            mouse.Zero(pos);
            if (args.LeftButton == MouseButtonState.Pressed)
                mouse.LeftButton = true;
            if (args.RightButton == MouseButtonState.Pressed)
                mouse.RightButton = true;

            // The cursor shows that a drag is in progress until MouseUp resets it.
            this.Cursor = System.Windows.Input.Cursors.ScrollAll;
        }

        /// <summary>
        /// Clears only the buttons that are now up, so releasing one of two held buttons continues
        /// the drag with the other, from the new reference point.
        /// </summary>
        private void OpenGLControl_MouseUp(object sender, MouseButtonEventArgs args)
        {
            mouse.Zero(args.GetPosition(this));
            if (args.LeftButton != MouseButtonState.Pressed)
                mouse.LeftButton = false;
            if (args.RightButton != MouseButtonState.Pressed)
                mouse.RightButton = false;

            this.Cursor = System.Windows.Input.Cursors.Arrow;
        }

        /// <summary>
        /// Replaces the capture camera pose and field of view that the camera marker, the box
        /// drawing and the point-in-box test read. Position and angle must not be null, and the
        /// field of view is in degrees.
        /// </summary>
        public void SetCamera(Point3D position, Point3D angle, double fov_horizontal, double fov_vertical)
        {
            if (position == null)
                throw new ArgumentNullException("position");
            if (angle == null)
                throw new ArgumentNullException("angle");

            this.cam_pos = new Point3D(position);
            this.cam_angle = new Point3D(angle);
            this.cam_fov = new Point2D(fov_horizontal, fov_vertical);
        }

        private void ObjectsEventHandler(object sender)
        {
        }
    }
}
