/*
 * Runs two helper executables next to the application and turns their standard output into events
 * raised on the thread that built the object. The constructor installs a Windows Forms
 * synchronization context, starts a five-minute GC logging timer and calls startMonitor.
 * startMonitor starts a MellaniaCTICapThread and a monitoring helper that is given the app name
 * and this process id, and it restarts that helper a minute after it exits unless the object is
 * disposed. changeHardPhone and stopHardPhone start, replace or end a second helper whose lines
 * become either commands or connection events. Every output callback posts to mContext, so both
 * handlers run on the constructing thread.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;

namespace LorlaRia;

/// <summary>
/// Carries one text command, taken from the monitor thread or a helper's stdout line, to the
/// OutputCommand handler.
/// </summary>
public class CommandArgs : EventArgs
{
    public string command { get; } = string.Empty;
    
    public CommandArgs(string iCommand)
    {
        command = iCommand;
    }
}

/// <summary>
/// Reports whether the hard phone helper says it is connected, together with the device names given
/// to changeHardPhone, so the handler knows which pair the state refers to.
/// </summary>
public class HardPhoneArgs : EventArgs
{
    public bool connected { get; }
    public string microphoneName { get; } = string.Empty;
    public string speakerName { get; } = string.Empty;
    
    public HardPhoneArgs(bool iCconnected, string iMicrophoneName, string iSpeakerName)
    {
        connected = iCconnected;
        microphoneName = iMicrophoneName;
        speakerName = iSpeakerName;
    }
}

internal class MellaniaCTICap : IDisposable
{
    private string mAppName;
    private MellaniaCTICapThread? mMonitorThread;
    private Process? mMonitoringProcess;
    private Process? mHardPhoneProcess;
    /// <summary>
    /// Captured once in the constructor. Helper callbacks arrive on other threads and are posted
    /// here, so OutputCommand and HardPhoneEvent handlers run on the constructing thread.
    /// </summary>
    private SynchronizationContext mContext;
    private System.Windows.Forms.Timer mTimer;

    /// <summary>
    /// Prefix a helper puts on a stderr line to send it to the detail log; outputExeLog strips it
    /// before logging.
    /// </summary>
    private const string kDetail = "[Detail]";

    /// <summary>
    /// These private events hold exactly the delegates passed to the constructor, and nothing else
    /// subscribes to them.
    /// </summary>
    private event EventHandler<CommandArgs>? OutputCommand;
    private event EventHandler<HardPhoneArgs>? HardPhoneEvent;
    
    public MellaniaCTICap(EventHandler<CommandArgs> iOutputCommand, EventHandler<HardPhoneArgs> iHardPhoneEvent)
    {
        Log.WriteLine("MellaniaCTICap()");

        OutputCommand = iOutputCommand;
        HardPhoneEvent = iHardPhoneEvent;

        mTimer = new System.Windows.Forms.Timer();
        // 300000 ms, so collection counts for generations 0, 1 and 2 are logged every five minutes
        // until Dispose stops the timer.
        mTimer.Interval = 300000;
        mTimer.Tick += (sender, e) =>
        {
            Log.WriteLine($"GC: {GC.CollectionCount(0)} {GC.CollectionCount(1)} {GC.CollectionCount(2)}");
        };
        mTimer.Start();
        
        mAppName = AppInfo.getAppName();
        // Installing the Windows Forms context first makes Current non-null for the null-forgiving
        // read below. Posts to it are delivered by this thread's message loop, so the object must
        // be built on the UI thread.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        mContext = SynchronizationContext.Current!;

        Log.WriteLine($"mContext: {mContext}");

        // Must follow the assignment of mContext, because every callback that startMonitor wires
        // up posts through it.
        startMonitor();

        Log.WriteLine("end MellaniaCTICap()");
    }

    #region dispose
    //////////////////////////////////////////////////////////
    // dispose 関係
    //////////////////////////////////////////////////////////
    private bool _disposed = false;

    /// <summary>
    /// Only the first call does any work. _disposed is set before anything is stopped, so an Exited
    /// callback or a pending retry tick that races with this sees it and starts nothing. The
    /// finalizer path (disposing false) releases nothing and only logs.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        Log.WriteLine($"start MellaniaCTICap.Dispose({disposing}): {_disposed}");
        if (!_disposed)
        {
            _disposed = true;
            if (disposing)
            {                
                Log.WriteLine($"start MellaniaCTICap.Stop(): {mMonitorThread != null}");

                if (mMonitorThread != null)
                {
                    mMonitorThread.Stop();
                    mMonitorThread = null;
                }

                if (mMonitoringProcess != null)
                {
                    Log.WriteLine($"mMonitoringProcess abort: {mMonitoringProcess.HasExited}");
                    
                    // Kill is skipped for a process that has already exited, and Close releases
                    // the handle in both cases.
                    if (!mMonitoringProcess.HasExited)
                    {
                        mMonitoringProcess.Kill();
                    }
                    mMonitoringProcess.Close();

                    Log.WriteLine($"end mMonitoringProcess abort");
                }
                
                if (mHardPhoneProcess != null)
                {
                    Log.WriteLine($"mHardPhoneProcess abort: {mHardPhoneProcess.HasExited}");
                    
                    if (!mHardPhoneProcess.HasExited)
                    {
                        mHardPhoneProcess.Kill();
                    }
                    mHardPhoneProcess.Close();

                    Log.WriteLine($"end mHardPhoneProcess abort");
                }

                mTimer.Stop();
                mTimer.Dispose();

                Log.WriteLine($"end MellaniaCTICap.Stop()");
            }
        }

        Log.WriteLine($"end MellaniaCTICap.Dispose({disposing}): {_disposed}");
    }

    public void Dispose()
    {
        Log.WriteLine($"MellaniaCTICap.Dispose(): {_disposed}");
        Dispose(true);
        System.GC.SuppressFinalize(this);
    }

    ~MellaniaCTICap()
    {
        Dispose(false);
    }
    #endregion

    /// <summary>
    /// Called from the constructor and again from the retry timer. The helper's command line is
    /// mAppName and this process id separated by a space, so a name X and id 4242 give "X 4242". A
    /// failed start is logged and leaves mMonitoringProcess null, so no Exited event follows and no
    /// further restart is queued, while the new MellaniaCTICapThread keeps running.
    /// </summary>
    private void startMonitor()
    {
        try
        {
            int id = Process.GetCurrentProcess().Id;
            Log.WriteLine($"startMonitor(): id={id}");
            
            mMonitorThread?.Stop();
            mMonitorThread = new MellaniaCTICapThread();
            mMonitorThread.OutputCommand += (sender, e) =>
            {
                Log.WriteLine("mMonitorThread: " + e.command);
                // Moves the handler call from the monitor thread onto mContext; the same
                // CommandArgs instance is passed on.
                mContext.Post(_ =>
                {
                    if (OutputCommand != null) {
                        // クラスのイベントなので、this もセットしないといけない
                        OutputCommand(this, e);
                    }
                }, null);
            };
            mMonitorThread.Start();
            
            // UseShellExecute must be false for stdout and stderr to be redirected, and the
            // redirected streams are read asynchronously after Start.
            var info = new ProcessStartInfo {
               FileName = AppDomain.CurrentDomain.BaseDirectory + @"helper\MellaniaCTICapProcess.exe",
               Arguments = $"{mAppName} {id}",
               WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory + @"\helper",
               CreateNoWindow = true,
               UseShellExecute = false,
               RedirectStandardError = true,
               RedirectStandardOutput = true,
            };
            Log.WriteLine(info.FileName + " " + info.Arguments + " [" + info.WorkingDirectory + "]");
            
            mMonitoringProcess = new Process();
            // Without this, Exited would never be raised, and the delayed restart would never
            // happen.
            mMonitoringProcess.EnableRaisingEvents =true;
            mMonitoringProcess.StartInfo = info;
            mMonitoringProcess.OutputDataReceived += (sender, e) =>
            {
                Log.WriteLine("mMonitoringProcess: " + e.Data);
                // A null Data marks the end of the stream and an empty line carries no command, so
                // both are dropped before posting.
                if (string.IsNullOrEmpty(e.Data)) return;
                mContext.Post(_ =>
                {
                    if (OutputCommand != null) {
                        // クラスのイベントなので、this もセットしないといけない
                        OutputCommand(this, new CommandArgs(e.Data!));
                    }
                }, null);
            };
            mMonitoringProcess.ErrorDataReceived += (sender, e) =>
            {
                outputExeLog(e.Data!);
            };
            mMonitoringProcess.Exited += (sender, e) =>
            {
                Log.WriteLine($"exited: {mMonitoringProcess?.ExitCode}");
                
                // Exited is raised on another thread. After Dispose, the process is left for
                // Dispose to close.
                if (_disposed == false)
                {
                    mMonitoringProcess!.Close();
                    mMonitoringProcess = null;
                    
                    // The one-minute retry timer is created inside the post because a Windows
                    // Forms timer ticks on the thread that created it, which needs a message loop.
                    // It stops itself on the first tick, so each exit causes at most one restart.
                    mContext.Post(_ =>
                    {
                        var wait = new System.Windows.Forms.Timer();
                        wait.Interval = 60000;
                        wait.Tick += (_, _) =>
                        {
                            Log.WriteLine("timeup!!");
                            wait.Stop();
                            // Each restart stops the old MellaniaCTICapThread, creates a fresh one
                            // and assigns it to mMonitorThread.
                            if (!_disposed) startMonitor();
                        };
                        wait.Start();
                            
                    }, null);                    
                }
            };
            // BeginErrorReadLine and BeginOutputReadLine are only valid after Start, and they are
            // what make the DataReceived handlers fire.
            mMonitoringProcess.Start();
            mMonitoringProcess.BeginErrorReadLine();
            mMonitoringProcess.BeginOutputReadLine();
        }
        catch (Exception exp)
        {
            Log.WriteLine("Exception!!" + exp);
            mMonitoringProcess = null;
        }
        finally
        {
            Log.WriteLine("end startMonitor()");
        }
    }

    /// <summary>
    /// Replaces any running hard phone helper with a new one for the given microphone. iSpeakerName
    /// is not passed to the helper and only appears in HardPhoneArgs. A line starting with 'u'
    /// becomes a command with that letter removed, but only while Settings.HardPhone is true. Any
    /// other line becomes a HardPhoneEvent whose connected flag is whether the line starts with
    /// 'c', unless iNoCallback is set. For example, "uhold" posts the command "hold", "c1" reports
    /// connected and "d1" reports disconnected.
    /// </summary>
    public void changeHardPhone(string iMicrophoneName, string iSpeakerName, int iStopTime, bool iNoCallback = false)
    {
        try
        {
            int id = Process.GetCurrentProcess().Id;
            Log.WriteLine($"changeHardPhone(): {iMicrophoneName} {iSpeakerName} {iStopTime} {iNoCallback} {id} {mHardPhoneProcess != null}");
            
            if (mHardPhoneProcess != null)
            {
                mHardPhoneProcess.Kill();
                mHardPhoneProcess.Dispose();
                mHardPhoneProcess = null;
            }
            
            // ArgumentList passes each value as its own argument, so a device name containing
            // spaces stays whole. A null microphone name becomes an empty argument.
            var info = new ProcessStartInfo {
                FileName = AppDomain.CurrentDomain.BaseDirectory + @"helper\HardPhoneProcess.exe",
                ArgumentList = { mAppName, id.ToString(), iMicrophoneName ?? "", iStopTime.ToString() },
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory + @"\helper",
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
            };
            Log.WriteLine(info.FileName + " " + string.Join(" ", info.ArgumentList) + " [" + info.WorkingDirectory + "]");
            
            mHardPhoneProcess = new Process();
            mHardPhoneProcess.StartInfo = info;
            mHardPhoneProcess.OutputDataReceived += (sender, e) =>
            {
                Log.WriteLine($"mHardPhoneProcess stdout: {e.Data} {iNoCallback} {Settings.HardPhone}");
                if (string.IsNullOrEmpty(e.Data)) return;
                if (e.Data.StartsWith("u"))
                {
                    // Settings.HardPhone is read from the registry for each such line, so changing
                    // it takes effect without restarting the helper.
                    if (Settings.HardPhone == false) return;
                    mContext.Post(_ =>
                    {
                        if (OutputCommand != null) {
                            OutputCommand(this, new CommandArgs(e.Data.Substring(1)));
                        }
                    }, null);
                }
                else
                {
                    if (iNoCallback == false)
                    {
                        var state = e.Data.StartsWith("c");
                        mContext.Post(_ =>
                        {
                            if (HardPhoneEvent != null) {
                                HardPhoneEvent(this, new HardPhoneArgs(state, iMicrophoneName, iSpeakerName));
                            }
                        }, null);
                    }
                }
            };
            mHardPhoneProcess.ErrorDataReceived += (sender, e) =>
            {
                if (string.IsNullOrEmpty(e.Data)) return;
                outputExeLog(e.Data!);
            };
            // This helper is not restarted when it exits; the handler only clears the field.
            mHardPhoneProcess.EnableRaisingEvents = true;
            mHardPhoneProcess.Exited += (sender, e) =>
            {
                // A late Exited from a process that a newer one has replaced leaves the field alone.
                if (sender != mHardPhoneProcess) return;
                Log.WriteLine($"mHardPhoneProcess exited: {mHardPhoneProcess?.ExitCode}");
                
                mHardPhoneProcess = null;
            };
            mHardPhoneProcess.Start();
            mHardPhoneProcess.BeginErrorReadLine();
            mHardPhoneProcess.BeginOutputReadLine();
        }
        catch (Exception exp)
        {
            // A failed start raises HardPhoneEvent with connected false directly on the calling
            // thread rather than through mContext. It does so even when iNoCallback is true.
            Log.WriteLine("Exception!!" + exp);
            mHardPhoneProcess = null;

            if (HardPhoneEvent != null) {
                HardPhoneEvent(this, new HardPhoneArgs(false, iMicrophoneName, iSpeakerName));
            }
        }

        Log.WriteLine("end changeHardPhone()");
    }

    /// <summary>
    /// Kills and disposes the recorded hard phone helper, if there is one. If Kill throws, the
    /// exception is only logged and the field keeps its old value.
    /// </summary>
    public void stopHardPhone()
    {
        try
        {
            Log.WriteLine($"stopHardPhone(): {mHardPhoneProcess != null}");
            
            if (mHardPhoneProcess != null)
            {
                mHardPhoneProcess.Kill();
                mHardPhoneProcess.Dispose();
                mHardPhoneProcess = null;
            }
        }
        catch (Exception exp)
        {
            Log.WriteLine("Exception!!" + exp);
        }
    }

    /// <summary>
    /// Routes a helper's stderr line: "[Detail]x" is logged as "exe:x" through WriteLineDetail, and
    /// anything else is logged as "exe:" followed by the text. A null message takes the second
    /// branch.
    /// </summary>
    private void outputExeLog(string iMessage)
    {
        if (iMessage != null && iMessage.StartsWith(kDetail))
        {
            Log.WriteLineDetail("exe:" + iMessage.Substring(kDetail.Length));
        }
        else
        {
            Log.WriteLine("exe:" + iMessage);       
        }
    }

    /// <summary>
    /// Rewrites the request in place when the text before the first '?' equals the fixed name
    /// compared below. That name followed by "?id=7" becomes "on?id=7", and the matching Settings
    /// value is stored as 1. A request without '?' or with any other prefix is left unchanged.
    /// </summary>
    public static void checkCustomUri(ref string request)
    {
        int pos = request.IndexOf('?');
        Log.WriteLine($"checkCustomUri({request}): pos={pos}");
        if (pos < 0) return;

        if (request.Substring(0, pos) == "InfiniTalk")
        {
            request = "on" + request.Substring(pos);
            Settings.InfiniTalk = 1;
        }
    }
}
