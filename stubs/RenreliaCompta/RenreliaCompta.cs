// Stand-in for the Renrelia Compta application, which is not part of this repository:
// it prints what the setup launcher hands it and exits with 0.
using System;
using System.IO;

internal static class RenreliaCompta
{
    private static int Main()
    {
        Console.WriteLine("Répertoire de travail : " + Directory.GetCurrentDirectory());
        Console.WriteLine("PORTABLE_EXECUTABLE_DIR : " + Environment.GetEnvironmentVariable("PORTABLE_EXECUTABLE_DIR"));
        return 0;
    }
}
