// Stand-in for the update installer, a silent Windows setup that can't be had here:
// writes its switches into installer-args.txt in the folder that /DIR= names.
using System.IO;
using System.Linq;

class Installer
{
    static void Main(string[] args)
    {
        string folder = args.First(arg => arg.StartsWith("/DIR=")).Substring(5);
        File.WriteAllLines(Path.Combine(folder, "installer-args.txt"), args);
    }
}
