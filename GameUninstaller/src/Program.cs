/*
 * Recursively deletes up to two directories named by the --gamePath and --gameDataPath arguments,
 * printing any exception message instead of failing.
 */
using System;
using System.IO;

namespace GameUninstaller
{
    class Program
    {
        static void Main(string[] args)
        {
            String gamePath = "";
            String gameDataPath = "";
            // With fewer than four arguments nothing happens; this only counts arguments, so
            // either flag may still be absent and leave its path empty.
            if (args.Length >= 4)
            {
                // Stopping one short of the end keeps args[i + 1] in range; a repeated flag keeps
                // its last value.
                for (int i = 0; i < args.Length - 1; i++)
                {
                    if (args[i] == "--gamePath")
                        gamePath = args[i + 1];
                    if (args[i] == "--gameDataPath")
                        gameDataPath = args[i + 1];
                }

                // One try covers both deletions, so a failure on the first skips the second.
                try
                {

                    // Exists returns false for an empty string, so an unset path is skipped.
                    if (System.IO.Directory.Exists(gamePath))
                    {
                        System.IO.Directory.Delete(gamePath, true);
                    } 
                    if (System.IO.Directory.Exists(gameDataPath))
                    {
                        System.IO.Directory.Delete(gameDataPath, true);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }
        }
    }
}
