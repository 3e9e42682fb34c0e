/*
 * Replaces a program's executable with a new file and starts it again. It takes a process id and
 * two file names that resolve against its own folder. It kills that process and waits for it to
 * end, then puts the new file in place of the old, keeping the old one as a backup. Any bad
 * argument ends the run through HelpAndExit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace LauncherUpdater
{
    class Program
    {
        private const string BackupFileName = "LauncherBackup.exe";
        static void Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine($"args {args.Length}");
                HelpAndExit();
            }
            if (!int.TryParse(args[0], out var processId))
            {
                Console.WriteLine("int " + args[0]);
                HelpAndExit();
            }

            try
            {
                // If no process has this id, GetProcessById throws ArgumentException; the catch
                // lets the update go ahead anyway.
                var launcher = Process.GetProcessById(processId);
                launcher?.Kill();
                // Kill does not wait for the launcher to end, and its file may be locked until it has.
                launcher?.WaitForExit();
            }
            catch (ArgumentException)
            {
            }
            var directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var file = Path.Combine(directory, args[1]);
            var newFile = Path.Combine(directory, args[2]);
            var backup = Path.Combine(directory, BackupFileName);
            if (File.Exists(backup))
            {
                File.Delete(backup);
            }
            if (!File.Exists(newFile))
            {
                Console.WriteLine("!File.Exists(newFile) " + newFile);
                HelpAndExit();
            }
            // File.Replace needs the destination to exist, so a first install moves the new file
            // instead.
            if (!File.Exists(file))
            {
                File.Move(newFile, file);
            }
            else
            {
                File.Replace(newFile, file, backup, true);
            }
            Process.Start(file);
        }

        private static void HelpAndExit()
        {
            Console.WriteLine("Please specify parent process id, and two files");
            Console.ReadKey();
            // Kill ends the process at once, so Main never runs past a failed check.
            Process.GetCurrentProcess().Kill();
        }
    }
}
