/*
 * Runs a console loop that reads text commands and carries out mod work through Windows dialogs.
 * The commands copy the mod folder over the game, back up the game or the mod, list Git status,
 * and bring texture, sound and model files into the mod. Configuration.Init runs first, and every
 * command reads the game and mod paths it stored. FileChooser picks the file and target folder and
 * decides by extension how FileMove stores it, while DirectoryCopy does the recursive copies for
 * push, clone and backup. Three local flags record, for the info command, which of these steps ran
 * in this session.
 */
using System;
using System.Collections.Generic;
using NAudio.Wave;
using System.Linq;
using System.IO;
using System.Windows.Forms;
using LibGit2Sharp;
using System.Drawing;

namespace Racetrack
{
    class Program
    {
        /// <summary>
        /// The Windows Forms dialogs used throughout need a single-threaded apartment thread;
        /// without this attribute, showing them throws.
        /// </summary>
        [STAThread]
        static void Main()
        {

            Console.Title = "Racetrack v0.3";
            Console.ForegroundColor = ConsoleColor.DarkCyan;
            Console.WriteLine("Welcome to Racetrack v0.3\n\n" +
                "We strongly recommend create a backup of the game first.\n");
            Console.ResetColor();

            // Must come first: every command below reads the paths it sets, and it exits the
            // process if either dialog is cancelled.
            Configuration.Init();

            String userCommand;

            // Session-only state shown by info. All three start false on each run and are not
            // saved anywhere.
            bool isGameBackup = false, isModBackup = false, isPush = false;

            do
            {
                Console.WriteLine("\nhelp - to see all available commands\nto quit just usbmit empty command\n");
                Console.Write("> ");
                // ReadLine returns null at end of input. Mapping null to an empty string ends the
                // loop instead of passing null on.
                userCommand = Console.ReadLine() ?? "";  

                // Matching is exact and case-sensitive with no trimming, so "Help" or " push"
                // falls to the default error.
                switch (userCommand)
                {
                    case "h":
                    case "help":
                        TextHighlight("Push mod", 3);
                        Console.WriteLine(" push - to push mod to the game");
                        TextHighlight("Resources Management", 3);
                        Console.WriteLine(" texture - to submit texture file\n sound - to submit sound file\n model - to submit model file");
                        TextHighlight("Tracker", 3);
                        Console.WriteLine(" status - to see full mod structure\n clone - to clone mod");
                        TextHighlight("Additional", 3);
                        Console.WriteLine(" info - to get workflow summary\n backup - to backup game");
                        break;
                    case "info":
                        Console.WriteLine("Game path: {0}\nMod root: {1}\nPush finished: {2}\nGame backup created: {3}\nMod backup created: {4}", 
                            Configuration.gamePath, Configuration.modRoot, isPush, isGameBackup, isModBackup);
                        break;
                    case "push":
                        // Copies the mod tree over the game folder, replacing same-named files.
                        // Game files with no counterpart in the mod stay as they are.
                        DirectoryCopy(Configuration.modRoot, Configuration.gamePath);
                        // Set once DirectoryCopy returns. DirectoryCopy prints its own errors and
                        // returns nothing, so the flag records that push ran.
                        isPush = true;
                        break;
                    case "status":

                        // The mod root is not a repository when a non-empty folder was chosen at
                        // startup.
                        if (!Repository.IsValid(Configuration.modRoot))
                        {
                            TextHighlight("Error: Mod root is not a Git repository!", 1);
                            break;
                        }
                        // The repository is opened for this command alone and disposed at the end
                        // of the block. The path of each status entry is printed relative to the
                        // working folder.
                        using (var repo = new Repository(Configuration.modRoot))
                        {
                            foreach (var item in repo.RetrieveStatus())
                            {
                                Console.WriteLine(item.FilePath);
                            }
                        }
                        break;
                    case "clone":
                        FolderBrowserDialog folderBrowserCloneDialog = new FolderBrowserDialog();
                        folderBrowserCloneDialog.Description = "Provide the directory in which backup will be pushed";
                        // The dialog opens inside the mod root; DirectoryCopy refuses a folder
                        // inside it.
                        folderBrowserCloneDialog.SelectedPath = Configuration.modRoot;
                        folderBrowserCloneDialog.ShowNewFolderButton = true;

                        string folderCloneDest;
                        if (folderBrowserCloneDialog.ShowDialog() == DialogResult.OK)
                        {
                            folderCloneDest = folderBrowserCloneDialog.SelectedPath;

                            Console.WriteLine("Destination path: {0}\nMod path: {1}\nCreating your backup...", folderCloneDest, Configuration.modRoot);

                            // The dialog preselects the mod root. Confirming it unchanged makes
                            // the destination equal the source, which DirectoryCopy also refuses.
                            DirectoryCopy(Configuration.modRoot, folderCloneDest);
                            isModBackup = true;
                        }
                        else
                        {
                            TextHighlight("Directory can't be empty!", 1);
                        }
                        break;
                    case "texture":
                        FileChooser("MIP files (*.MIP, *.mip)|*.MIP;*.mip|BMP files (*.bmp)|*.bmp|JPG files (*.jpg)|*.jpg|PNG files (*.png)|*.png|TGA files (*.tga)|*.tga", Configuration.modRoot);
                        // Cleared whenever a resource command runs, even if its dialogs were
                        // cancelled, since the mod may now differ from what was last pushed.
                        isPush = false;
                        break;
                    case "sound":
                        FileChooser("AIFF Format files (*.aiff)|*.aiff|MP3 Format files (*mp3)|*.mp3|WAV Format files (*.wav)|*.wav", Configuration.modRoot);
                        isPush = false;
                        break;
                    case "model":
                        FileChooser("Model files (*.BSA)|*.BSA|Model files (*.BSB)|*.BSB|Model files (*.MD2)|*.MD2", Configuration.modRoot);
                        isPush = false;
                        break;
                    case "backup":
                        FolderBrowserDialog folderBrowserBackupDialog = new FolderBrowserDialog();
                        folderBrowserBackupDialog.Description = "Provide the directory in which backup will be pushed";
                        // Browsing starts at the user's documents folder.
                        folderBrowserBackupDialog.RootFolder = Environment.SpecialFolder.Personal;
                        folderBrowserBackupDialog.ShowNewFolderButton = true;

                        string folderDest;
                        if (folderBrowserBackupDialog.ShowDialog() == DialogResult.OK)
                        {
                            folderDest = folderBrowserBackupDialog.SelectedPath;

                            Console.WriteLine("Destination path: {0}\nGame path: {1}\nCreating your backup...", folderDest, Configuration.gamePath);

                            // Copies the game folder out. A destination inside the game folder is
                            // refused by DirectoryCopy.
                            DirectoryCopy(Configuration.gamePath, folderDest);
                            isGameBackup = true;
                        }
                        else
                        {
                            TextHighlight("Directory can't be empty!", 1);
                        }
                        break;
                    // The empty command ends the loop through the while condition; the switch only
                    // prints a message for it.
                    case "":
                        Console.Write("Logout...\n");
                        break;
                    default:
                        TextHighlight("Error: Unknown command!", 1);
                        break;
                }
                // Printed after every pass, including unknown commands, cancelled dialogs and the
                // final empty command.
                TextHighlight("Finished!", 2);
            }
            while (userCommand != "");
        }

