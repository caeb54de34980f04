// STAND-IN for the TelriDex installer that the update downloads and starts: the real Setup.exe
// installs into Program Files, which does not exist here. It only prints the path and the arguments
// it was started with, and exits 0.
using System;

internal static class Installer
{
    private static int Main(string[] args)
    {
        Console.WriteLine("TelriDex-Setup (stand-in): " + typeof(Installer).Assembly.Location
            + " " + string.Join(" ", args));
        return 0;
    }
}
