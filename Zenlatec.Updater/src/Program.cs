using System.Diagnostics;
using System.IO.Compression;
using Zenlatec.Core;

namespace Zenlatec.Updater;

/// <summary>
/// Started by the desktop program, from a copy, with its process id, the application folder and
/// the update folder: installs the verified release over the application folder once the program
/// has ended, then starts the program again.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        try
        {
            Update(int.Parse(args[0]),args[1],args[2]);
            Process.Start(new ProcessStartInfo(Path.Combine(args[1],"Zenlatec.Desktop.exe")){UseShellExecute=false,WorkingDirectory=args[1]});
            return 0;
        }
        catch(Exception ex){Console.Error.WriteLine("Update not installed: "+ex.Message);return 1;}
    }

    /// <summary>
    /// The manifest's signature and the archive's size and hash are checked before anything is
    /// extracted, so a failed check leaves the application folder as it was.
    /// </summary>
    public static void Update(int processId,string applicationFolder,string updateFolder)
    {
        try{using var running=Process.GetProcessById(processId);running.WaitForExit();}catch(ArgumentException){}
        var release=Updates.Verify(File.ReadAllText(Path.Combine(updateFolder,"manifest.json")));
        var zip=Path.Combine(updateFolder,"release.zip");Updates.VerifyArchive(zip,release);
        ZipFile.ExtractToDirectory(zip,applicationFolder,true);
    }
}
