/*
 * Starts Endpoints.exe under mono with the path of stubs/network.xml, and waits until it prints
 * "ready". NetworkCollection makes it a collection fixture, so one process serves every test class
 * in the "Network" collection, and the process is killed after those tests. User and Password are
 * the account that the endpoint tests treat as accepted.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace MelsaVex.Tests
{
    /// <summary>
    /// Runs the endpoint stand-in (stubs/Endpoints on stubs/network.xml) for the tests of the
    /// "Network" collection, and stops it after them.
    /// </summary>
    public sealed class NetworkFixture : IDisposable
    {
        /// <summary>
        /// The pair that the tests pass to Refresh and ImportSettings as the accepted account; a
        /// different password is refused.
        /// </summary>
        public const string User = "admin";
        public const string Password = "P@ssw0rd";
        private readonly Process endpoints;

        public NetworkFixture()
        {
            string root = Path.GetFullPath(Environment.CurrentDirectory);
            // Walks up from the working directory until a parent holds stubs/network.xml. At the
            // filesystem root, GetDirectoryName returns null and the next Path.Combine throws.
            while (!File.Exists(Path.Combine(root, "stubs", "network.xml")))
            {
                root = Path.GetDirectoryName(root);
            }
            ProcessStartInfo start = new ProcessStartInfo("mono");
            start.Arguments = "\"" + Path.Combine(root, "stubs", "Endpoints", "bin", "Debug", "net48", "Endpoints.exe") + "\" \""
                + Path.Combine(root, "stubs", "network.xml") + "\"";
            // UseShellExecute must be false for RedirectStandardOutput to work.
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            endpoints = Process.Start(start);
            // ReadLine blocks until the process writes its first line, which must be exactly
            // "ready".
            Assert.Equal("ready", endpoints.StandardOutput.ReadLine());
        }

        public void Dispose()
        {
            // Waiting for exit after Kill means the process has ended before the run continues.
            endpoints.Kill();
            endpoints.WaitForExit();
        }
    }

    [CollectionDefinition("Network")]
    public class NetworkCollection : ICollectionFixture<NetworkFixture>
    {
    }
}
