// STAND-IN: the shortcut part of Windows Script Host (the COM library IWshRuntimeLibrary), which can't be had here.
// A shortcut is saved as a plain text file at its path: the target and the arguments, one to a line.
using System.IO;

namespace IWshRuntimeLibrary
{
	public interface IWshShortcut
	{
		string TargetPath { get; set; }
		string Arguments { get; set; }
		void Save();
	}

	public interface WshShell
	{
		object CreateShortcut(string PathLink);
	}

	public class WshShellClass : WshShell
	{
		public object CreateShortcut(string PathLink)
		{
			return new Shortcut(PathLink);
		}

		private class Shortcut : IWshShortcut
		{
			private readonly string _path;

			public Shortcut(string path)
			{
				_path = path;
			}

			public string TargetPath { get; set; }
			public string Arguments { get; set; }

			public void Save()
			{
				File.WriteAllLines(_path, new string[] { TargetPath, Arguments });
			}
		}
	}
}
