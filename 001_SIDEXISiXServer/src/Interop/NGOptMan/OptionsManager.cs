namespace Interop.NGOptMan
{
	using System;
	using System.IO;
	using Common.NET;

	/// <summary>
	/// Stand-in for the imaging program's COM options component (not to be had here). Options live
	/// in INI files in the folder named by the environment variable NGOPTMAN_DIR:
	/// "file.ini/Section/Key" is that key, "file.ini/Section" is the section's key=value lines
	/// joined with '\n', any other name is a key of [Options] in options.ini.
	/// </summary>
	public class OptionsManager : IOptionsManager
	{
		public string GetOption(string strOption, string strDefault)
		{
			string[] parts = Split(strOption);
			var ini = new IniFile(Path.Combine(Folder, parts[0]));
			string value = parts.Length == 2
				? string.Join("\n", ini.iniGetKeysAndValues(parts[1]))
				: ini.IniReadValue(parts[1], parts[2]);
			return value.Length > 0 ? value : strDefault;
		}

		public int SetOption(string strOption, string strValue)
		{
			string[] parts = Split(strOption);
			new IniFile(Path.Combine(Folder, parts[0])).IniWriteValue(parts[1], parts.Length == 3 ? parts[2] : null, strValue);
			return 0;
		}

		private static string Folder
		{
			get { return Environment.GetEnvironmentVariable("NGOPTMAN_DIR") ?? "."; }
		}

		private static string[] Split(string strOption)
		{
			string[] parts = strOption.Split(new[] { '/' }, 3);
			if (parts.Length > 1 && parts[0].EndsWith(".ini", StringComparison.OrdinalIgnoreCase))
				return parts;
			return new[] { "options.ini", "Options", strOption };
		}
	}
}
