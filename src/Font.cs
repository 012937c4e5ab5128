/*
 * Draws text in OpenGL from a bitmap font made of two resources: an image that becomes a Texture,
 * and a "<font>.bin" glyph table parsed by the constructor. Parsed glyphs go into chars, which
 * AddCharacter keeps ordered so GetCharacter can binary search it for the glyph at each text
 * position. RenderTextGL lays out one textured quad per glyph in units of the requested line
 * height, adding per-pair advances looked up by the previous glyph's position in chars. It then
 * draws the whole block centred on (left, top). The texture is initialised on demand and released
 * again at the end of every RenderTextGL call.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

using SharpGL;
using GL = SharpGL.OpenGL;

namespace DNN3DSelect
{
    public class Font
    {
        readonly string name;
        /// <summary>
        /// Positions in this list are the indices that advance entries are compared against.
        /// </summary>
        List<FontChar> chars;
        Texture texture;

        /// <summary>
        /// Divisor applied to x on the modelview in RenderTextGL; 1.0 leaves x unscaled.
        /// </summary>
        double screen_ratio;


        /// <summary>
        /// One glyph: a code string that may span several characters, advance width, drawing offset
        /// and size in line-height units, a normalised texture rectangle, and pair adjustments
        /// keyed by the preceding glyph's index.
        /// </summary>
        class FontChar
        {
            /// <summary>
            /// Extra horizontal shift applied when this glyph follows the glyph at position index
            /// in chars.
            /// </summary>
            struct CharAdvance
            {
                public readonly int index;
                public readonly double advance;

                public CharAdvance(int index, double advance)
                {
                    this.index = index;
                    this.advance = advance;
                }
            }

            readonly string code;
            readonly double width;
            readonly Point offset;
            readonly Rect area;
            readonly Size size;

            List<CharAdvance> advances;

            public FontChar(string code, double width, Point offset, Rect area, Size size)
            {
                if (code == null)
                    throw new ArgumentNullException("code");

                advances = new List<CharAdvance>();

                this.code = code;
                this.width = width;
                this.offset = offset;
                this.area = area;
                this.size = size;
            }

            public string Code
            {
                get
                {
                    return this.code;
                }
            }
            public double Width
            {
                get
                {
                    return this.width;
                }
            }
            public Point Offset
            {
                get
                {
                    return this.offset;
                }
            }
            public Rect TextureArea
            {
                get
                {
                    return this.area;
                }
            }
            public Size Size
            {
                get
                {
                    return this.size;
                }
            }


            public void AddAdvance(int index, double advance)
            {
                this.advances.Add(new CharAdvance(index, advance));
            }
            /// <summary>
            /// Linear scan in which the first entry with a matching index wins; a pair with no
            /// entry adds nothing (0.0).
            /// </summary>
            public double GetAdvance(int index)
            {
                foreach (CharAdvance advance in this.advances)
                {
                    if (advance.index == index)
                        return advance.advance;
                }

                return 0.0;
            }
        }

        /// <summary>
        /// Reads 16-bit values as low byte then high byte. The table holds the "FONT" magic, a
        /// length-prefixed name, a divisor and a glyph count. Each glyph then gives its code,
        /// width, offset, rectangle and advance list. Each read is preceded by a length check that
        /// throws on a truncated table.
        /// </summary>
        public Font(string font)
        {
            this.screen_ratio = 1.0;

            this.texture = new Texture(Properties.Resources.ResourceManager.GetObject(font) as System.Drawing.Bitmap, true);
            this.chars = new List<FontChar>();

            byte[] data = Properties.Resources.ResourceManager.GetObject(font + ".bin") as byte[];
            int offset = 0;
            string id;

            if (data.Length < 4)
                throw new Exception("Invalid font file format");

            // Each byte becomes one char, both here and for the name and glyph codes below.
            id = "";
            for (; offset < 4; offset++)
                id += ((char)data[offset]).ToString();

            if (id != "FONT")
                throw new Exception("Invalid font file format");


            if (data.Length - offset < 1)
                throw new Exception("Invalid font file format");

            //Name
            int size = data[offset++];

            // A zero-length name is rejected, as is one longer than the remaining data.
            if (size == 0 || data.Length - offset < size)
                throw new Exception("Invalid font file format");

            this.name = "";
            for (int i = offset; offset < i + size; offset++)
                this.name += ((char)data[offset]).ToString();


            if (data.Length - offset < 1)
                throw new Exception("Invalid font file format");

            // Widths, offsets, sizes and advances are stored as integers and divided by this
            // value. For example, with a divisor of 64, a stored width of 32 becomes 0.5, which is
            // half the line height at render time.
            int ch_divisor = data[offset++];



            if (data.Length - offset < 2)
                throw new Exception("Invalid font file format");

            //Text
            int texCount = data[offset++] | (data[offset++] << 8);
            // The glyph count is 16 bits, so one table can describe up to 65535 glyphs.
            for (int i = 0; i < texCount; i++)
            {
                if (data.Length - offset < 1)
                    throw new Exception("Invalid font file format");

                size = data[offset++];

                // Codes must be non-empty; a code longer than one character is matched and drawn
                // as a single glyph.
                if (size == 0 || data.Length - offset < size)
                    throw new Exception("Invalid font file format");

                string code = "";
                for (int j = offset; offset < j + size; offset++)
                    code += ((char)data[offset]).ToString();


                if (data.Length - offset < 1)
                    throw new Exception("Invalid font file format");

                // The width is an unsigned byte, so it cannot be negative.
                double width = (double)data[offset++] / ch_divisor;


                if (data.Length - offset < 2)
                    throw new Exception("Invalid font file format");

                // Offsets are read as signed bytes, so a stored 0xFF gives -1 before division.
                Point offset_pos = new Point((double)(sbyte)data[offset++] / ch_divisor, (double)(sbyte)data[offset++] / ch_divisor);


                if (data.Length - offset < 8)
                    throw new Exception("Invalid font file format");

                
                // Pixel x, y, width and height are divided by the texture size to give normalised
                // texture coordinates; for example, x = 64 in a 256-pixel-wide texture becomes
                // 0.25.
                Rect area = new Rect(
                    (double)(data[offset++] | (data[offset++] << 8)) / this.texture.Width,
                    (double)(data[offset++] | (data[offset++] << 8)) / this.texture.Height,
                    (double)(data[offset++] | (data[offset++] << 8)) / this.texture.Width,
                    (double)(data[offset++] | (data[offset++] << 8)) / this.texture.Height);

                
                // Steps back over the width and height just read, so that they are read again as
                // the glyph's size.
                offset -= 4;

                // The same pixel width and height, divided this time by the divisor instead of by
                // the texture size.
                Size char_size = new Size((double)(data[offset++] | (data[offset++] << 8)) / ch_divisor, (double)(data[offset++] | (data[offset++] << 8)) / ch_divisor);

                FontChar fc = new FontChar(code, width, offset_pos, area, char_size);


                //Process possible advances
                if (data.Length - offset < 2)
                    throw new Exception("Invalid font file format");

                int advCount = data[offset++] | (data[offset++] << 8);
                for (int j = 0; j < advCount; j++)
                {
                    if (data.Length - offset < 2)
                        throw new Exception("Invalid font file format");

                    // This index is matched against the preceding glyph's position in the sorted
                    // chars list, not against its code.
                    int index = data[offset++] | (data[offset++] << 8);

                    if (data.Length - offset < 1)
                        throw new Exception("Invalid font file format");

                    fc.AddAdvance(index, (double)(sbyte)data[offset++] / ch_divisor);
                }



                // Inserted in sorted position without a duplicate check, so a repeated code is
                // stored twice.
                this.AddCharacter(fc);
            }
        }

        public void InitGL(GL gl)
        {
            this.texture.InitGL(gl);
        }

        public void DeInitGL(GL gl)
        {
            this.texture.DeInitGL(gl);
        }


        public double ScreenRatio
        {
            get
            {
                return this.screen_ratio;
            }
            set
            {
                this.screen_ratio = value;
            }
        }

        /// <summary>
        /// Returns true only when both strings have the same length and each character of a is
        /// greater than or equal to the character at the same position in b. For example, ("b","a")
        /// and ("ab","aa") give true, while ("a","b"), ("ab","a") and ("ba","ab") give false.
        /// </summary>
        private bool StringCompare(string a, string b)
        {
            if (a == null)
                throw new ArgumentNullException("a");

            if (b == null)
                throw new ArgumentNullException("b");

            for (int i = 0; i < a.Length; i++)
            {
                if (b.Length < i + 1 || a[i] < b[i])
                    return false;
            }

            return a.Length >= b.Length;
        }


        /// <summary>
        /// Binary search for the first position whose code compares true against the new code, then
        /// insertion there. For one-character codes this keeps ascending order: adding "b" to
        /// ["a","c"] tests "c" (true, so end = 1), then "a" (false, so begin = 1), and inserts at
        /// 1.
        /// </summary>
        private void AddCharacter(FontChar fc)
        {
            if (fc == null)
                throw new ArgumentNullException("fc");


            //Does binary search
            int begin = 0;
            int end = this.chars.Count;

            while(begin != end)
            {
                int middle = (begin + end) >> 1;

                if(StringCompare(this.chars[middle].Code, fc.Code))
                    end = middle;
                else
                    begin = middle + 1;
            }


            this.chars.Insert(begin, fc);
        }

        /// <summary>
        /// Runs the same search as AddCharacter over the text starting at offset. The glyph at the
        /// resulting position is returned without an equality check, and position 0 is used when
        /// the search runs past the end. chIndex receives whichever position was used.
        /// </summary>
        private FontChar GetCharacter(string text, int offset, ref int chIndex)
        {
            if (text == null)
                throw new ArgumentNullException("text");


            //Does binary search
            int begin = 0;
            int end = this.chars.Count;

            while (begin != end)
            {
                int middle = (begin + end) >> 1;

                string test = this.chars[middle].Code;

                // Compares only as many characters as the candidate code has, so multi-character
                // codes can match; near the end of the text only the characters left.
                if (StringCompare(test, text.Substring(offset, Math.Min(test.Length, text.Length - offset))))
                    end = middle;
                else
                    begin = middle + 1;
            }
            

            if (begin >= this.chars.Count)
                begin = 0;


            chIndex = begin;


            return this.chars[begin];
        }


        /// <summary>
        /// left and top give the centre of the text block, and height is the line height that
        /// scales every glyph metric. color supplies red, green and blue; any fourth element is
        /// ignored because alpha is always drawn as 1.
        /// </summary>
        public void RenderTextGL(GL gl, string text, float left, float top, float height, float[] color)
        {
            if (color == null)
                throw new ArgumentNullException("color");

            if (text == null)
                throw new ArgumentNullException("text");

            if (gl == null)
                throw new ArgumentNullException("gl");

            if (color.Length < 3)
                throw new ArgumentException("To few color parameters");

            if (this.texture.Initialized == false)
                this.texture.InitGL(gl);


            // Layout starts at the origin with y decreasing downward, so successive lines begin at
            // curTop = 0, -height, -2*height and so on.
            float curTop = 0;
            float curLeft = 0;
            float maxWidth = 0;
            float maxHeight = 0;

            int prevChIndex = -1;

            List<float> areaCoords = new List<float>();
            List<float> vertexCoords = new List<float>();

            for (int i = 0; i < text.Length; i++)
            {
                // A newline emits no quad; it only resets x and moves down one line height.
                if (text[i] == '\n')
                {
                    curLeft = 0;
                    curTop = curTop - height;
                    continue;
                }

                int chIndex = 0;

                FontChar fc = this.GetCharacter(text, i, ref chIndex);


                // The pair adjustment uses the index of the glyph just laid out and is applied
                // before this glyph is placed; the first glyph gets none.
                if (prevChIndex != -1)
                    curLeft += (float)fc.GetAdvance(prevChIndex) * height;



                // Texture corners go in the order top-left, top-right, bottom-right, bottom-left,
                // which matches the vertex order below.
                areaCoords.Add((float)fc.TextureArea.Left);
                areaCoords.Add((float)fc.TextureArea.Top);
                areaCoords.Add((float)fc.TextureArea.Left + (float)fc.TextureArea.Width);
                areaCoords.Add((float)fc.TextureArea.Top);
                areaCoords.Add((float)fc.TextureArea.Left + (float)fc.TextureArea.Width);
                areaCoords.Add((float)fc.TextureArea.Top + (float)fc.TextureArea.Height);
                areaCoords.Add((float)fc.TextureArea.Left);
                areaCoords.Add((float)fc.TextureArea.Top + (float)fc.TextureArea.Height);



                float area_left = curLeft + (float)fc.Offset.X * height;
                float area_right = curLeft + (float)(fc.Offset.X + fc.Size.Width) * height;
                // Offset.Y and Size.Height are measured downward from the line top, so they are
                // subtracted.
                float area_top = curTop - (float)fc.Offset.Y * height;
                float area_bottom = curTop - (float)(fc.Offset.Y + fc.Size.Height) * height;
                
                vertexCoords.Add(area_left);
                vertexCoords.Add(area_top);

                vertexCoords.Add(area_right);
                vertexCoords.Add(area_top);

                vertexCoords.Add(area_right);
                vertexCoords.Add(area_bottom);

                vertexCoords.Add(area_left);
                vertexCoords.Add(area_bottom);



                curLeft += (float)fc.Width * height;

                // Tracks the widest pen position and the lowest line top, which are used to centre
                // the block.
                if (curLeft > maxWidth)
                    maxWidth = curLeft;

                if (-curTop > maxHeight)
                    maxHeight = -curTop;
                


                // Skips the remaining characters of a multi-character code; the loop's own
                // increment then moves past the last one.
                i += fc.Code.Length - 1;
                prevChIndex = chIndex;
            }


            // maxHeight held the distance down to the last line's top, and adding one line height
            // gives the full block height. Example: one line "ab" with height 0.1 and glyph widths
            // 0.5 gives maxWidth 0.1 and maxHeight 0.1, so the translation below is (left - 0.05,
            // top + 0.05).
            maxHeight += height;


            gl.Disable(GL.GL_DEPTH_TEST);
            gl.Enable(GL.GL_BLEND);
            gl.BlendFunc(GL.GL_SRC_ALPHA, GL.GL_ONE_MINUS_SRC_ALPHA);

            gl.Enable(GL.GL_TEXTURE_2D);
            gl.BindTexture(GL.GL_TEXTURE_2D, this.texture.TextureGL);

            gl.MatrixMode(GL.GL_MODELVIEW);
            gl.PushMatrix();
            gl.LoadIdentity();
            // The scale multiplies after the translation, so both the layout and the left/top
            // shift have their x divided by ScreenRatio.
            gl.Scale(1.0f / (float)this.screen_ratio, 1.0f, 1.0f);
            gl.Translate(left - maxWidth / 2.0f, top + maxHeight / 2.0f, 0.0f);

            // With projection reset to identity, the modelview output is used directly as
            // normalised device coordinates. Both matrices are pushed so the caller's matrices can
            // be restored.
            gl.MatrixMode(GL.GL_PROJECTION);
            gl.PushMatrix();
            gl.LoadIdentity();

            gl.Begin(OpenGL.GL_QUADS);

            // Each quad takes eight floats in each list, so i << 3 is the index of its first
            // coordinate.
            for (int i = 0; i < (vertexCoords.Count >> 3); i++)
            {
                gl.Color(color[0], color[1], color[2], 1.0f);

                gl.TexCoord(areaCoords[(i << 3) + 0], areaCoords[(i << 3) + 1]);
                gl.Vertex(vertexCoords[(i << 3) + 0], vertexCoords[(i << 3) + 1]);

                gl.TexCoord(areaCoords[(i << 3) + 2], areaCoords[(i << 3) + 3]);
                gl.Vertex(vertexCoords[(i << 3) + 2], vertexCoords[(i << 3) + 3]);

                gl.TexCoord(areaCoords[(i << 3) + 4], areaCoords[(i << 3) + 5]);
                gl.Vertex(vertexCoords[(i << 3) + 4], vertexCoords[(i << 3) + 5]);

                gl.TexCoord(areaCoords[(i << 3) + 6], areaCoords[(i << 3) + 7]);
                gl.Vertex(vertexCoords[(i << 3) + 6], vertexCoords[(i << 3) + 7]);
            }

            gl.End();


            // Pops in reverse order, projection first, which leaves GL_MODELVIEW as the current
            // matrix mode.
            gl.PopMatrix();
            gl.MatrixMode(GL.GL_MODELVIEW);
            gl.PopMatrix();

            gl.Disable(GL.GL_TEXTURE_2D);
            gl.Disable(GL.GL_BLEND);
            // Releasing the texture after each draw means the next call uploads it again through
            // InitGL.
            this.texture.DeInitGL(gl);
            gl.Flush();
        }
    }
}