        /// <summary>
        /// Mode 1 prints red for errors, 2 green for completion and 3 yellow for headings; any
        /// other value prints gray. The color is reset after each line so that later plain output
        /// uses the console default.
        /// </summary>
        internal static void TextHighlight(string text, short mode)
        {
            if (mode == 1)
            {
                Console.ForegroundColor = ConsoleColor.DarkRed;
                Console.WriteLine(text);
                Console.ResetColor();
                return;
            }
            else if (mode == 2)
            {
                Console.ForegroundColor = ConsoleColor.DarkGreen;
                Console.WriteLine(text);
                Console.ResetColor();
                return;
            }
            else if (mode == 3)
            {
                Console.ForegroundColor = ConsoleColor.DarkYellow;
                Console.WriteLine(text);
                Console.ResetColor();
                return;
            }
            Console.ForegroundColor = ConsoleColor.Gray;
            Console.WriteLine(text);
            Console.ResetColor();
        }

        /// <summary>
        /// The extension lists below decide the handling, not the dialog filter: sounds are checked
        /// first, then images; other extensions, such as the model files, are copied unchanged.
        /// </summary>
        private static void FileChooser(string filter, string modRoot)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = filter;
            // Cancelling either dialog returns without doing anything.
            if (openFileDialog.ShowDialog() == DialogResult.OK)
            {
                Console.WriteLine($"Path to file: {openFileDialog.FileName}");

                FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog();
                folderBrowserDialog.Description = "Select a place in mod root to put selected file";
                // Only the starting folder is the mod root. Any folder may be chosen, and it
                // receives the file.
                folderBrowserDialog.SelectedPath = modRoot;
                folderBrowserDialog.ShowNewFolderButton = false;

                if (folderBrowserDialog.ShowDialog() == DialogResult.OK)
                {
                    Console.WriteLine($"Place in mod root: {folderBrowserDialog.SelectedPath}");

                    // Includes ".aif", which the sound filter passed in by Main does not offer.
                    var soundExtAllowed = new List<String>()
                {
                    ".aiff",
                    ".aif",
                    ".mp3",
                    ".wav",
                };

                    var imgExtAllowed = new List<String>()
                {
                    ".jpg",
                    ".MIP",
                    ".mip",
                    ".png",
                    ".bmp",
                    ".tga"
                };

                    // The extension match ignores case, so ".WAV" or ".PNG" match too.
                    if (soundExtAllowed.Contains(Path.GetExtension(openFileDialog.FileName), StringComparer.OrdinalIgnoreCase))
                    {
                        using (var reader = new AudioFileReader(openFileDialog.FileName))
                        {       
                            // Files with two or more channels are rejected before anything is
                            // written; mono files go on.
                            if (reader.WaveFormat.Channels >= 2)
                            {
                                MessageBox.Show("Stereo sound isn't supported!", "Error!");
                                TextHighlight("Error: Selected sound file is stereo.", 1);
                                return;
                            }
                            // Called inside the using block, so the source file is still open for
                            // reading while it is re-encoded.
                            FileMove(openFileDialog.FileName, folderBrowserDialog.SelectedPath, false, true);
                        }
                    }
                    else
                    {
                        //png or jpg format mip
                        if (imgExtAllowed.Contains(Path.GetExtension(openFileDialog.FileName), StringComparer.OrdinalIgnoreCase))
                        {
                            // Both branches pass the same flags, so a .MIP source is re-encoded
                            // like any other listed image.
                            if (Path.GetExtension(openFileDialog.FileName) == ".MIP")
                            {
                                FileMove(openFileDialog.FileName, folderBrowserDialog.SelectedPath, true, false);
                            }
                            else
                            {
                                FileMove(openFileDialog.FileName, folderBrowserDialog.SelectedPath, true, false);
                            }
                        }
                        else
                        {
                            FileMove(openFileDialog.FileName, folderBrowserDialog.SelectedPath, false, false);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// pathDestination is a folder. Images are re-encoded, sounds re-encoded as AIFF, and
        /// anything else copied unchanged. Only IOException and a denied access are caught; errors
        /// of other types reach the caller.
        /// </summary>
        private static void FileMove(string pathSource, string pathDestination, bool isImage, bool isSound)
        {
            try
            {
                if (isImage)
                {
                    // The using block disposes the image, releasing the lock GDI+ holds on the
                    // source file while the image is loaded.
                    using (Image originalImage = Image.FromFile(pathSource))
                    {
                        // Save with only a path writes in the image's own format, so "sky.png"
                        // becomes "sky.MIP" holding PNG data; only the extension changes.
                        originalImage.Save(Path.Combine(pathDestination, Path.GetFileNameWithoutExtension(pathSource) + ".MIP"));
                    }
                    // The source is never deleted; "moved" here means copied or converted.
                    Console.WriteLine("{0} was moved to {1}", Path.GetFileName(pathSource), pathDestination);
                }
                else
                {
                    if (isSound)
                    {
                        // The sound is decoded and written as 16-bit AIFF, so "horn.mp3" becomes
                        // "horn.AIF". An existing file is overwritten.
                        using (var reader = new AudioFileReader(pathSource))
                        using (var writer = new AiffFileWriter(Path.Combine(pathDestination, Path.GetFileNameWithoutExtension(pathSource) + ".AIF"), new WaveFormat(reader.WaveFormat.SampleRate, 16, reader.WaveFormat.Channels)))
                        {
                            // The buffer holds SampleRate floats. Read counts floats across all
                            // channels and returns 0 at the end. For a 22050 Hz mono file, each
                            // full read covers one second, and the last read is shorter.
                            float[] samples = new float[reader.WaveFormat.SampleRate];
                            int count;
                            while ((count = reader.Read(samples, 0, samples.Length)) > 0)
                            {
                                // WriteSamples converts each float to a 16-bit sample, matching
                                // the format given to the writer.
                                writer.WriteSamples(samples, 0, count);
                            }
                        }
                    }
                    else
                    {
                        // Overwrite is on, so a same-named file already in the folder is replaced.
                        // The name and extension are kept.
                        File.Copy(pathSource, Path.Combine(pathDestination, Path.GetFileName(pathSource)), true);
                    }
                    Console.WriteLine("{0} was moved to {1}", Path.GetFileName(pathSource), pathDestination);
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                TextHighlight(e.Message, 1);
            }
        }

        /// <summary>
        /// Recursive copy that overwrites files of the same name and never deletes anything at the
        /// target. An IOException or a denied access stops only the current level; the folders
        /// above go on with their remaining siblings. A destination inside the source is refused,
        /// since the copy would recurse into its own output.
        /// </summary>
        private static void DirectoryCopy(string pathSource, string pathDestination)
        {
            try
            {
                // Both paths get a trailing separator so that a sibling sharing a prefix is
                // allowed. Source C:\mod with destination C:\mod2 gives "C:\mod\" and "C:\mod2\",
                // which do not match. C:\mod\bak or C:\mod itself do match and are refused. The
                // comparison is ordinal, so it is case-sensitive.
                if ((pathDestination + Path.DirectorySeparatorChar).StartsWith(pathSource + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                {
                    TextHighlight("Error: Destination can't be inside the copied directory!", 1);
                    return;
                }

                if (!Directory.Exists(pathDestination))
                {
                    // CreateDirectory also creates any missing parent folders.
                    Directory.CreateDirectory(pathDestination);
                }

                DirectoryInfo diSource = new DirectoryInfo(pathSource);
                // Files at this level are copied before recursing, so a failure in a subfolder
                // does not undo them.
                FileInfo[] files = diSource.GetFiles();
                foreach (FileInfo file in files)
                {
                    file.CopyTo(Path.Combine(pathDestination, file.Name), true);
                }

                DirectoryInfo[] dirs = diSource.GetDirectories();
                foreach (DirectoryInfo dir in dirs)
                {
                    // Each call repeats the inside-destination check on the extended paths and has
                    // its own catch, which is what limits a failure to one level.
                    DirectoryCopy(Path.Combine(pathSource, dir.Name),
                                 Path.Combine(pathDestination, dir.Name));
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                TextHighlight(e.Message, 1);
            }
        }
    }
}
