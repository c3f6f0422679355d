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
    private NamedPipeServerStream? mPipeServer;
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
        mPipeServer?.Dispose();
        mThread?.Join(1000);
    }

    private void run()
    {
        while (!mStopped)
        {
            try
            {
                using (mPipeServer = new NamedPipeServerStream(AppInfo.getSchema(), PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances))
                {
                    mPipeServer.WaitForConnection();
                    using (var reader = new StreamReader(mPipeServer))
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
