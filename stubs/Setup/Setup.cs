// Stand-in for the next version's installer, not the real one: the account server stand-in serves
// it as the latest release, and when TalvoDor starts it after an update it only records that it
// ran, and from which path, in TalvoDor-Setup.log in the temp folder, then ends.
using System;
using System.IO;
using System.Reflection;

internal static class Setup
{
    private static void Main()
    {
        File.AppendAllText(Path.Combine(Path.GetTempPath(), "TalvoDor-Setup.log"),
            DateTime.Now.ToString("s") + " installer ran from " + Assembly.GetExecutingAssembly().Location + Environment.NewLine);
    }
}
