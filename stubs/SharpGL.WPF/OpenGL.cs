// Stand-in for the SharpGL renderer, which no package source here serves. It holds only the
// members this program calls; every GL call does nothing, so the program runs without drawing.
using System;

namespace SharpGL
{
    public class RenderContextProvider
    {
        public int Width { get; set; }
        public int Height { get; set; }
    }

    public class OpenGLEventArgs : EventArgs
    {
        public OpenGLEventArgs(OpenGL gl)
        {
            OpenGL = gl;
        }

        public OpenGL OpenGL { get; private set; }
    }

    public delegate void OpenGLEventHandler(object sender, OpenGLEventArgs args);

    public class OpenGL
    {
        public const uint GL_DEPTH_BUFFER_BIT = 0x0100;
        public const uint GL_COLOR_BUFFER_BIT = 0x4000;
        public const uint GL_LINES = 0x0001;
        public const uint GL_TRIANGLES = 0x0004;
        public const uint GL_QUADS = 0x0007;
        public const uint GL_SRC_ALPHA = 0x0302;
        public const uint GL_ONE_MINUS_SRC_ALPHA = 0x0303;
        public const uint GL_CW = 0x0900;
        public const uint GL_CULL_FACE = 0x0B44;
        public const uint GL_DEPTH_TEST = 0x0B71;
        public const uint GL_BLEND = 0x0BE2;
        public const uint GL_TEXTURE_2D = 0x0DE1;
        public const uint GL_UNSIGNED_BYTE = 0x1401;
        public const uint GL_MODELVIEW = 0x1700;
        public const uint GL_PROJECTION = 0x1701;
        public const uint GL_RGBA = 0x1908;
        public const uint GL_LINEAR = 0x2601;
        public const uint GL_TEXTURE_MAG_FILTER = 0x2800;
        public const uint GL_TEXTURE_MIN_FILTER = 0x2801;

        private readonly RenderContextProvider renderContextProvider = new RenderContextProvider();

        public RenderContextProvider RenderContextProvider
        {
            get { return renderContextProvider; }
        }

        public void Enable(uint capability) { }
        public void Disable(uint capability) { }
        public void BlendFunc(uint source, uint destination) { }
        public void FrontFace(uint mode) { }
        public void Clear(uint mask) { }
        public void Flush() { }

        public void MatrixMode(uint mode) { }
        public void PushMatrix() { }
        public void PopMatrix() { }
        public void LoadIdentity() { }
        public void Frustum(double left, double right, double bottom, double top, double near, double far) { }
        public void Translate(double x, double y, double z) { }
        public void Rotate(double x, double y, double z) { }
        public void Scale(double x, double y, double z) { }

        public void Begin(uint mode) { }
        public void End() { }
        public void Color(double red, double green, double blue, double alpha = 1.0) { }
        public void TexCoord(double s, double t) { }
        public void Vertex(double x, double y, double z = 0.0) { }

        /// <summary>
        /// The stub leaves the array as it was, so every texture name read from it stays 0;
        /// SharpGL's OpenGL.GenTextures fills the array with new texture names from OpenGL.
        /// </summary>
        public void GenTextures(int count, uint[] textures) { }
        public void DeleteTextures(int count, uint[] textures) { }
        public void BindTexture(uint target, uint texture) { }
        public void TexImage2D(uint target, int level, int internalFormat, int width, int height, int border, uint format, uint type, byte[] pixels) { }
        public void TexParameter(uint target, uint name, uint value) { }
    }
}
