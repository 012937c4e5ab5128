/*
 * Finds the repository root by walking up from the test binaries' folder until
 * stubs/data_service.py is found. It then launches that script with python3 and waits for its
 * first line of output. Next it writes the service address, that line as the certificate
 * thumbprint and the password into the current user's registry. xUnit builds one instance for the
 * whole "Data service" collection, so every test class in it talks to the same service process.
 * Dispose tears down in the reverse order.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;
using Xunit;

namespace DNN3DSelect.Tests
{
    /// <summary>
    /// Starts stubs/data_service.py on a free localhost port and points the program's settings at
    /// it before anything reads them; stops the client thread and the service at the end.
    /// </summary>
    public sealed class DataServiceFixture : IDisposable
    {
        private const string Password = "test-superuser";
        private readonly Process service;
        private readonly string certificates = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public DataServiceFixture()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "stubs", "data_service.py")))
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));

            int port = FreePort();
            service = Process.Start(new ProcessStartInfo("python3",
                "\"" + Path.Combine(root, "stubs", "data_service.py") + "\" --port " + port + " --password " + Password + " --cert-dir \"" + certificates + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // ReadLine blocks until the script prints its first line, so the constructor returns
            // only after the service has produced its thumbprint; null means standard output
            // closed with no line at all.
            string thumbprint = service.StandardOutput.ReadLine();
            if (thumbprint == null)
                throw new Exception("The data service stand-in did not start");

            // The key is Software\company\product under HKEY_CURRENT_USER; CreateSubKey opens it
            // if it already exists, so values from an earlier run are overwritten, not duplicated.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey("Software\\" + ProductInfo.Instance.CompanyName + "\\" + ProductInfo.Instance.ProductName))
            {
                key.SetValue("ServiceAddress", "localhost:" + port);
                key.SetValue("RootCACertThumbprint", thumbprint);
                key.SetValue("SuperuserPassword", Password);
            }
        }

        /// <summary>
        /// Binding to port 0 lets the OS choose an unused loopback port; the listener is stopped at
        /// once so the service, or a test wanting an address nobody answers on, can take that port.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// The client thread is disposed before the process is killed, then the temporary
        /// certificate folder is removed with everything in it.
        /// </summary>
        public void Dispose()
        {
            ClientThread.Instance.Dispose();
            service.Kill();
            Directory.Delete(certificates, true);
        }
    }

    /// <summary>
    /// The name must match the [Collection] attribute on test classes; xUnit then shares one
    /// DataServiceFixture among them and runs them one after another, not in parallel.
    /// </summary>
    [CollectionDefinition("Data service")]
    public class DataServiceCollection : ICollectionFixture<DataServiceFixture>
    {
    }
}
