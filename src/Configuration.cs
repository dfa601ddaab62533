/*
 * Asks the user, through two folder dialogs, for the game data folder and for a folder to hold mod
 * resources. It keeps both paths in static fields that the rest of the program reads, so Init must
 * run before any command uses them. An empty mod folder gets the game's subfolder tree and becomes
 * a new Git repository. A non-empty one is used as it is. Cancelling either dialog ends the
 * process with exit code -1.
 */
using System;
using System.IO;
using System.Windows.Forms;
using LibGit2Sharp;

namespace Racetrack
{
    class Configuration
    {
        /// <summary>
        /// Stays empty until Init sets it from the first dialog. Mirrored folders are derived by
        /// cutting this prefix off each game subfolder path.
        /// </summary>
        internal static string gamePath = string.Empty;
        internal static string modRoot = string.Empty;
        /// <summary>
        /// Holds what Repository.Init returns. It is set only when a new repository is created in
        /// an empty mod root; otherwise it stays empty.
        /// </summary>
        internal static string rootedPath = string.Empty;

        internal static void Init()
        {
            FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog();
            folderBrowserDialog.Description = "Provide a directory to LEGO Racers 2 game data";
            folderBrowserDialog.RootFolder = Environment.SpecialFolder.MyComputer;
            folderBrowserDialog.ShowNewFolderButton = false;

            if (folderBrowserDialog.ShowDialog() == DialogResult.OK)
            {
                gamePath = folderBrowserDialog.SelectedPath;
                Console.WriteLine($"Game path: {gamePath}");

                
                FolderBrowserDialog rootFolderBrowserDialog = new FolderBrowserDialog();
                rootFolderBrowserDialog.Description = "Provide a directory to keep mod resources";
                rootFolderBrowserDialog.RootFolder = Environment.SpecialFolder.UserProfile;
                rootFolderBrowserDialog.ShowNewFolderButton = true;

                if (rootFolderBrowserDialog.ShowDialog() == DialogResult.OK)
                {
                    modRoot = rootFolderBrowserDialog.SelectedPath;
                    Console.WriteLine($"Mod root: {modRoot}");

                    // A non-empty folder is accepted without checking its layout or whether it is
                    // a repository, so the status command may later find that it is not one.
                    if (IsDirectoryEmpty(modRoot) == true)
                    {
                        // Mirrors only directories, not files, so the mod starts as empty folders
                        // laid out like the game; only the leading gamePath is swapped for modRoot.
                        string[] dirs = Directory.GetDirectories(gamePath, "*", SearchOption.AllDirectories);
                        foreach (string dir in dirs)
                            Directory.CreateDirectory(modRoot + dir.Substring(gamePath.Length));

                        //libgit2sharp init
                        rootedPath = Repository.Init(modRoot);
                    }
                    else
                    {
                        Console.WriteLine("Such directory already filled with required things. Connection established.\n");
                    }
                }
                else
                {
                    Program.TextHighlight("You can't use Racetrack until mod root initialized!", 1);
                    
                    // Blocks on console input so the message can be read before the process exits.
                    Console.Read();
                    Environment.Exit(-1);
                }
            }
            else
            {
                Program.TextHighlight("You can't use Racetrack until LEGO Racers 2 game data path selected!", 1);
                
                Console.Read();
                Environment.Exit(-1);
            }
        }

        /// <summary>
        /// Asks only for the first entry, so the answer comes without listing a large folder. Files
        /// and folders both count, so a folder holding one file and no subfolders is not empty.
        /// </summary>
        private static bool IsDirectoryEmpty(string path)
        {
            var items = Directory.EnumerateFileSystemEntries(path);
            using (var en = items.GetEnumerator())
            {
                return !en.MoveNext();
            }
        }
    }
}
