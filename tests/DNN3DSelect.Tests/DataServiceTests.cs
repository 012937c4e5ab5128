/*
 * Every test goes through the shared ClientThread.Instance against the service the fixture
 * started, so connection state and flags such as UsePalette are common to all tests. Tests that
 * capture datasets change which id is newest, so assertions compare against the current maximum
 * rather than a fixed id. Tests that change shared state put it back in a finally block. One test
 * builds its own client through the non-public constructor so that disposing it leaves the
 * singleton running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace DNN3DSelect.Tests
{
    /// <summary>
    /// Each dataset job as the windows run it: through ClientThread.Instance, against the stand-in.
    /// Dataset 1 is only read, 2 gets new metadata and 3 new labels.
    /// </summary>
    [Collection("Data service")]
    public class DataServiceTests
    {
        private static ClientThread Client
        {
            get { return ClientThread.Instance; }
        }

        /// <summary>
        /// A search with an empty filter list returns every dataset id; callers take Max to find
        /// the newest.
        /// </summary>
        private static List<uint> AllIds()
        {
            return Client.Search(new List<ClientThread.Filter>());
        }

        /// <summary>
        /// Builds a String-type filter whose values are the accepted strings for that field.
        /// </summary>
        private static ClientThread.Filter Filter(string name, params string[] values)
        {
            return new ClientThread.Filter(name, ClientThread.Filter.Type.String, values.ToList());
        }

        [Fact]
        public void StartReadsExposureTimeAndTheNewestDataset()
        {
            // Any positive value passes, so this holds whether or not ExposureTimeIsSaved has
            // already set 0.0125.
            Assert.True(Client.GetExposureTime() > 0.0);

            ClientThread.Entry latest = Client.GetLatest();

            Assert.Equal(AllIds().Max(), latest.ID);
            Assert.Equal(Client.Get(latest.ID).Labels.Select(l => l.Caption), latest.Labels.Select(l => l.Caption));
            Assert.Equal(160, latest.Image.Width);
            Assert.True(new PointCloud(latest.Data).Count > 0);
        }

        [Fact]
        public void LoadByIdGivesThatDatasetAndRefusesAnUnknownId()
        {
            ClientThread.Entry entry = Client.Get(1);

            Assert.Equal(1u, entry.ID);
            Assert.Equal("RGB-1280", entry.Metadata.CameraSensor);
            Assert.Equal(5.0, entry.Metadata.CameraPos.Angle.X);
            Assert.Equal(60.0, entry.Metadata.CameraFOV.Horizontal);
            Assert.Equal(new[] { "apple", "apple" }, entry.Labels.Select(l => l.Caption));
            // Assert.Throws demands exactly System.Exception, so an unknown id must not surface as
            // a more specific exception type.
            Assert.Throws<Exception>(() => Client.Get(999999));

            // A capture asked for at the same time keeps its own dataset.
            Task<ClientThread.Entry> load = Task.Factory.StartNew(() => Client.Get(1), TaskCreationOptions.LongRunning);
            // LongRunning gives each call its own thread, so the load and the capture really
            // overlap and each must get back its own answer.
            Task<ClientThread.Entry> capture = Task.Factory.StartNew(() => Client.GetNew(), TaskCreationOptions.LongRunning);
            Assert.Equal(1u, load.Result.ID);
            Assert.NotEqual(1u, capture.Result.ID);
        }

        [Fact]
        public void CaptureGivesANewDatasetWithTheNextId()
        {
            uint newest = AllIds().Max();

            ClientThread.Entry entry = Client.GetNew();

            Assert.True(entry.ID > newest);
            Assert.Equal(entry.ID, Client.GetLatest().ID);
            Assert.Equal("UNKNOWN", entry.Metadata.DataSetType);
            Assert.Empty(entry.Labels);
            Assert.True(new PointCloud(entry.Data).Count > 0);
        }

        [Fact]
        public void DeleteAnswersTheDatasetBeforeAndRemovesIt()
        {
            uint before = AllIds().Max();
            uint id = Client.GetNew().ID;

            // After the newest dataset is deleted, Delete answers with the one that is then
            // newest: the maximum taken before the capture.
            Assert.Equal(before, Client.Delete(id).ID);
            Assert.Throws<Exception>(() => Client.Get(id));
        }

        [Fact]
        public void SavedLabelsComeBackAndNewOnesGetIds()
        {
            // The existing label is sent back unchanged with its id so the update must keep it,
            // not add a copy.
            ClientThread.Label kept = Client.Get(3).Labels[0];
            // ID 0 marks a new label; the quotes in the caption and the negative and fractional
            // angles check that text and numbers survive the round trip.
            var added = new ClientThread.Label(0, "branch \"B2\"", new Point3D(0.1, 0.2, 1.5), new Point3D(0.3, 0.4, 0.5), new Point2D(10.0, -20.0), new Point2D(30.0, 45.5));

            Client.UpdateLabels(3, new List<ClientThread.Label> { kept, added });
            List<ClientThread.Label> labels = Client.Get(3).Labels;

            Assert.Equal(new[] { kept.Caption, "branch \"B2\"" }, labels.Select(l => l.Caption));
            Assert.Equal(kept.ID, labels[0].ID);
            Assert.NotEqual(0u, labels[1].ID);
            Assert.NotEqual(kept.ID, labels[1].ID);
            // Exact double comparison: all ten coordinates must come back bit for bit.
            Assert.Equal(new[] { 0.1, 0.2, 1.5, 0.3, 0.4, 0.5, 10.0, -20.0, 30.0, 45.5 },
                new[] { labels[1].Position.X, labels[1].Position.Y, labels[1].Position.Z, labels[1].Size.X, labels[1].Size.Y, labels[1].Size.Z,
                    labels[1].VecIn.X, labels[1].VecIn.Y, labels[1].VecOut.X, labels[1].VecOut.Y });
        }

        [Fact]
        public void SavedMetadataComesBack()
        {
            // Afterwards CameraSensor must still hold its stored value, so the null and zero
            // arguments must not clear fields the service already has.
            Client.UpdateMetadata(2, new ClientThread.Metadata("TEST", 0, null, null, null, 0, null, "STRONG", "MODERATE", "HEAVY", "NIGHT", "CHERRY", "SOUR CHERRY", "BLACK"));
            ClientThread.Metadata saved = Client.Get(2).Metadata;

            Assert.Equal(new[] { "TEST", "STRONG", "MODERATE", "HEAVY", "NIGHT", "CHERRY", "SOUR CHERRY", "BLACK" },
                new[] { saved.DataSetType, saved.Wind, saved.Fog, saved.Precipitation, saved.TimeOfDay, saved.OrchardType, saved.FruitType, saved.FruitColor });
            Assert.Equal("RGB-1280", saved.CameraSensor);
        }

        [Fact]
        public void ExposureTimeIsSaved()
        {
            Client.SetExposureTime(0.0125);

            Assert.Equal(0.0125, Client.GetExposureTime());
        }

        [Fact]
        public void ExportFiltersSearchesAndDownloadsWithoutPalette()
        {
            // Only String filters that offer at least one value are collected, and their names
            // must all be among the known metadata fields plus label.
            List<string> names = Client.GetFilters().Where(f => f.FilterType == ClientThread.Filter.Type.String && f.Values.Count > 0).Select(f => f.Name).ToList();
            Assert.Subset(new HashSet<string>(names), new HashSet<string> { "wind", "precipitation", "fog", "data_set_type", "orchard_type", "fruit_type", "time_of_day", "fruit_color", "label" });

            // New captures are UNKNOWN and have no labels, so they pass the type filter but fail
            // the label filter, leaving dataset 1 alone.
            Assert.Equal(new List<uint> { 1 }, Client.Search(new List<ClientThread.Filter> { Filter("label", "apple", "pear"), Filter("data_set_type", "TRAIN", "UNKNOWN") }));

            // UsePalette belongs to the shared client, so its value is saved and restored whatever
            // the assertions do.
            bool usePalette = Client.UsePalette;
            try
            {
                Client.UsePalette = true;
                var palette = new PointCloud(Client.Get(1).Data);
                Client.UsePalette = false;
                var own = new PointCloud(Client.Get(1).Data);

                Assert.Equal(palette.Count, own.Count);
                // Same points, different colours: the palette setting changes only how colours
                // arrive.
                Assert.NotEqual(Enumerable.Range(0, palette.Count).Select(i => palette.Point(i).Color), Enumerable.Range(0, own.Count).Select(i => own.Point(i).Color));
            }
            finally
            {
                Client.UsePalette = usePalette;
            }
        }

        [Fact]
        public void StoppingTheClientEndsItsWorkerWhileACallWaits()
        {
            // Passing true lets Activator call the non-public constructor, giving a separate
            // client whose disposal leaves ClientThread.Instance untouched.
            var client = (ClientThread)Activator.CreateInstance(typeof(ClientThread), true);
            Task<double> waiting = Task.Run(() => client.GetExposureTime());
            // The pause lets the pending call reach the worker before Dispose starts.
            Thread.Sleep(100);

            // Dispose must finish within five seconds even though a call is still waiting.
            Assert.True(Task.Run(() => client.Dispose()).Wait(5000));
            // The interrupted call must fail; Task.Result wraps its exception in
            // AggregateException.
            Assert.Throws<AggregateException>(() => waiting.Result);
        }

        [Fact]
        public void ReconnectSendsCallsToTheSavedAddress()
        {
            Settings settings = Settings.Instance;
            string address = settings.ServiceAddress;
            try
            {
                // FreePort yields a port with nothing listening; the address is saved before
                // Reconnect, so Reconnect reads it from the saved settings, and the next call then
                // fails.
                settings.ServiceAddress = "localhost:" + DataServiceFixture.FreePort();
                settings.Save();
                Client.Reconnect();
                Assert.Throws<Exception>(() => Client.Get(1));

                // An address that cannot be parsed makes Reconnect itself throw.
                settings.ServiceAddress = "no host here";
                Assert.Throws<Exception>(() => Client.Reconnect());
            }
            finally
            {
                // The original address is saved and reconnected even on failure so later tests
                // still reach the service; the final Get proves it.
                settings.ServiceAddress = address;
                settings.Save();
                Client.Reconnect();
            }
            Assert.Equal(1u, Client.Get(1).ID);
        }
    }
}
