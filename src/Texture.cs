/*
 * Keeps an image's pixels in memory as tightly packed RGBA bytes and uploads them as one OpenGL 2D
 * texture through SharpGL. Both constructors copy the source into a 32-bit bitmap, swap the red
 * and blue bytes, and can replace alpha with the pixel's brightness. Normalize resamples the
 * in-memory pixels to a square power-of-two size and must run before InitGL to affect the texture.
 * InitGL and DeInitGL pair up around the GL texture name, which TextureGL and Initialized report.
 */
using System;
using System.Drawing;
using SharpGL;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace DNN3DSelect
{
    public class Texture
    {
        private byte[] data;
        private int width, height;
        /// <summary>
        /// Holds the single GL texture name; null means nothing is uploaded.
        /// </summary>
        private uint[] textures;

        public Texture(string filename, bool alpha = false)
        {
            using (System.Drawing.Image fileImage = System.Drawing.Image.FromFile(filename))
            using (Bitmap loadedBitmap = new Bitmap(fileImage))
            {
                width = loadedBitmap.Width; height = loadedBitmap.Height;
                using (Bitmap newBitmap = loadedBitmap.Clone(new Rectangle(0, 0, width, height), PixelFormat.Format32bppArgb))
                {
                    // A 32-bit row is width*4 bytes with no padding, so one copy of width*height*4
                    // bytes from Scan0 takes the whole image.
                    BitmapData bitmapData = newBitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, newBitmap.PixelFormat);
                    data = new byte[width * height * 4];
                    try
                    {
                        Marshal.Copy(bitmapData.Scan0, data, 0, data.Length);
                    }
                    finally
                    {
                        newBitmap.UnlockBits(bitmapData);
                    }
                }
            }
            // convert data in place from BGRA (in win) to RGBA
            textures = null;
            for (int i = 0; i < width * height; i++)
            {
                byte c = data[i * 4 + 2]; data[i * 4 + 2] = data[i * 4 + 0]; data[i * 4 + 0] = c;
                if (alpha)
                {
                    // Alpha becomes the mean of R, G and B, for example (255+128+0)/3 = 127, so
                    // dark pixels turn transparent; the sum is computed as an int, so it cannot
                    // overflow before the division.
                    data[i * 4 + 3] = (byte)((data[i * 4 + 0] + data[i * 4 + 1] + data[i * 4 + 2]) / 3);
                }
            }
        }

        public Texture(Bitmap image, bool alpha = false)
        {
            width = image.Width; height = image.Height;
            using (Bitmap newBitmap = image.Clone(new Rectangle(0, 0, width, height), PixelFormat.Format32bppArgb))
            {
                BitmapData bitmapData = newBitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, newBitmap.PixelFormat);
                data = new byte[width * height * 4];
                try
                {
                    Marshal.Copy(bitmapData.Scan0, data, 0, data.Length);
                }
                finally
                {
                    newBitmap.UnlockBits(bitmapData);
                }
            }
            // convert data in place from BGRA (in win) to RGBA
            textures = null;
            for (int i = 0; i < width * height; i++)
            {
                byte c;
                c = data[i * 4 + 2]; data[i * 4 + 2] = data[i * 4 + 0]; data[i * 4 + 0] = c;
                if (alpha)
                {
                    data[i * 4 + 3] = (byte)((data[i * 4 + 0] + data[i * 4 + 1] + data[i * 4 + 2]) / 3);
                }
            }
        }

        /// <summary>
        /// Throws if called twice without DeInitGL in between, and needs a current GL context on
        /// the calling thread.
        /// </summary>
        public void InitGL(OpenGL gl)
        {
            if (textures != null)
            {
                throw new Exception("Texture has been already initialized");
            }
            textures = new uint[1];
            gl.Enable(OpenGL.GL_TEXTURE_2D);
            gl.GenTextures(1, textures);
            gl.BindTexture(OpenGL.GL_TEXTURE_2D, textures[0]);
            // Only mip level 0 is uploaded. The LINEAR min filter set next matters because the
            // default minifying filter uses mipmaps and would leave this texture incomplete.
            gl.TexImage2D(OpenGL.GL_TEXTURE_2D, 0, (int)OpenGL.GL_RGBA, width, height, 0, OpenGL.GL_RGBA, OpenGL.GL_UNSIGNED_BYTE, data);
            gl.TexParameter(OpenGL.GL_TEXTURE_2D, OpenGL.GL_TEXTURE_MIN_FILTER, OpenGL.GL_LINEAR);
            gl.TexParameter(OpenGL.GL_TEXTURE_2D, OpenGL.GL_TEXTURE_MAG_FILTER, OpenGL.GL_LINEAR);
            // Texturing is left disabled, so drawing code must enable it and bind TextureGL
            // itself.
            gl.Disable(OpenGL.GL_TEXTURE_2D);
        }

        /// <summary>
        /// Releases the GL name and clears it, which lets InitGL upload again.
        /// </summary>
        public void DeInitGL(OpenGL gl)
        {
            gl.DeleteTextures(1, textures);
            textures = null;
        }

        public uint TextureGL
        {
            get
            {
                if (textures == null)
                {
                    throw new Exception("Texture has not been initialized");
                }
                return textures[0];
            }
        }

        public void Normalize(int size)
        {
            int size2 = size;
            // Shifts off trailing zero bits, and only a power of two ends at 1: 8 goes through 4
            // and 2 to 1, but 12 stops at 3. Zero and negative sizes leave the loop at once and
            // fail the check.
            while ((size2 & 1) != 1 && size2 > 0)
            {
                size2 >>= 1;
            }
            if (size2 != 1 || size <= 0)
            {
                throw new ArgumentException("Size must be power of 2");
            }
            byte[] newData = new byte[size * size * 4];
            for (int y = 0; y < size; y++)
            {
                // Nearest-neighbour sampling with integer division: scaling height 480 to size 256
                // maps y = 255 to source row 255*480/256 = 478, and columns scale the same way.
                int yPos = y * height / size;
                for (int x = 0; x < size; x++)
                {
                    int sourceBase = (x * width / size + yPos * width) * 4;
                    int targetBase = (x + y * size) * 4;
                    newData[targetBase + 0] = data[sourceBase + 0];
                    newData[targetBase + 1] = data[sourceBase + 1];
                    newData[targetBase + 2] = data[sourceBase + 2];
                    newData[targetBase + 3] = data[sourceBase + 3];
                }
            }
            // Only memory changes here; an already uploaded texture keeps the old image until
            // DeInitGL and InitGL run again.
            data = newData;
            width = size;
            height = size;
        }

        public bool Initialized
        {
            get
            {
                return textures != null;
            }
        }

        public int Width
        {
            get
            {
                return width;
            }
        }

        public int Height
        {
            get
            {
                return height;
            }
        }

        /// <summary>
        /// Returns the live array, not a copy, so edits to it change what InitGL uploads.
        /// </summary>
        public byte[] Data
        {
            get
            {
                return data;
            }
        }
    }
}
