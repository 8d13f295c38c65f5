/*
 * Runs SetupUtil.exe under mono in a bash child process and checks what it leaves behind: a
 * registry value, certificates in the machine's personal store, and the JSON file that the netsh
 * first on PATH writes to the path given in NETSH_STATE. Run returns the program's exit code.
 * State reads that file back, so each test compares reservations and bindings as text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    /// <summary>
    /// SetupUtil.exe run as a program, with the netsh stand-in on PATH.
    /// </summary>
    public class SetupUtilTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own state file and
        /// none sees another's reservations.
        /// </summary>
        private readonly string _state = Path.Combine(Path.GetTempPath(), "netsh-" + Guid.NewGuid().ToString("N") + ".json");

        /// <summary>
        /// Starts SetupUtil.exe with the given arguments and returns its exit code.
        /// </summary>
        private int Run(params string[] args)
        {
            // The stubs/netsh folder goes before the inherited PATH, so the program's netsh calls
            // reach it rather than any other netsh.
            var environment = new Dictionary<string, string>
            {
                ["PATH"] = Path.Combine(ServerFixture.Root, "stubs/netsh") + ":" + Environment.GetEnvironmentVariable("PATH"),
                ["NETSH_STATE"] = _state,
            };
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SetupUtil.exe");
            // Appending "; echo exit=$?" prints mono's exit status after everything else; reading
            // after the last "exit=" keeps earlier output that contains the same text from being
            // parsed. For example, output ending "exit=255" returns 255.
            string output = ServerFixture.Exec("bash", "-c " + ServerFixture.Quote("mono '" + exe + "' " + string.Join(" ", args) + "; echo exit=$?"), true, environment);
            return int.Parse(output.Substring(output.LastIndexOf("exit=") + 5).Trim());
        }

        /// <summary>
        /// An absent file reads as empty, so Contains checks fail and DoesNotContain checks pass
        /// when netsh was never invoked.
        /// </summary>
        private string State { get { return File.Exists(_state) ? File.ReadAllText(_state) : ""; } }

        private static X509Certificate2Collection SidexisiXCertificates()
        {
            var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            // validOnly is false, so certificates whose chain does not validate are still counted.
            X509Certificate2Collection found = store.Certificates.Find(X509FindType.FindByIssuerName, "SidexisiX", false);
            store.Close();
            return found;
        }

        [Fact]
        public void BonjourSetsThePowerManagementValue()
        {
            // Passing false means a missing key is not an error; the test starts without the value
            // either way.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Apple Inc.\Bonjour\Power Management", false);
            Assert.Equal(0, Run("BONJOUR"));
            Assert.Equal(1, Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Apple Inc.\Bonjour\Power Management").GetValue("Enabled"));
        }

        [Fact]
        public void InstallRestSslInstallsTheCertificateOnceAndReplacesReservationAndBinding()
        {
            var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            // Certificates from earlier runs are cleared so Assert.Single below counts only those
            // created here.
            store.RemoveRange(store.Certificates.Find(X509FindType.FindByIssuerName, "SidexisiX", false));
            store.Close();

            Assert.Equal(0, Run("INSTALLRESTSSL", "8443"));
            // A second, lower-case run must succeed and must not add a second certificate.
            Assert.Equal(0, Run("installrestssl", "8443"));
            X509Certificate2 certificate = Assert.Single(SidexisiXCertificates().Cast<X509Certificate2>());
            Assert.Contains("\"https://+:8443/\"", State);
            Assert.Contains("\"0.0.0.0:8443\"", State);
            // The SSL binding must refer to the installed certificate by thumbprint.
            Assert.Contains("\"certhash\": \"" + certificate.Thumbprint + "\"", State);

            Assert.Equal(0, Run("REMOVEREST", "8443"));
            Assert.DoesNotContain("https://+:8443/", State);
        }

        [Fact]
        public void TestPreparesLikeInstallAndBadArgumentsAreRefused()
        {
            Assert.Equal(0, Run("TEST", "8444"));
            Assert.Contains("\"https://+:8444/\"", State);
            Assert.Contains("\"0.0.0.0:8444\"", State);
            // Refused arguments give exit code 255: none, an unknown command, or INSTALLRESTSSL
            // without a port.
            Assert.Equal(255, Run());
            Assert.Equal(255, Run("UNKNOWN"));
            Assert.Equal(255, Run("INSTALLRESTSSL"));

            File.Delete(_state);
            // Port 70000 is above 65535; the run still exits 0 but netsh never writes its state
            // file.
            Assert.Equal(0, Run("INSTALLRESTSSL", "70000"));
            Assert.False(File.Exists(_state));
        }
    }
}
