/*
 * Prepares a Windows machine for a local REST service and Bonjour, driven by a command word and an
 * optional port argument. Main maps each command to one action and turns the outcome into an exit
 * code. The REST commands run netsh steps that reserve an HTTPS URL and bind a certificate to the
 * port, after making sure a certificate issued by SidexisiX is in the machine's personal store.
 * Every netsh step checks the port on its own and does nothing if it is invalid.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using Microsoft.Win32;

namespace SetupUtil
{
	class Program
	{
		/// <summary>
		/// Returns -1 for no arguments, an unknown command, or a REST command without a port, and 0
		/// once a REST command has run, whatever netsh reported.
		/// </summary>
		static int Main(string[] args)
		{
			if (args.Length < 1)
				return -1; 
			switch (args[0].ToUpper())
			{
				case "BONJOUR":
					return SetBonjourPowermanagement();
				case "INSTALLRESTSSL" when args.Length > 1:
					PrepareRestServicePrerequisites(args[1]);
					return 0;
				case "REMOVEREST" when args.Length > 1:
					RemoveRestService(args[1]);
					return 0;
				case "TEST" when args.Length > 1:
					PrepareRestServicePrerequisites(args[1]);
					return 0;

			}
			return -1;
		}

		/// <summary>
		/// Each existing reservation or binding is deleted before the new one is added, so a rerun
		/// replaces entries instead of colliding with them. The certificate step still runs when
		/// the port is invalid.
		/// </summary>
		public static void  PrepareRestServicePrerequisites(string ipPort)
		{
			
			if (!SidexisiXCertificateAlreadyExistsInLocalMy()) 
				InstallSidexisiXCertificateToLocalMy();
			DeleteRestHttpsPermissions(ipPort);
			DeleteRestHttpPermissions(ipPort);
			AddRestHttpsPermissions(null, ipPort);
			DeleteRestHttpsCert(ipPort);
			AddRestHttpsCert(ipPort);

		}

		public static void RemoveRestService(string ipPort)
		{
				DeleteRestHttpsPermissions(ipPort);
				DeleteRestHttpPermissions(ipPort);
		}

		/// <summary>
		/// CreateSubKey opens the key or creates it, so a machine without the key still gets the
		/// DWORD value of 1. Any failure, such as missing rights, gives -2.
		/// </summary>
		static int SetBonjourPowermanagement()
		{
			try
			{
				var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Apple Inc.\Bonjour\Power Management");
				if (key != null) key.SetValue("Enabled", 1, RegistryValueKind.DWord);
				return 0;
			}
			catch (Exception)
			{
				return -2;
			}
		}

		/// <summary>
		/// Any error opening or searching the store counts as not found, which leads the caller to
		/// try an install.
		/// </summary>
		public static bool SidexisiXCertificateAlreadyExistsInLocalMy()
		{
			//Open local machine store 
			var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
			try
			{
				store.Open(OpenFlags.ReadOnly);
				return store.Certificates.Find(X509FindType.FindByIssuerName, "SidexisiX", false).Count > 0;
			}
			catch (Exception)
			{
			}
			return false;
		}

		public static void InstallSidexisiXCertificateToLocalMy()
		{
			var certs = new X509Certificate2Collection();
			var stream = Assembly.GetAssembly(typeof(Program)).GetManifestResourceStream("SetupUtil.Resources.SidexisiX_SSL.pfx");
		    var data = new byte[stream.Length];
		    stream.Read(data, 0, data.Length);
            stream.Close();
			// MachineKeySet with PersistKeySet keeps the private key in the machine key store
			// after import, so a machine-wide binding can use it.
			certs.Import(data, "PFX_PASSWORD_PLACEHOLDER", X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet);

			var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
			store.Open(OpenFlags.ReadWrite);
			foreach (var cert in certs)
			{
				store.Add(cert);
			}
			store.Close();
		}

		public static void AddRestHttpsCert(string ipPort)
		{
			if (!IsValidPort(ipPort))
				return;
			var argument = "http add sslcert ipport=0.0.0.0:" + ipPort + " certhash=0074A7D3735F58F557D5A5551AE6806A42F23912 appid={f9773872-b1dd-4234-a4dd-b2750590ed70}";
			RunProcess("netsh", argument);
		}

		
		public static void DeleteRestHttpsCert(string ipPort)
		{
			if (!IsValidPort(ipPort))
				return;
			string argument = "http delete sslcert ipport=0.0.0.0:" + ipPort; 
			RunProcess("netsh", argument);
		}


		public static void AddRestHttpsPermissions(SecurityIdentifier userSID, string ipPort)
		{
			if (!IsValidPort(ipPort))
				return;
			// A null SID grants the reservation to the account behind the fixed SID in
			// CreateUserString.
			string user = CreateUserString(userSID);

			string argument = "http add urlacl url=https://+:" + ipPort + "/ user=" + user + " listen=yes";
			RunProcess("netsh", argument);
		}

		public static void DeleteRestHttpsPermissions(string ipPort)
		{
			if (!IsValidPort(ipPort))
				return;
			string argument = "http delete urlacl url=https://+:" + ipPort + "/"; 
			RunProcess("netsh", argument);
		}

		public static void DeleteRestHttpPermissions(string ipPort)
		{
			if (!IsValidPort(ipPort))
				return;
			string argument = "http delete urlacl url=http://+:" + ipPort + "/"; 
			RunProcess("netsh", argument);
		}

		private static bool IsValidPort(string ipPort)
		{
			ushort port;
			// NumberStyles.None allows only digits, so "8443" passes while " 8443", "-1", "+80"
			// and "70000" fail. This keeps anything but a number out of the netsh command text.
			return !string.IsNullOrEmpty(ipPort) && ushort.TryParse(ipPort, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out port);
		}
		
		private static void RunProcess(string executableFileName, string parameter)
		{
			var processStartInfo = new ProcessStartInfo(executableFileName, parameter)
			{
				Verb = "runas",
				RedirectStandardOutput = true,
				CreateNoWindow = true,
				WindowStyle = ProcessWindowStyle.Hidden,
				UseShellExecute = false
			};
			using Process process = Process.Start(processStartInfo);
			// Reading all output before waiting keeps a full output pipe from blocking the child
			// process.
			string output = process.StandardOutput.ReadToEnd();
			process.WaitForExit();
			Trace.WriteLine(executableFileName + " " + parameter + "\r\n" + output + "\r\n");
		}

		private static string CreateUserString(SecurityIdentifier userSID)
		{
			if (null != userSID)
				return userSID.Translate(typeof(NTAccount)).ToString();
			return new SecurityIdentifier("S-1-1-0").Translate(typeof(NTAccount)).ToString();
		}
	}
}
