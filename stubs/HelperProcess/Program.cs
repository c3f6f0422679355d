// Stand-in for the two helper programs, the CTI call monitor (MellaniaCTICapProcess.exe) and the
// hard-phone headset watcher (HardPhoneProcess.exe), which are outside this code. Built under both
// names, it writes the lines of the text file beside itself named after itself, where there is
// one, writes its arguments to its standard error as one [Detail] line, then stays until the
// process whose id is its second argument has ended.
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;

namespace HelperProcess;

static class Program
{
    static void Main(string[] args)
    {
        var feed = Path.ChangeExtension(Assembly.GetEntryAssembly()!.Location, ".txt");
        if (File.Exists(feed))
        {
            foreach (var line in File.ReadAllLines(feed))
            {
                Console.WriteLine(line);
            }
        }
        Console.Error.WriteLine("[Detail]" + string.Join(" ", args));

        if (args.Length < 2) return;
        try
        {
            while (true)
            {
                using (Process.GetProcessById(int.Parse(args[1])))
                {
                    Thread.Sleep(500);
                }
            }
        }
        catch (ArgumentException)
        {
        }
    }
}
