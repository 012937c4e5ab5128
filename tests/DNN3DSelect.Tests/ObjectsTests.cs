/*
 * Checks the selection rules of Objects.DeleteSelected through a table of cases, and Object.Dump
 * output by reading it back with the framework JSON reader.
 */
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Xunit;

namespace DNN3DSelect.Tests
{
    public class ObjectsTests
    {
        /// <summary>
        /// Each row gives how many objects to add (labelled o0, o1, …), which index is selected,
        /// and the index and label expected afterwards; with 3 objects and index 0 deleted, o1 and
        /// o2 remain and index 0 gives o1.
        /// </summary>
        [Theory]
        [InlineData(3, 0, 0, "o1")]     // the first: the new first is selected
        [InlineData(3, 1, 0, "o0")]     // a middle one: the one before it
        [InlineData(1, 0, -1, null)]    // the only one: nothing left to select
        [InlineData(0, -1, -1, null)]   // nothing selected: nothing removed, never below -1
        public void DeleteSelectedKeepsAnObjectSelectedWhileAnyRemain(int count, int selected, int expectedIndex, string expectedText)
        {
            var objects = new Objects();
            for (int i = 0; i < count; i++)
                objects.Add(new Object(new Point3D(0.1 * i, 0.2, 1.5), new Point3D(0.1, 0.1, 0.2), null, null, "o" + i, i + 1));
            objects.SelectedIndex = selected;

            objects.DeleteSelected();

            // Math.Max keeps the expected count at 0 when there was nothing to remove.
            Assert.Equal(System.Math.Max(count - 1, 0), objects.Count);
            Assert.Equal(expectedIndex, objects.SelectedIndex);
            Assert.Equal(expectedText, objects.Selected?.Label.Text);
        }

        [Fact]
        public void DumpIsJsonThatKeepsAQuotedLabel()
        {
            var obj = new Object(new Point3D(0.5, 0.25, 1.5), new Point3D(0.1, 0.2, 0.3), null, null, "apple \"Gala\"", 7);

            // The JSON reader turns each member into an XML element of the same name and unescapes
            // strings, so the quoted label can be compared directly.
            XElement dump = XElement.Load(JsonReaderWriterFactory.CreateJsonReader(Encoding.UTF8.GetBytes(obj.Dump()), XmlDictionaryReaderQuotas.Max));

            Assert.Equal("apple \"Gala\"", dump.Element("label").Element("text").Value);
            Assert.Equal("7", dump.Element("label").Element("id").Value);
            Assert.Equal("0.25", dump.Element("y").Value);
        }
    }
}
