// Stand-in for the Windows Script Host's object model (COM, Windows only): the members that
// Program.CreateShortcut calls. A shortcut is saved as a plain text file at its path.
using System;
using System.IO;

namespace IWshRuntimeLibrary
{
    public class WshShell
    {
        public WshSpecialFolders SpecialFolders
        {
            get { return new WshSpecialFolders(); }
        }

        public object CreateShortcut(string pathLink)
        {
            return new WshShortcut { FullName = pathLink };
        }
    }

    public class WshSpecialFolders
    {
        public object Item(ref object index)
        {
            return (string)index == "Desktop" ? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) : "";
        }
    }

    public interface IWshShortcut
    {
        string Description { get; set; }
        string IconLocation { get; set; }
        string TargetPath { get; set; }
        void Save();
    }

    internal class WshShortcut : IWshShortcut
    {
        public string FullName;
        public string Description { get; set; }
        public string IconLocation { get; set; }
        public string TargetPath { get; set; }

        public void Save()
        {
            File.WriteAllLines(FullName.Replace('\\', '/'), new[] { "TargetPath=" + TargetPath, "Description=" + Description, "IconLocation=" + IconLocation });
        }
    }
}
