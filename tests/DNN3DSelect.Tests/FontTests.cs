using SharpGL;
using Xunit;

namespace DNN3DSelect.Tests
{
    public class FontTests
    {
        [Fact]
        public void LoadsFromTheProgramsResourcesAndLaysOutAxisNames()
        {
            var font = new Font("Euphemia");

            // Render3D draws the axis names; an unknown or malformed glyph table fails here.
            font.RenderTextGL(new OpenGL(), "X\nYZ", 0.0f, 0.0f, 0.1f, new float[] { 1.0f, 0.0f, 0.0f });
        }
    }
}
