// Stand-in for the parent desktop app, which is outside this code: it serves a named pipe of a
// fresh name, starts LorlaRia.exe with that name and its own process id, prints each line that
// LorlaRia sends and sends each line of its standard input as a request. When its input ends, it
// waits for LorlaRia to exit, then ends.
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading;

namespace Parent;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: Parent.exe <path of LorlaRia.exe>");
            return 1;
        }
        var pipeName = "LorlaRia-" + Guid.NewGuid().ToString("N");
        using var server = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        using var child = Process.Start(new ProcessStartInfo(Path.GetFullPath(args[0]), $"{pipeName} {Process.GetCurrentProcess().Id}") { UseShellExecute = false })!;
        server.WaitForConnection();

        var reader = new Thread(() =>
        {
            using var input = new StreamReader(server);
            string? line;
            while ((line = input.ReadLine()) != null)
            {
                Console.WriteLine(line);
            }
        });
        reader.Start();

        var output = new StreamWriter(server) { AutoFlush = true };
        string? request;
        while ((request = Console.ReadLine()) != null)
        {
            output.WriteLine(request);
        }
        child.WaitForExit();
        reader.Join();
        return 0;
    }
}
