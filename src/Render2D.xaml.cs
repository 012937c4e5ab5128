/*
 * Shows an image in an OpenGL view and lets the user draw boxes over it with the left mouse
 * button, resize the selected box by its handles, zoom with the wheel and pan with the right
 * button. Boxes are kept in image units, where 0..1 spans the image's width and height. Two fields
 * map those units to the screen: scale, the fraction of the image width shown across the view, and
 * offset, the image point at the view's top-left corner. koef, recomputed wherever it is needed,
 * is the image's on-screen height divided by the view height. The mouse handlers change these
 * fields and the boxes, and each OpenGL draw event reads them to paint the image quad and every
 * box outline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using SharpGL;
using System.Windows.Media.Media3D;

using System.Drawing.Imaging;

namespace DNN3DSelect
{
    public partial class Render2D : UserControl
    {
        /// <summary>
        /// RGB triples passed to gl.Color: red for the box being edited or drawn, yellow for every
        /// other box.
        /// </summary>
        private readonly float[] ACTIVE_COLOR = { 1.0f, 0.0f, 0.0f };
        private readonly float[] INACTIVE_COLOR = { 1.0f, 1.0f, 0.0f };

        /// <summary>
        /// Used only for new boxes: the Z component of a new box's position and of its size, since
        /// Object takes Point3D values while the 2D view sets only X and Y.
        /// </summary>
        private readonly float DEFAULT_DISTANCE = 1.5f;
        private readonly float DEFAULT_DEPTH = 0.1f;

        /// <summary>
        /// Button flags and pointer tracking shared by the mouse handlers. MouseDown and MouseUp
        /// set the flags, and MouseMove reads mouse.Delta as the pixel movement that resizing and
        /// panning turn into image units.
        /// </summary>
        private MouseStatus mouse;
        /// <summary>
        /// The image currently shown, or null before the first LoadImage, in which case drawing
        /// only clears the view.
        /// </summary>
        private Texture texture;
        /// <summary>
        /// Replaced textures that were still initialised. They are released in the next draw event,
        /// because DeInitGL needs the OpenGL object that only the draw event supplies.
        /// </summary>
        private List<Texture> deleted;
        /// <summary>
        /// Image-unit point shown at the view's top-left. Y is negative when the image is shorter
        /// than the view, which centres it vertically. When scale &gt; 1, ValidateOffset forces X
        /// to 1 - scale, and GetRealX relies on that value.
        /// </summary>
        private Point offset;
        /// <summary>
        /// Pixel width and height of the loaded image, read before Normalize is called. koef uses
        /// these to keep the image's aspect ratio on screen.
        /// </summary>
        private Point image_size;
        /// <summary>
        /// Pixel size of the OpenGL surface, updated on resize and used by every conversion between
        /// pointer pixels, image units and normalised device coordinates.
        /// </summary>
        private Point render_size;
        /// <summary>
        /// Visible fraction of the image width, kept between 0.01 and 2 by the wheel handler. Below
        /// 1 the view is zoomed in; above 1 the whole width fits in the middle 1/scale of the view.
        /// </summary>
        private double scale;
        private Font font;

        /// <summary>
        /// Box collection given to UpdateObjects. It may be null, so every reader checks it before
        /// use.
        /// </summary>
        private Objects objects;
        /// <summary>
        /// Box being drawn by a left drag. It is non-null only from a left press that hits no
        /// handle until the left release, and while it is set, hover hit-testing is skipped.
        /// </summary>
        private Object new_object;

        /// <summary>
        /// The eight handles of a box (corners and edge midpoints), plus None for no handle under
        /// the pointer.
        /// </summary>
        private enum Selected
        {
            None,
            Left, TopLeft, Top, TopRight, Right, BottomRight, Bottom, BottomLeft
        };


        /// <summary>
        /// Size passed to Texture.Normalize for each newly loaded image.
        /// </summary>
        private static int TEXTURE_SIZE = 1024;
        /// <summary>
        /// Used twice: as the half-width of the handle squares in device coordinates, and as the
        /// pick radius around each handle in image units.
        /// </summary>
        private static double POINT_RADIUS = 0.0125;

        /// <summary>
        /// Handle under the pointer (on hover) or being dragged. It decides which handle is filled
        /// when drawn and which edges a left drag moves.
        /// </summary>
        private Selected selected_point;

        /// <summary>
        /// Starts unzoomed with no image and no collection. koef is not finite until both a resize
        /// and an image load have set non-zero sizes.
        /// </summary>
        public Render2D()
        {
            this.InitializeComponent();

            offset = new Point(0, 0);
            image_size = new Point(0, 0);
            render_size = new Point(0, 0);
            scale = 1;

            this.mouse = new MouseStatus();
            this.font = new Font("Euphemia");

            this.texture = null;
            deleted = new List<Texture>();
            this.objects = null;

            new_object = null;
            selected_point = Selected.None;

            this.Cursor = Cursors.Cross;
        }

        /// <summary>
        /// Stores the collection that drawing, hit-testing and editing read, and registers
        /// ObjectsEventHandler with it. A null argument throws and leaves the current collection in
        /// place.
        /// </summary>
        public void UpdateObjects(Objects objects)
        {
            if (objects == null)
                throw new ArgumentNullException("objects");

            this.objects = objects;
            this.objects.AddEventHandler(ObjectsEventHandler);
        }

        /// <summary>
        /// Loads an image from a file, resets zoom and position, and returns the texture's Data as
        /// read before Normalize.
        /// </summary>
        public byte[] LoadImage(string filename)
        {
            if (filename == null)
                throw new ArgumentNullException("filename");

            // The old texture is queued rather than released here, because releasing it needs the
            // OpenGL object from a draw event.
            if (texture != null && texture.Initialized)
                deleted.Add(texture);

            texture = new Texture(filename, false);

            byte[] data = texture.Data;

            image_size.X = texture.Width;
            image_size.Y = texture.Height;

            this.texture.Normalize(TEXTURE_SIZE);

            // A new image starts unzoomed, so scale is reset before koef uses it.
            scale = 1;

            // Same koef formula as elsewhere, here with scale 1. For an 800x600 view and a
            // 1600x400 image: 800*400 / (600*1600) = 1/3, so the image fills a third of the view's
            // height.
            double koef = render_size.X * image_size.Y / (render_size.Y * image_size.X * scale);

            // With koef = 1/3, -0.5 * (2/3) / (1/3) = -1, so the view spans image y from -1 to 2
            // with the image centred. When koef >= 1 the formula is not negative, and Min gives 0
            // (image top at the view top). X is 0, matching ValidateOffset at scale 1.
            offset = new Point(0, Math.Min(-0.5 * (1 - koef) / koef, 0));

            return data;
        }

        /// <summary>
        /// Bitmap overload of LoadImage with the same texture replacement, size capture and
        /// returned data.
        /// </summary>
        public byte[] LoadImage(System.Drawing.Bitmap image)
        {
            if (image == null)
                throw new ArgumentNullException("image");

            if (texture != null && texture.Initialized)
                deleted.Add(texture);

            texture = new Texture(image, false);

            byte[] data = texture.Data;

            image_size.X = texture.Width;
            image_size.Y = texture.Height;

            this.texture.Normalize(TEXTURE_SIZE);

            // A new image starts unzoomed at its top, centred vertically when shorter than the view.
            scale = 1;
            // With X at 0 and scale at 1, ValidateOffset leaves X alone and sets Y exactly as the
            // file-name overload computes it: centred when koef < 1, otherwise clamped to 0.
            offset = new Point(0, 0);
            ValidateOffset();

            return data;
        }

        /// <summary>
        /// Draws the image as one textured quad, given directly in normalised device coordinates,
        /// which span -1..1 on both axes.
        /// </summary>
        private void OpenGLControl_DrawImage(OpenGL gl)
        {
            gl.Clear(OpenGL.GL_COLOR_BUFFER_BIT);

            // The colour buffer is already cleared, so with no image the view is left blank and no
            // boxes are drawn beneath.
            if (texture == null)
                return;

            // The texture is uploaded here when needed and released again through DeInitGL at the
            // end of the method.
            if (!texture.Initialized)
                texture.InitGL(gl);

            // Image's on-screen height over the view height. Above 1 the image is cut off
            // vertically; below 1 it leaves empty bands above and below.
            double koef = render_size.X * image_size.Y / (render_size.Y * image_size.X * scale);

            // Zoomed in (scale <= 1), the visible slice fills the full width. Zoomed out, the
            // whole image spans only -1/scale..1/scale; for example, scale 2 gives -0.5..0.5, the
            // middle half of the view.
            double left = scale <= 1 ? -1 : -1 / scale;
            double right = scale <= 1 ? 1 : 1 / scale;

            // Image-unit y = offset.Y maps to device y 1, and each image unit takes 2*koef device
            // units. For example, offset.Y = -1 and koef = 1/3 give top 1 - 2/3 = 1/3 and bottom
            // 1/3 - 2/3 = -1/3. Both values are clamped to the view's -1..1 range.
            double top = Math.Min(1 + 2 * offset.Y * koef, 1);
            double bottom = Math.Max(1 + 2 * offset.Y * koef - 2 * koef, -1);

            // The texture x range that matches the quad's width: the visible slice
            // offset.X..offset.X+scale when zoomed in, or the whole 0..1 when the whole width
            // fits.
            double x_left = scale <= 1 ? offset.X : 0;
            double x_right = scale <= 1 ? offset.X + scale : 1;

            // The vertical texture range is clipped to 0..1, so the quad's empty bands above or
            // below stay uncovered. The top vertices get the smaller value, so texture y runs
            // downward like image y.
            double y_top = Math.Max(offset.Y, 0);
            double y_bottom = Math.Min(1 / koef + offset.Y, 1);

            gl.Enable(OpenGL.GL_TEXTURE_2D);
            gl.BindTexture(OpenGL.GL_TEXTURE_2D, texture.TextureGL);

            // Both matrices are set to identity so the vertices below are used as device
            // coordinates, whatever transforms were set before.
            gl.MatrixMode(OpenGL.GL_MODELVIEW);
            gl.PushMatrix();
            gl.LoadIdentity();

            gl.MatrixMode(OpenGL.GL_PROJECTION);
            gl.PushMatrix();
            gl.LoadIdentity();

            gl.Begin(OpenGL.GL_QUADS);
            gl.Color(1.0f, 1.0f, 1.0f);

            gl.TexCoord(x_left, y_top);
            gl.Vertex(left, top);

            gl.TexCoord(x_right, y_top);
            gl.Vertex(right, top);

            gl.TexCoord(x_right, y_bottom);
            gl.Vertex(right, bottom);

            gl.TexCoord(x_left, y_bottom);
            gl.Vertex(left, bottom);

            gl.End();

            // Projection is still the current mode, so it is popped first, then modelview is
            // selected and popped, undoing both pushes.
            gl.PopMatrix();
            gl.MatrixMode(OpenGL.GL_MODELVIEW);
            gl.PopMatrix();

            gl.Disable(OpenGL.GL_TEXTURE_2D);

            texture.DeInitGL(gl);

            gl.Flush();
        }

        /// <summary>
        /// Draws one box outline in device coordinates. When plain is false it adds the eight
        /// handle squares. When plain is false and active is true, it also fills the square of
        /// selected_point.
        /// </summary>
        private void OpenGLControl_DrawObject(OpenGL gl, Object entity, bool plain = true, bool active = true)
        {
            if (entity == null)
                throw new ArgumentNullException("entity");

            double koef = render_size.X * image_size.Y / (render_size.Y * image_size.X * scale);

            // Zoomed in, image x maps through the visible slice: for example, with offset.X 0.25
            // and scale 0.5, image x 0.5 gives -1 + 0.25*2/0.5 = 0. Zoomed out, image 0..1 maps to
            // -1/scale..1/scale, matching DrawImage's quad.
            double left = scale <= 1 ? -1 + (entity.Position.X - offset.X) * 2 / scale : (-1 + entity.Position.X * 2) / scale;
            double right = scale <= 1 ? -1 + (entity.Position.X + entity.Size.X - offset.X) * 2 / scale : (-1 + (entity.Position.X + entity.Size.X) * 2) / scale;

            // The same vertical mapping as DrawImage: image y = offset.Y lands at device y 1, and
            // each image unit takes 2*koef device units downward.
            double top = 1 - (entity.Position.Y - offset.Y) * 2 * koef;
            double bottom = 1 - (entity.Position.Y + entity.Size.Y - offset.Y) * 2 * koef;

            gl.MatrixMode(OpenGL.GL_MODELVIEW);
            gl.PushMatrix();
            gl.LoadIdentity();

            gl.MatrixMode(OpenGL.GL_PROJECTION);
            gl.PushMatrix();
            gl.LoadIdentity();

            gl.Begin(OpenGL.GL_LINES);

            // Colour is set once before the vertices, so the outline and every handle square share
            // it.
            if (active)
                gl.Color(ACTIVE_COLOR[0], ACTIVE_COLOR[1], ACTIVE_COLOR[2]);
            else
                gl.Color(INACTIVE_COLOR[0], INACTIVE_COLOR[1], INACTIVE_COLOR[2]);
            

            // GL_LINES takes vertices in pairs, so each edge is listed as its own segment and the
            // four close the rectangle.
            gl.Vertex(left, top);
            gl.Vertex(right, top);

            gl.Vertex(right, top);
            gl.Vertex(right, bottom);

            gl.Vertex(right, bottom);
            gl.Vertex(left, bottom);

            gl.Vertex(left, bottom);
            gl.Vertex(left, top);

            // Each handle is four segments around a square. The vertical half-size is POINT_RADIUS
            // * width / height, which gives POINT_RADIUS * width / 2 pixels on both axes, so the
            // squares stay square in pixels on any view shape. Order: corners and top/bottom
            // midpoints, then left and right midpoints.
            if (!plain)
            {
                gl.Vertex(left - POINT_RADIUS, top + POINT_RADIUS * render_size.X / render_size.Y);
                gl.Vertex(left + POINT_RADIUS, top + POINT_RADIUS * render_size.X / render_size.Y);
                gl.Vertex(left + POINT_RADIUS, top + POINT_RADIUS * render_size.X / render_size.Y);
                gl.Vertex(left + POINT_RADIUS, top - POINT_RADIUS * render_size.X / render_size.Y);
                gl.Vertex(left + POINT_RADIUS, top - POINT_RADIUS * render_size.X / render_size.Y);
                gl.Vertex(left - POINT_RADIUS, top - POINT_RADIUS * render_size.X / render_size.Y);
                gl.Vertex(left - POINT_RADIUS, top - POINT_RADIUS * render_size.X / render_size.Y);
                gl.Vertex(left - POINT_RADIUS, top + POINT_RADIUS * render_size.X / render_size.Y);

                gl.Vertex((right + left) / 2 - POINT_RADIUS, top + POINT_RADIUS * render_size.X / render_size.Y);
                gl.Vertex((right + left) / 2 + POINT_RADIUS, top + POINT_RADIUS * render_size.X / render_size.Y);
                gl.Vertex((right + left) / 2 + POINT_RADIUS, top + POINT_RADIUS * render_size.X / render_size.Y);
                gl.Vertex((right + left) / 2 + POINT_RADIUS, top - POINT_RADIUS * render_size.X / render_size.Y);
                gl.Vertex((right + left) / 2 + POINT_RADIUS, top - POINT_RADIUS * render_size.X / render_size.Y);
                gl.Vertex((right + left) / 2 - POINT_RADIUS, top - POINT_RADIUS * render_size.X / render_size.Y);
                gl.Vertex((right + left) / 2 - POINT_RADIUS, top - POINT_RADIUS * render_size.X / render_size.Y);
                gl.Vertex((right + left) / 2 - POINT_RADIUS, top + POINT_RADIUS * render_size.X / render_size.Y);

                gl.Vertex(right - POINT_RADIUS, top + POINT_RADIUS * render_size.X / render_size.Y);
                gl.Vertex(right + POINT_RADIUS, top + POINT_RADIUS * render_size.X / render_size.Y);
                gl.Vertex(right + POINT_RADIUS, top + POINT_RADIUS * render_size.X / render_size.Y);
                gl.Vertex(right + POINT_RADIUS, top - POINT_RADIUS * render_size.X / render_size.Y);
                gl.Vertex(right + POINT_RADIUS, top - POINT_RADIUS * render_size.X / render_size.Y);
                gl.Vertex(right - POINT_RADIUS, top - POINT_RADIUS * render_size.X / render_size.Y);
                gl.Vertex(right - POINT_RADIUS, top - POINT_RADIUS * render_size.X / render_size.Y);
                gl.Vertex(right - POINT_RADIUS, top + POINT_RADIUS * render_size.X / render_size.Y);

                gl.Vertex(left - POINT_RADIUS, bottom + POINT_RADIUS * render_size.X / render_size.Y);
                gl.Vertex(left + POINT_RADIUS, bottom + POINT_RADIUS * render_size.X / render_size.Y);
                gl.Vertex(left + POINT_RADIUS, bottom + POINT_RADIUS * render_size.X / render_size.Y);
                gl.Vertex(left + POINT_RADIUS, bottom - POINT_RADIUS * render_size.X / render_size.Y);
                gl.Vertex(left + POINT_RADIUS, bottom - POINT_RADIUS * render_size.X / render_size.Y);
                gl.Vertex(left - POINT_RADIUS, bottom - POINT_RADIUS * render_size.X / render_size.Y);
                gl.Vertex(left - POINT_RADIUS, bottom - POINT_RADIUS * render_size.X / render_size.Y);
                gl.Vertex(left - POINT_RADIUS, bottom + POINT_RADIUS * render_size.X / render_size.Y);

                gl.Vertex((right + left) / 2 - POINT_RADIUS, bottom + POINT_RADIUS * render_size.X / render_size.Y);
                gl.Vertex((right + left) / 2 + POINT_RADIUS, bottom + POINT_RADIUS * render_size.X / render_size.Y);
                gl.Vertex((right + left) / 2 + POINT_RADIUS, bottom + POINT_RADIUS * render_size.X / render_size.Y);
                gl.Vertex((right + left) / 2 + POINT_RADIUS, bottom - POINT_RADIUS * render_size.X / render_size.Y);
                gl.Vertex((right + left) / 2 + POINT_RADIUS, bottom - POINT_RADIUS * render_size.X / render_size.Y);
                gl.Vertex((right + left) / 2 - POINT_RADIUS, bottom - POINT_RADIUS * render_size.X / render_size.Y);
                gl.Vertex((right + left) / 2 - POINT_RADIUS, bottom - POINT_RADIUS * render_size.X / render_size.Y);
                gl.Vertex((right + left) / 2 - POINT_RADIUS, bottom + POINT_RADIUS * render_size.X / render_size.Y);

                gl.Vertex(right - POINT_RADIUS, bottom + POINT_RADIUS * render_size.X / render_size.Y);
                gl.Vertex(right + POINT_RADIUS, bottom + POINT_RADIUS * render_size.X / render_size.Y);
                gl.Vertex(right + POINT_RADIUS, bottom + POINT_RADIUS * render_size.X / render_size.Y);
                gl.Vertex(right + POINT_RADIUS, bottom - POINT_RADIUS * render_size.X / render_size.Y);
                gl.Vertex(right + POINT_RADIUS, bottom - POINT_RADIUS * render_size.X / render_size.Y);
                gl.Vertex(right - POINT_RADIUS, bottom - POINT_RADIUS * render_size.X / render_size.Y);
                gl.Vertex(right - POINT_RADIUS, bottom - POINT_RADIUS * render_size.X / render_size.Y);
                gl.Vertex(right - POINT_RADIUS, bottom + POINT_RADIUS * render_size.X / render_size.Y);

                gl.Vertex(left - POINT_RADIUS, (top + bottom) / 2 + POINT_RADIUS * render_size.X / render_size.Y);
                gl.Vertex(left + POINT_RADIUS, (top + bottom) / 2 + POINT_RADIUS * render_size.X / render_size.Y);
                gl.Vertex(left + POINT_RADIUS, (top + bottom) / 2 + POINT_RADIUS * render_size.X / render_size.Y);
                gl.Vertex(left + POINT_RADIUS, (top + bottom) / 2 - POINT_RADIUS * render_size.X / render_size.Y);
                gl.Vertex(left + POINT_RADIUS, (top + bottom) / 2 - POINT_RADIUS * render_size.X / render_size.Y);
                gl.Vertex(left - POINT_RADIUS, (top + bottom) / 2 - POINT_RADIUS * render_size.X / render_size.Y);
                gl.Vertex(left - POINT_RADIUS, (top + bottom) / 2 - POINT_RADIUS * render_size.X / render_size.Y);
                gl.Vertex(left - POINT_RADIUS, (top + bottom) / 2 + POINT_RADIUS * render_size.X / render_size.Y);

                gl.Vertex(right - POINT_RADIUS, (top + bottom) / 2 + POINT_RADIUS * render_size.X / render_size.Y);
                gl.Vertex(right + POINT_RADIUS, (top + bottom) / 2 + POINT_RADIUS * render_size.X / render_size.Y);
                gl.Vertex(right + POINT_RADIUS, (top + bottom) / 2 + POINT_RADIUS * render_size.X / render_size.Y);
                gl.Vertex(right + POINT_RADIUS, (top + bottom) / 2 - POINT_RADIUS * render_size.X / render_size.Y);
                gl.Vertex(right + POINT_RADIUS, (top + bottom) / 2 - POINT_RADIUS * render_size.X / render_size.Y);
                gl.Vertex(right - POINT_RADIUS, (top + bottom) / 2 - POINT_RADIUS * render_size.X / render_size.Y);
                gl.Vertex(right - POINT_RADIUS, (top + bottom) / 2 - POINT_RADIUS * render_size.X / render_size.Y);
                gl.Vertex(right - POINT_RADIUS, (top + bottom) / 2 + POINT_RADIUS * render_size.X / render_size.Y);

            }

            gl.End();

            // Only the handle in selected_point is filled, as one quad, over the same square as
            // its outline. With None, the quad block has no vertices.
            if (!plain && active)
            {
                gl.Begin(OpenGL.GL_QUADS);

                switch (selected_point)
                {
                    case Selected.TopLeft:
                        gl.Vertex(left - POINT_RADIUS, top + POINT_RADIUS * render_size.X / render_size.Y);
                        gl.Vertex(left + POINT_RADIUS, top + POINT_RADIUS * render_size.X / render_size.Y);
                        gl.Vertex(left + POINT_RADIUS, top - POINT_RADIUS * render_size.X / render_size.Y);
                        gl.Vertex(left - POINT_RADIUS, top - POINT_RADIUS * render_size.X / render_size.Y);
                        break;

                    case Selected.Top:
                        gl.Vertex((right + left) / 2 - POINT_RADIUS, top + POINT_RADIUS * render_size.X / render_size.Y);
                        gl.Vertex((right + left) / 2 + POINT_RADIUS, top + POINT_RADIUS * render_size.X / render_size.Y);
                        gl.Vertex((right + left) / 2 + POINT_RADIUS, top - POINT_RADIUS * render_size.X / render_size.Y);
                        gl.Vertex((right + left) / 2 - POINT_RADIUS, top - POINT_RADIUS * render_size.X / render_size.Y);
                        break;

                    case Selected.TopRight:
                        gl.Vertex(right - POINT_RADIUS, top + POINT_RADIUS * render_size.X / render_size.Y);
                        gl.Vertex(right + POINT_RADIUS, top + POINT_RADIUS * render_size.X / render_size.Y);
                        gl.Vertex(right + POINT_RADIUS, top - POINT_RADIUS * render_size.X / render_size.Y);
                        gl.Vertex(right - POINT_RADIUS, top - POINT_RADIUS * render_size.X / render_size.Y);
                        break;

                    case Selected.BottomLeft:
                        gl.Vertex(left - POINT_RADIUS, bottom + POINT_RADIUS * render_size.X / render_size.Y);
                        gl.Vertex(left + POINT_RADIUS, bottom + POINT_RADIUS * render_size.X / render_size.Y);
                        gl.Vertex(left + POINT_RADIUS, bottom - POINT_RADIUS * render_size.X / render_size.Y);
                        gl.Vertex(left - POINT_RADIUS, bottom - POINT_RADIUS * render_size.X / render_size.Y);
                        break;

                    case Selected.Bottom:
                        gl.Vertex((right + left) / 2 - POINT_RADIUS, bottom + POINT_RADIUS * render_size.X / render_size.Y);
                        gl.Vertex((right + left) / 2 + POINT_RADIUS, bottom + POINT_RADIUS * render_size.X / render_size.Y);
                        gl.Vertex((right + left) / 2 + POINT_RADIUS, bottom - POINT_RADIUS * render_size.X / render_size.Y);
                        gl.Vertex((right + left) / 2 - POINT_RADIUS, bottom - POINT_RADIUS * render_size.X / render_size.Y);
                        break;

                    case Selected.BottomRight:
                        gl.Vertex(right - POINT_RADIUS, bottom + POINT_RADIUS * render_size.X / render_size.Y);
                        gl.Vertex(right + POINT_RADIUS, bottom + POINT_RADIUS * render_size.X / render_size.Y);
                        gl.Vertex(right + POINT_RADIUS, bottom - POINT_RADIUS * render_size.X / render_size.Y);
                        gl.Vertex(right - POINT_RADIUS, bottom - POINT_RADIUS * render_size.X / render_size.Y);
                        break;

                    case Selected.Left:
                        gl.Vertex(left - POINT_RADIUS, (top + bottom) / 2 + POINT_RADIUS * render_size.X / render_size.Y);
                        gl.Vertex(left + POINT_RADIUS, (top + bottom) / 2 + POINT_RADIUS * render_size.X / render_size.Y);
                        gl.Vertex(left + POINT_RADIUS, (top + bottom) / 2 - POINT_RADIUS * render_size.X / render_size.Y);
                        gl.Vertex(left - POINT_RADIUS, (top + bottom) / 2 - POINT_RADIUS * render_size.X / render_size.Y);
                        break;

                    case Selected.Right:
                        gl.Vertex(right - POINT_RADIUS, (top + bottom) / 2 + POINT_RADIUS * render_size.X / render_size.Y);
                        gl.Vertex(right + POINT_RADIUS, (top + bottom) / 2 + POINT_RADIUS * render_size.X / render_size.Y);
                        gl.Vertex(right + POINT_RADIUS, (top + bottom) / 2 - POINT_RADIUS * render_size.X / render_size.Y);
                        gl.Vertex(right - POINT_RADIUS, (top + bottom) / 2 - POINT_RADIUS * render_size.X / render_size.Y);
                        break;
                }

                gl.End();
            }

            gl.PopMatrix();
            gl.MatrixMode(OpenGL.GL_MODELVIEW);
            gl.PopMatrix();

            gl.Flush();
        }

        /// <summary>
        /// Runs on every draw event. It first releases textures queued by LoadImage, then draws the
        /// image and the boxes on top of it.
        /// </summary>
        private void OpenGLControl_OpenGLDraw(object sender, OpenGLEventArgs args)
        {
            var gl = args.OpenGL;

            foreach (var x in deleted)
                x.DeInitGL(gl);

            deleted.Clear();

            this.OpenGLControl_DrawImage(gl);

            // While a new box is being dragged, every existing box is drawn yellow without handles
            // and only the new box is red, also without handles.
            if (new_object != null)
            {
                if (objects != null && !objects.Empty())
                    foreach (var x in objects.All)
                        OpenGLControl_DrawObject(gl, x, true, false);

                OpenGLControl_DrawObject(gl, new_object, true, true);
            }
            else
            {
                // Otherwise only the collection's selected box is red and shows handles; all other
                // boxes are yellow and plain.
                if (objects != null && !objects.Empty())
                    foreach (var x in objects.All)
                        OpenGLControl_DrawObject(gl, x, x != objects.Selected, x == objects.Selected);
            }
        }

        private void OpenGLControl_OpenGLInitialized(object sender, OpenGLEventArgs args)
        {
        }

        /// <summary>
        /// Takes the surface's pixel size for all later conversions. It then revalidates the
        /// offset, because a new aspect ratio changes koef and so the allowed vertical range.
        /// </summary>
        private void OpenGLControl_Resized(object sender, OpenGLEventArgs args)
        {
            // Get the OpenGL object.
            var gl = args.OpenGL;

            render_size.X = gl.RenderContextProvider.Width;
            render_size.Y = gl.RenderContextProvider.Height;

            ValidateOffset();
        }

        /// <summary>
        /// Clamps offset so that the view stays on the image. It relies on scale and render_size
        /// being current, so callers change those first.
        /// </summary>
        private void ValidateOffset()
        {
            if (this.offset.X < 0)
                this.offset.X = 0;

            // X is kept within 0..1-scale so the visible slice stays inside the image. When scale
            // > 1 the second check overrides the first and leaves X = 1 - scale, a negative value
            // that GetRealX halves to find the image's left edge.
            if (this.offset.X + this.scale > 1)
                this.offset.X = 1 - this.scale;

            double koef = render_size.X * image_size.Y / (render_size.Y * image_size.X * scale);

            // When the image is shorter than the view, it is re-centred, discarding any vertical
            // pan, as in LoadImage.
            if (koef < 1)
                this.offset.Y = Math.Min(-0.5 * (1 - koef) / koef, 0);
            else
            {
                if (this.offset.Y < 0)
                    this.offset.Y = 0;

                // The visible height is 1/koef image units. For example, with koef 2 the view
                // shows half the image, so offset.Y stays within 0..0.5.
                if (this.offset.Y + 1 / koef > 1)
                    this.offset.Y = 1 - 1 / koef;
            }   
        }

        /// <summary>
        /// Zooms around the pointer. A positive wheel delta lowers scale (zooms in), and the offset
        /// is shifted so that the image point under the pointer stays put.
        /// </summary>
        private void OpenGLControl_MouseWheel(object sender, MouseWheelEventArgs args)
        {
            // A standard wheel notch of 120 gives a scale change of 0.024.
            double koef = args.Delta / 5000.0;

            scale -= koef;

            // At either limit the scale is clamped, and the offset is left as it was for that
            // event.
            if (scale < 0.01)
                scale = 0.01;
            else if (scale > 2)
                scale = 2;
            else
            {
                // GetRealX is p*scale/width + offset.X, so when scale drops by koef, adding
                // p*koef/width keeps the result. For example, pointer at 500 of 1000 pixels and
                // scale 1 to 0.976: 500*0.976/1000 + 0.012 = 0.5, as before. The Y line does the
                // same with GetRealDeltaY's factor.
                offset.X += args.GetPosition(this).X * koef / render_size.X;

                offset.Y += args.GetPosition(this).Y * koef * image_size.X / (render_size.X * image_size.Y);

                ValidateOffset();
            }
        }

        /// <summary>
        /// Converts a horizontal pixel distance to image-width units; for example, 100 pixels in a
        /// 1000-pixel view at scale 0.5 is 0.05. It serves both for pointer positions and for
        /// mouse.Delta.
        /// </summary>
        private Double GetRealDeltaX(Point point)
        {
            return point.X * scale / render_size.X;
        }

        /// <summary>
        /// When the whole width fits (scale &gt; 1), the image starts (scale - 1)/2 image widths
        /// right of the view's left edge. ValidateOffset has set offset.X to 1 - scale, so adding
        /// offset.X / 2 subtracts exactly that margin.
        /// </summary>
        private Double GetRealX(Point point)
        {
            if (scale <= 1)
                return GetRealDeltaX(point) + offset.X;
            else
                return GetRealDeltaX(point) + offset.X / 2;
        }

        /// <summary>
        /// Converts a vertical pixel distance to image-height units: the view's height covers
        /// 1/koef image units, so each pixel is 1/(koef * height).
        /// </summary>
        private Double GetRealDeltaY(Point point)
        {
            double koef= render_size.X * image_size.Y / (render_size.Y * image_size.X * scale);

            return point.Y / (koef * render_size.Y);
        }

        /// <summary>
        /// Adds the vertical offset, which can be negative when the image is centred, so points in
        /// the empty band above the image give negative y.
        /// </summary>
        private Double GetRealY(Point point)
        {
            return GetRealDeltaY(point) + offset.Y;
        }

        /// <summary>
        /// Hit-tests the pointer against the eight handles of the selected box in image units, sets
        /// selected_point and switches the cursor. With no collection or no selection,
        /// selected_point and the cursor are left unchanged.
        /// </summary>
        private void UpdateSelectedPoint(Point current)
        {
            if (objects != null && objects.Selected != null)
            {
                double x = GetRealX(current);
                double y = GetRealY(current);

                // The pick radius is in image units, not screen units, so the pick area grows on
                // screen as the view zooms in, while the drawn squares keep a fixed size.
                double radius = POINT_RADIUS;

                // The handle is recomputed from scratch on each call, so a pointer that has moved
                // off every handle gives None.
                this.selected_point = Selected.None;


                double dx = x - objects.Selected.Position.X;
                double dy = y - objects.Selected.Position.Y;

                double r = Math.Sqrt(dx * dx + dy * dy);

                // Each hit lowers radius to its distance, so the nearest handle within
                // POINT_RADIUS wins. The test is strict, so on an equal distance the earlier
                // handle in this order (TopLeft, Top, TopRight, Right, BottomRight, Bottom,
                // BottomLeft, Left) is kept.
                if (r < radius)
                {
                    this.selected_point = Selected.TopLeft;
                    radius = r;
                }


                dx = x - objects.Selected.Position.X - objects.Selected.Size.X / 2;
                dy = y - objects.Selected.Position.Y;

                r = Math.Sqrt(dx * dx + dy * dy);

                if (r < radius)
                {
                    this.selected_point = Selected.Top;
                    radius = r;
                }


                dx = x - objects.Selected.Position.X - objects.Selected.Size.X;
                dy = y - objects.Selected.Position.Y;

                r = Math.Sqrt(dx * dx + dy * dy);

                if (r < radius)
                {
                    this.selected_point = Selected.TopRight;
                    radius = r;
                }


                dx = x - objects.Selected.Position.X - objects.Selected.Size.X;
                dy = y - objects.Selected.Position.Y - objects.Selected.Size.Y / 2;

                r = Math.Sqrt(dx * dx + dy * dy);

                if (r < radius)
                {
                    this.selected_point = Selected.Right;
                    radius = r;
                }


                dx = x - objects.Selected.Position.X - objects.Selected.Size.X;
                dy = y - objects.Selected.Position.Y - objects.Selected.Size.Y;

                r = Math.Sqrt(dx * dx + dy * dy);

                if (r < radius)
                {
                    this.selected_point = Selected.BottomRight;
                    radius = r;
                }


                dx = x - objects.Selected.Position.X - objects.Selected.Size.X / 2;
                dy = y - objects.Selected.Position.Y - objects.Selected.Size.Y;

                r = Math.Sqrt(dx * dx + dy * dy);

                if (r < radius)
                {
                    this.selected_point = Selected.Bottom;
                    radius = r;
                }


                dx = x - objects.Selected.Position.X;
                dy = y - objects.Selected.Position.Y - objects.Selected.Size.Y;

                r = Math.Sqrt(dx * dx + dy * dy);

                if (r < radius)
                {
                    this.selected_point = Selected.BottomLeft;
                    radius = r;
                }


                dx = x - objects.Selected.Position.X;
                dy = y - objects.Selected.Position.Y - objects.Selected.Size.Y / 2;

                r = Math.Sqrt(dx * dx + dy * dy);

                if (r < radius)
                {
                    this.selected_point = Selected.Left;
                    radius = r;
                }

                // The cursor shows whether a left press here would resize the box or start a new
                // one.
                if (this.selected_point != Selected.None)
                    this.Cursor = Cursors.SizeAll;
                else
                    this.Cursor = Cursors.Cross;
            }
        }

        /// <summary>
        /// Handles drags and hovering. A left drag sizes the new box or resizes the selected box by
        /// its handle, a right drag pans, and with no button down the handle under the pointer is
        /// re-tested.
        /// </summary>
        private void OpenGLControl_MouseMove(object sender, MouseEventArgs args)
        {
            // A button can be released without a MouseUp reaching this control. The stored flag is
            // then cleared here, so the drag stops on the next move.
            if (mouse.LeftButton && args.LeftButton == MouseButtonState.Released)
            {
                mouse.Zero(args.GetPosition(this));
                mouse.LeftButton = false;
            }

            if (mouse.RightButton && args.RightButton == MouseButtonState.Released)
            {
                mouse.Zero(args.GetPosition(this));
                mouse.RightButton = false;
            }

            // When both buttons are held, Update still runs but neither branch below matches, so
            // nothing changes.
            if (mouse.LeftButton || mouse.RightButton)
            {
                mouse.Update(args.GetPosition(this));

                if (mouse.LeftButton && !mouse.RightButton)
                {
                    if (new_object != null)
                    {
                        // The size is measured from the fixed start corner. Dragging up or left
                        // gives negative sizes, which Fix normalises when the button is
                        // released.
                        new_object.Size.X = GetRealX(args.GetPosition(this)) - new_object.Position.X;
                        new_object.Size.Y = GetRealY(args.GetPosition(this)) - new_object.Position.Y;
                    }
                    else if (objects != null && objects.Selected != null)
                    {
                        // Each handle moves only its own edges. For a top or left edge, Position
                        // moves by the delta and Size shrinks by the same amount so the opposite
                        // edge stays put. For example, dragging TopLeft 10 px right in a 1000-px
                        // view at scale 1 adds 0.01 to Position.X and removes 0.01 from Size.X.
                        // Sizes can go negative here until Fix runs on release.
                        switch (selected_point)
                        {
                            case Selected.TopLeft:
                                objects.Selected.Position.X += GetRealDeltaX(mouse.Delta);
                                objects.Selected.Position.Y += GetRealDeltaY(mouse.Delta);
                                objects.Selected.Size.X -= GetRealDeltaX(mouse.Delta);
                                objects.Selected.Size.Y -= GetRealDeltaY(mouse.Delta);
                                break;
                            case Selected.Top:
                                objects.Selected.Position.Y += GetRealDeltaY(mouse.Delta);
                                objects.Selected.Size.Y -= GetRealDeltaY(mouse.Delta);
                                break;
                            case Selected.TopRight:
                                objects.Selected.Position.Y += GetRealDeltaY(mouse.Delta);
                                objects.Selected.Size.X += GetRealDeltaX(mouse.Delta);
                                objects.Selected.Size.Y -= GetRealDeltaY(mouse.Delta);
                                break;
                            case Selected.Right:
                                objects.Selected.Size.X += GetRealDeltaX(mouse.Delta);
                                break;
                            case Selected.BottomRight:
                                objects.Selected.Size.X += GetRealDeltaX(mouse.Delta);
                                objects.Selected.Size.Y += GetRealDeltaY(mouse.Delta);
                                break;
                            case Selected.Bottom:
                                objects.Selected.Size.Y += GetRealDeltaY(mouse.Delta);
                                break;
                            case Selected.BottomLeft:
                                objects.Selected.Position.X += GetRealDeltaX(mouse.Delta);
                                objects.Selected.Size.X -= GetRealDeltaX(mouse.Delta);
                                objects.Selected.Size.Y += GetRealDeltaY(mouse.Delta);
                                break;
                            case Selected.Left:
                                objects.Selected.Position.X += GetRealDeltaX(mouse.Delta);
                                objects.Selected.Size.X -= GetRealDeltaX(mouse.Delta);
                                break;
                        }
                    }
                }
                else if (!mouse.LeftButton && mouse.RightButton)
                {
                    // Panning moves the offset opposite to the pointer, so the image follows the
                    // hand. The pixel delta is converted with the same factors as GetRealDeltaX
                    // and GetRealDeltaY, and ValidateOffset then keeps the view on the image.
                    double koef = render_size.X * image_size.Y / (render_size.Y * image_size.X * scale);

                    offset.X -= mouse.Delta.X / render_size.X * scale;
                    offset.Y -= mouse.Delta.Y / (render_size.Y * koef);

                    ValidateOffset();
                }
            }
            else
            {
                // While a new box is being drawn there are no handles to hover, so hit-testing is
                // skipped.
                if (new_object == null)
                    UpdateSelectedPoint(args.GetPosition(this));
            }
        }

        /// <summary>
        /// Starts a drag. Zero resets the pointer reference so that the first move's delta is
        /// measured from this press.
        /// </summary>
        private void OpenGLControl_MouseDown(object sender, MouseButtonEventArgs args)
        {
            mouse.Zero(args.GetPosition(this));

            if (args.LeftButton == MouseButtonState.Pressed)
            {
                mouse.LeftButton = true;

                // The handle is re-tested at the press point, because it decides between resizing
                // and starting a new box.
                UpdateSelectedPoint(args.GetPosition(this));

                // A left press that hits no handle of the selected box, including one inside it,
                // starts a zero-size box at the pointer, which MouseMove then sizes. The depth
                // fields come from the defaults.
                if (new_object == null && this.selected_point == Selected.None)
                    new_object = new Object(new Point3D(GetRealX(args.GetPosition(this)), GetRealY(args.GetPosition(this)), DEFAULT_DISTANCE),
                    new Point3D(0, 0, DEFAULT_DEPTH));
            }

            // The right button only enables panning. The cursor shows that mode until release.
            if (args.RightButton == MouseButtonState.Pressed)
            {
                mouse.RightButton = true;
                this.Cursor = Cursors.ScrollAll;
            }
        }

        /// <summary>
        /// Ends drags. A new box is normalised and added to the collection, and a resized box is
        /// normalised in place.
        /// </summary>
        private void OpenGLControl_MouseUp(object sender, MouseButtonEventArgs args)
        {
            mouse.Zero(args.GetPosition(this));

            if (args.LeftButton == MouseButtonState.Released)
            {
                mouse.LeftButton = false;

                // If there is no collection, the finished box is discarded when new_object is
                // cleared.
                if (new_object != null)
                {
                    new_object.Fix();

                    if (objects != null)
                        objects.Add(new_object);

                    new_object = null;
                }
                else if (this.selected_point != Selected.None)
                {
                    if (objects != null)
                    {
                        objects.Selected.Fix();
                        // The box was changed in place, so the objects' handlers are told.
                        objects.InvokeHandlers();
                    }

                    // Fix can move the box's corners, so the handle under the pointer, and with it
                    // the cursor, is tested again.
                    UpdateSelectedPoint(args.GetPosition(this));
                }
            }

            // Ends panning and restores the cursor shown over the view.
            if (args.RightButton == MouseButtonState.Released)
            {
                mouse.RightButton = false;
                this.Cursor = Cursors.Cross;
            }
        }

        private void ObjectsEventHandler(object sender)
        {
        }
    }
}
