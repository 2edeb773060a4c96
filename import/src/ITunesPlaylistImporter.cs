/*
 * Adds the file named by the first command-line argument to the iTunes library through its COM
 * interface, and reports the outcome on standard output as "ok" or "fail".
 */
using System;
using iTunesLib;

namespace import
{
    class ITunesPlaylistImporter
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            try
            {
                iTunesApp myITunes = new iTunesApp();
                // With no argument, args[0] throws and the run ends in the catch below.
                myITunes.LibraryPlaylist.AddFile(args[0]);
                Console.Out.Write("ok");
            }
            catch(Exception)
            {
                // Every exception, from argument or COM, gives this same text, with no detail.
                Console.Out.Write("fail");
            }
        }
    }
}
