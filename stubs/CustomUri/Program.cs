// Stand-in for the program that the custom URI scheme opens, which is outside this code: given a
// URI such as melmelix-ai-capture:InfiniTalk?tel=0312345678, it writes what follows the scheme's
// colon as one line to the pipe named melmelix-ai-capture, where a running LorlaRia listens.
using System;
using System.IO;
using System.IO.Pipes;

namespace CustomUri;

static class Program
{
    const string kSchema = "melmelix-ai-capture";

    static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: CustomUri.exe " + kSchema + ":<request>");
            return 1;
        }
        try
        {
            using var client = new NamedPipeClientStream(".", kSchema, PipeDirection.Out);
            client.Connect(3000);
            using var writer = new StreamWriter(client);
            writer.WriteLine(args[0].Substring(args[0].IndexOf(':') + 1));
            return 0;
        }
        catch (Exception ex) when (ex is TimeoutException || ex is IOException)
        {
            Console.Error.WriteLine("no LorlaRia listens on " + kSchema + ": " + ex.Message);
            return 2;
        }
    }
}
