using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;

namespace LorlaRia;

/// <summary>
/// The monitor's thread that takes custom URI requests, one a line, on the pipe named after the
/// scheme, and raises each as a command.
/// </summary>
internal class MellaniaCTICapThread
{
    private Thread? mThread;
    private volatile bool mStopped = false;

    public event EventHandler<CommandArgs>? OutputCommand;

    public void Start()
    {
        Log.WriteLine("MellaniaCTICapThread.Start()");
        mThread = new Thread(run);
        mThread.IsBackground = true;
        mThread.Start();
    }

    public void Stop()
    {
        Log.WriteLine("MellaniaCTICapThread.Stop()");
        mStopped = true;
        // Disposing the server does not end a WaitForConnection, so a connection of its own does.
        try
        {
            using (var client = new NamedPipeClientStream(".", AppInfo.getSchema(), PipeDirection.Out))
            {
                client.Connect(1000);
            }
        }
        catch (Exception ex)
        {
            Log.WriteLine("Exception!! " + ex.Message);
        }
        mThread?.Join(1000);
    }

    private void run()
    {
        while (!mStopped)
        {
            try
            {
                using (var pipeServer = new NamedPipeServerStream(AppInfo.getSchema(), PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances))
                {
                    pipeServer.WaitForConnection();
                    using (var reader = new StreamReader(pipeServer))
                    {
                        string? request;
                        while ((request = reader.ReadLine()) != null)
                        {
                            Log.WriteLine("MellaniaCTICapThread: " + request);
                            MellaniaCTICap.checkCustomUri(ref request);
                            OutputCommand?.Invoke(this, new CommandArgs(request));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteLine("Exception!! " + ex.Message);
            }
        }
        Log.WriteLine("end MellaniaCTICapThread");
    }
}
