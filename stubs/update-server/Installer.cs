// Stand-in for the PelroNor Configura 2.0.0.0 installer: says it installed and leaves a trace file.
using System;
using System.IO;

class Installer
{
    static void Main()
    {
        string trace = Path.Combine(Path.GetTempPath(), "PelroNorConfigura-installed.txt");
        File.WriteAllText(trace, "PelroNor Configura 2.0.0.0 installed\n");
        Console.WriteLine("PelroNor Configura 2.0.0.0 was installed; trace: " + trace);
    }
}
