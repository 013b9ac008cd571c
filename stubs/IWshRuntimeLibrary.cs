// Stand-in for Windows Script Host's COM library (IWshRuntimeLibrary), which can't be had here.
// Save() writes the shortcut as a plain text file: its target, then its description.
using System.IO;

namespace IWshRuntimeLibrary
{
	public interface IWshShortcut
	{
		string TargetPath { get; set; }
		string Description { get; set; }
		void Save();
	}

	public class WshShell
	{
		public object CreateShortcut(string path)
		{
			// Any path is accepted here, whereas WSH rejects a shortcut path not ending in .lnk or
			// .url.
			return new Shortcut { FullName = path };
		}

		class Shortcut : IWshShortcut
		{
			public string FullName;
			public string TargetPath { get; set; }
			public string Description { get; set; }

			public void Save()
			{
				File.WriteAllLines(FullName, new[] { TargetPath, Description });
			}
		}
	}
}
