/*
 * Connects this process to a named pipe served by a parent process and exchanges newline-delimited
 * JSON messages over it. A single instance reads the pipe name and parent process id from the
 * command line, connects, and wraps the stream in a synchronized, auto-flushing writer. A timer
 * checks once a second and exits the application when the parent process is gone. Each send method
 * serializes one message type, tagged by its type property, and writes it as one line. recieve
 * reads lines in a loop, turns changeHardPhone and stopHardPhone requests into HardPhoneReqEvent
 * raises, and exits on abort.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.IO;
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;

namespace LorlaRia
{
    /// <summary>
    /// Shape of an incoming request line; properties missing from the JSON keep their defaults, so
    /// a missing stopTime reads as 0.
    /// </summary>
    public class Request
    {
        public string command { get; set; } = string.Empty;
        public int stopTime { get; set; }
        public string microphoneName { get; set; } = string.Empty;
    }

    /// <summary>
    /// The type property has a fixed default and is serialized with the rest so the peer can tell
    /// message kinds apart, e.g.
    /// {"type":"initialized","systemManufacturer":"...","systemModel":"..."}.
    /// </summary>
    public class InitializedData
    {
        public string type { get; set; } = "initialized";
        public string systemManufacturer { get; set; } = string.Empty;
        public string systemModel { get; set; } = string.Empty;
    }

    public class CommandData
    {
        public string type { get; set; } = "command";
        public string command { get; set; } = string.Empty;
    }

    public class HardPhoneEventData
    {
        public string type { get; set; } = "hardphone";
        public bool connected { get; set; }
    }

    public class SystemEventData
    {
        public string type { get; set; } = "system";
        public string mode { get; set; } = string.Empty;
    }

    /// <summary>
    /// Read-only event arguments: start true carries a microphone name and stop time, while recieve
    /// builds start false with an empty name and a zero time.
    /// </summary>
    public class HardPhoneReq : EventArgs
    {
        public bool start { get; }
        public string microphoneName { get; } = string.Empty;
        public int stopTime { get; }

        public HardPhoneReq(bool iStart, string iMicrophoneName, int iStopTime)
        {
            start = iStart;
            microphoneName = iMicrophoneName;
            stopTime = iStopTime;
        }
    }

    public sealed class NamedPipe
    {
        /// <summary>
        /// Created by the type initializer, which runs no later than the first getInstance call, so
        /// the connecting constructor runs once; an exception there surfaces as a
        /// type-initialization failure.
        /// </summary>
        private static NamedPipe mInstance = new NamedPipe();
        public static NamedPipe getInstance()
        {
            return mInstance;
        }

        private string mPipeName;
        private int mPid;
        private NamedPipeClientStream mPipeClient;
        private TextWriter? mStreamWriter;
        public event EventHandler<HardPhoneReq>? HardPhoneReqEvent;

        private NamedPipe()
        {
            var args = Environment.GetCommandLineArgs();
            try
            {
                // Needs the program path plus two arguments: args[1] is the pipe name and args[2]
                // the parent's process id, where non-numeric text makes Convert.ToInt32 throw into
                // the catch below.
                if (args.Length < 3)
                {
                    throw new ArgumentException("not enough arguments");
                }
                mPipeName = args[1];
                mPid = Convert.ToInt32(args[2]);
                mPipeClient = new NamedPipeClientStream(".", mPipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
                // Waits up to one second for the server end, and a TimeoutException otherwise
                // reaches the catch below.
                mPipeClient.Connect(1000);

                // AutoFlush sends each message line as soon as it is written; Synchronized finishes
                // each write before the next send starts one.
                mStreamWriter = TextWriter.Synchronized(new StreamWriter(mPipeClient) { AutoFlush = true });

                // 親プロセスが終了していたら自分も終了
                System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
                timer.Interval = 1000; // 1秒毎に確認
                timer.Tick += (sender, e) =>
                {
                    try
                    {
                        // GetProcessById throws when no process has that id; both that case and an
                        // exited process fall through to Application.Exit.
                        using var process = Process.GetProcessById(mPid);
                        if (process != null && !process.HasExited)
                        {
                            return;
                        }
                        Log.WriteLine(string.Format("timer(0): {0} {1}", mPid, process != null));
                    }
                    catch (Exception ex)
                    {
                        Log.WriteLine(string.Format("timer(1): {0} {1}", mPid, ex.Message));
                    }
                    Application.Exit();
                };
                timer.Start();
            }
            catch (Exception ex)
            {
                // Records the error together with every command-line argument before rethrowing,
                // so the failing input appears in the log.
                StringBuilder log = new StringBuilder();
                log.Append(ex.Message);
                foreach (var arg in args)
                {
                    log.Append(" " + arg);
                }
                Log.WriteLine("NamedPipe(0) Exception: " + log.ToString());
                throw;
            }
        }

        /// <summary>
        /// As async void, this returns no task to the caller, so failures can only be caught and
        /// logged here.
        /// </summary>
        public async void sendInitialized(string iSystemManufacturer, string iSystemModel)
        {
            Log.WriteLine("sendInitialized(): " +iSystemManufacturer + " " + iSystemModel);
            try
            {
                var initialized = new InitializedData
                {
                    systemManufacturer = iSystemManufacturer,
                    systemModel = iSystemModel
                };
                var json = JsonSerializer.Serialize(initialized);
                Log.WriteLine("mStreamWriter.WriteLine(0): " + json);
                // WriteLineAsync appends the newline that separates messages, matching the
                // line-based reading in recieve.
                await mStreamWriter.WriteLineAsync(json);
            }
            catch (Exception ex)
            {
                Log.WriteLine("NamedPipe(1) Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Forwards a command from the MellaniaCTICap instance as one command-typed JSON line.
        /// </summary>
        public async void sendCommandEvent(string iCommand)
        {
            Log.WriteLine("sendCommandEvent(): " + iCommand);
            try
            {
                var command = new CommandData
                {
                    command = iCommand
                };
                var json = JsonSerializer.Serialize(command);
                Log.WriteLine("mStreamWriter.WriteLine(0): " + json);
                await mStreamWriter.WriteLineAsync(json);
            }
            catch (Exception ex)
            {
                Log.WriteLine("NamedPipe(2) Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Reports hard-phone connection state as a hardphone-typed line, e.g.
        /// {"type":"hardphone","connected":true}.
        /// </summary>
        public async void sendHardPhoneEvent(bool iConnected)
        {
            Log.WriteLine(string.Format("sendHardPhoneEvent(): {0}", iConnected));
            try
            {
                var hardPhone = new HardPhoneEventData
                {
                    connected = iConnected
                };
                var json = JsonSerializer.Serialize(hardPhone);
                Log.WriteLine("mStreamWriter.WriteLine(0): " + json);
                await mStreamWriter.WriteLineAsync(json);
            }
            catch (Exception ex)
            {
                Log.WriteLine("NamedPipe(3) Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Sends a power mode or session switch reason as a system-typed line.
        /// </summary>
        public async void sendSystemEvent(string iMode)
        {
            Log.WriteLine("sendSystemEvent(): " + iMode);
            try
            {
                var system = new SystemEventData
                {
                    mode = iMode
                };
                var json = JsonSerializer.Serialize(system);
                Log.WriteLine("mStreamWriter.WriteLine(0): " + json);
                await mStreamWriter.WriteLineAsync(json);
            }
            catch (Exception ex)
            {
                Log.WriteLine("NamedPipe(1) Exception: " + ex.Message);
            }
        }

        public async void recieve()
        {
            Log.WriteLine("recieve()");
            // Disposing the reader when the loop ends also closes the pipe stream it wraps, so
            // later sends fail and are logged.
            using (StreamReader sr = new StreamReader(mPipeClient))
            {
                try
                {
                    while (true)
                    {
                        // A null line means the server closed its end, which ends the loop.
                        var json = await sr.ReadLineAsync();
                        if (json == null)
                        {
                            Log.WriteLine("sr.ReadLineAsync(): null");
                            break;
                        }
                        Log.WriteLine("sr.ReadLineAsync(): " + json);
                        try
                        {
                            // A malformed line throws inside the inner try and is only logged, so
                            // one bad message does not stop the loop; a JSON null gives a null req
                            // whose use throws the same way.
                            var req = JsonSerializer.Deserialize<Request>(json);
                            Log.WriteLine("command       :" + req.command);
                            // Unknown commands match no case and are ignored.
                            switch (req.command)
                            {
                                case "changeHardPhone":
                                    Log.WriteLine("microphoneName:" + req.microphoneName);
                                    Log.WriteLine(string.Format("stopTime      :{0}", req.stopTime));
                                    // For example,
                                    // {"command":"changeHardPhone","microphoneName":"Mic","stopTime":30}
                                    // raises the event with start true, Mic and 30.
                                    HardPhoneReqEvent?.Invoke(this, new HardPhoneReq(true, req.microphoneName, req.stopTime));
                                    break;
                                case "stopHardPhone":
                                    HardPhoneReqEvent?.Invoke(this, new HardPhoneReq(false, "", 0));
                                    break;
                                case "abort":
                                    Log.WriteLine("abort Request:");
                                    // An abort request ends the Windows Forms message loop and
                                    // with it the application.
                                    Application.Exit();
                                    break;
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.WriteLine("Exception!! at recieve() " + ex.Message);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The outer catch handles read failures such as a broken pipe, which end the
                    // loop.
                    Log.WriteLine("Exception!! at recieve() " + ex.Message);
                }
            }
            Log.WriteLine("end recieve()");
        }

    }
}
