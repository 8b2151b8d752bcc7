/*
 * Runs the built service under mono-service and calls it over HTTP. It runs from a temporary
 * folder holding copies of the executable and the BouncyCastle assembly, plus a Settings.xml
 * written by the constructor. That file sets BaseAddress to a free loopback port and
 * UsbReaderPorts to a path that does not exist in the folder. Dispose kills the process whose id
 * is read from service.lock and deletes the folder. Post retries while the host is still starting
 * to listen.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Ralnono.Desktop.Tests
{
    /// <summary>
    /// The service as mono-service runs it, from a folder of its own with its own Settings.xml.
    /// </summary>
    public class HostTests : IDisposable
    {
        readonly string folder = Path.Combine(Path.GetTempPath(), "ralnono-host-" + Guid.NewGuid().ToString("N"));
        readonly string baseAddress;

        public HostTests()
        {
            Directory.CreateDirectory(folder);
            foreach (var name in new[] { "Ralnono.Desktop.exe", "BouncyCastle.Cryptography.dll" })
            {
                // The relative names resolve against the test run's working directory, where the
                // built files are expected.
                File.Copy(name, Path.Combine(folder, name));
            }
            // Binding port 0 picks a free port for BaseAddress. The listener is stopped so the
            // service can take that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            baseAddress = "http://localhost:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/Ralnono.Desktop/";
            listener.Stop();
            File.WriteAllText(Path.Combine(folder, "Settings.xml"),
                "<Settings><BaseAddress>" + baseAddress + "</BaseAddress><UsbReaderPorts><string>" + Path.Combine(folder, "none") + "</string></UsbReaderPorts></Settings>");
            // The lock file named by -l is what Dispose reads the process id from.
            Process.Start(new ProcessStartInfo("mono-service", "-l:service.lock Ralnono.Desktop.exe") { WorkingDirectory = folder, UseShellExecute = false }).WaitForExit();
        }

        public void Dispose()
        {
            Process.Start("kill", File.ReadAllText(Path.Combine(folder, "service.lock")).Trim()).WaitForExit();
            Directory.Delete(folder, true);
        }

        string Post(string path, string contentType, string body, string soapAction = null)
        {
            // Only a WebException without a response is retried, as happens while nothing listens
            // yet. The retries run up to 100 times, 200 ms apart. An HTTP error that has a
            // response, such as a fault, is thrown at once.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    using (var client = new WebClient())
                    {
                        client.Headers[HttpRequestHeader.ContentType] = contentType;
                        if (soapAction != null)
                        {
                            client.Headers["SOAPAction"] = soapAction;
                        }
                        return client.UploadString(baseAddress + path, body);
                    }
                }
                catch (WebException e) when (e.Response == null && attempt < 100)
                {
                    Thread.Sleep(200);
                }
            }
        }

        [Fact]
        public void GetQuantityOverJsonAndSoap()
        {
            // The JSON endpoint answers an empty request body with a zero quantity.
            Assert.Equal("{\"Quantity\":0}", Post("json/GetQuantity", "application/json", "{}"));
            // A SOAP 1.1 envelope whose SOAPAction header names the GetQuantity operation of ISoap
            // in the tempuri namespace.
            string soap = Post("soap", "text/xml; charset=utf-8",
                "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><GetQuantity xmlns=\"http://tempuri.org/\"/></s:Body></s:Envelope>",
                "\"http://tempuri.org/ISoap/GetQuantity\"");
            Assert.Contains("<Quantity>0</Quantity>", soap);
        }

        /// <summary>
        /// The host's folder holds no native library: the palm reader's SDK cannot be loaded.
        /// </summary>
        [Fact]
        public void PalmVeinWithoutItsLibraryGivesReaderNotFound()
        {
            var fault = Assert.Throws<WebException>(() => Post("json/GetBiometricIdentifiers", "application/json", "{\"BiometricType\":\"PalmVein\"}"));
            // The fault body names the error code ReaderNotFound.
            Assert.Contains("ReaderNotFound", new StreamReader(fault.Response.GetResponseStream()).ReadToEnd());
            // Error responses carry the cross-origin header too.
            Assert.Equal("*", fault.Response.Headers["Access-Control-Allow-Origin"]);
        }
    }
}
