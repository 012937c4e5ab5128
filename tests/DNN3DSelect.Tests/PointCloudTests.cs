/*
 * Builds point-cloud bytes in memory with Cloud, then checks that Export writes what PointCloud
 * reads back, that bad headers and short data are refused, and that a colour generator replaces
 * stored colours.
 */
using System;
using System.IO;
using Xunit;

namespace DNN3DSelect.Tests
{
    public class PointCloudTests
    {
        /// <summary>
        /// Layout: the four characters PCLD, a uint count, then per point three doubles and a uint
        /// colour, 28 bytes each; Cloud(1, 1, 2, 3, 0) gives 4 + 4 + 28 = 36 bytes. The count is
        /// written as given, not derived from the values, and leftover values short of four are
        /// dropped.
        /// </summary>
        internal static byte[] Cloud(uint count, params double[] xyzc)
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write("PCLD".ToCharArray());
                writer.Write(count);
                for (int i = 0; i + 3 < xyzc.Length; i += 4)
                {
                    writer.Write(xyzc[i]);
                    writer.Write(xyzc[i + 1]);
                    writer.Write(xyzc[i + 2]);
                    // Colours arrive as doubles in the params array and are cast back to uint
                    // here.
                    writer.Write((uint)xyzc[i + 3]);
                }
                writer.Flush();
                return stream.ToArray();
            }
        }

        [Fact]
        public void ReadsBackWhatExportWrote()
        {
            var cloud = new PointCloud(Cloud(2, 1.5, -2.25, 3.0, 0xff0000, 0.0, 0.5, 7.75, 0x00ff80));
            string file = Path.GetTempFileName();
            try
            {
                cloud.Export(file);
                var read = new PointCloud(File.ReadAllBytes(file));

                Assert.Equal(2, read.Count);
                Assert.Equal(new[] { 1.5, -2.25, 3.0 }, new[] { read.Point(0).X, read.Point(0).Y, read.Point(0).Z });
                Assert.Equal(new[] { 0.0, 0.5, 7.75 }, new[] { read.Point(1).X, read.Point(1).Y, read.Point(1).Z });
                Assert.Equal(0xff0000u, read.Point(0).Color);
                Assert.Equal(0x00ff80u, read.Point(1).Color);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void RefusesWrongHeaderAndShortData()
        {
            byte[] wrongHeader = Cloud(1, 1.0, 2.0, 3.0, 0);
            // Replacing the first byte breaks the PCLD header while the rest stays valid.
            wrongHeader[0] = (byte)'X';

            Assert.Throws<Exception>(() => new PointCloud(wrongHeader));
            Assert.Throws<Exception>(() => new PointCloud(new byte[] { (byte)'P', (byte)'C' }));
            // The header promises 2 points but only one follows, so the data ends early.
            Assert.Throws<Exception>(() => new PointCloud(Cloud(2, 1.0, 2.0, 3.0, 0)));
        }

        [Fact]
        public void ColorGeneratorReplacesStoredColour()
        {
            // The generator receives the point and the extra argument: 0x100 + 3 (the point's Z)
            // gives 0x103, and the stored 0x123456 is ignored.
            var cloud = new PointCloud(Cloud(1, 1.0, 2.0, 3.0, 0x123456), (point, extra) => (uint)extra + (uint)point.Z, 0x100u);

            Assert.Equal(0x103u, cloud.Point(0).Color);
        }
    }
}
