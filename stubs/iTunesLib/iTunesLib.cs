// A plain stand-in for iTunes's COM library (iTunesLib), which needs the iTunes host program and can't be had here.
// It holds only what import calls; the library is a text file, one full path a line,
// at iTunes/iTunes Library.txt under the user's Music folder.
using System;
using System.IO;

namespace iTunesLib
{
    public class iTunesApp
    {
        public Playlist LibraryPlaylist { get; } = new Playlist();
    }

    public class Playlist
    {
        public void AddFile(string path)
        {
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("No such file", path);
            }
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyMusic), "iTunes");
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, "iTunes Library.txt"), Path.GetFullPath(path) + Environment.NewLine);
        }
    }
}
