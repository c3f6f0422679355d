/*
 * Serves as the application context for the Windows Forms message loop and wires the process
 * together. Construction shows and hides the hidden form and reads the computer's manufacturer and
 * model through WMI. It then installs a Windows Forms synchronization context, connects the
 * named-pipe singleton, starts its read loop, reports the hardware over the pipe, and forwards
 * power and session events. The MellaniaCTICap instance built last sends commands and hard-phone
 * state out through the pipe, and hard-phone requests that arrive on the pipe are routed back into
 * it. Disposal disposes only that instance.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace LorlaRia
{
    internal class MainControl : ApplicationContext
    {
        SynchronizationContext mContext;
        String mAppName;
        String mVersion;
        NamedPipe mNamedPipe;
        DummyForm mDummyForm;
        MellaniaCTICap mMellaniaCTICap;


        #region IDisposable support
        bool _disposed = false;

        /*========== initialize ==========*/
        public MainControl()
        {
            Log.WriteLine("MainControl()");
            String manufacturer = "";
            String model = "";
            try
            {
                // Show followed by Hide creates the form's window while leaving it hidden; closing
                // this form later exits the application.
                mDummyForm = new DummyForm();
                mDummyForm.Show();
                mDummyForm.Hide();

                var wmi = new System.Management.ManagementClass("Win32_ComputerSystem");
                Log.WriteLine("SystemInfo:");
                var cnt = 0;
                // Each returned instance overwrites manufacturer and model, so the last one wins;
                // if WMI throws, both keep their initial values and are still sent below.
                foreach (var item in wmi.GetInstances())
                {
                    manufacturer = item["Manufacturer"].ToString();
                    Log.WriteLine("    Manufacturer: " + manufacturer);
                    model = item["Model"].ToString();
                    Log.WriteLine("    Model       : " + model);
                    item.Dispose();
                    Log.WriteLine(string.Format("cnt={0}", cnt));
                }
            }
            catch (Exception ex)
            {
                Log.WriteLine("Exception!! " + ex.Message);
            }

            try
            {
                // Installed before the pipe starts, so awaited pipe reads and writes started from
                // this thread resume on it, and the request events and Application.Exit run here.
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                mContext = SynchronizationContext.Current;
                Log.WriteLine(string.Format("mContext: {0}", mContext));

                mAppName = AppInfo.getAppName();
                mVersion = AppInfo.getVersion();
                Log.WriteLine("mAppName: " + mAppName + " mVersion: " + mVersion);

                var args = Environment.GetCommandLineArgs();
                foreach (var arg in args)
                {
                    Log.WriteLine("    " + arg);
                }

                // The first access runs the pipe constructor, which connects and throws on bad
                // arguments or a failed connection; the catch below logs that and skips the rest
                // of the setup.
                mNamedPipe = NamedPipe.getInstance();
                // The handler is attached before recieve starts reading, so every parsed request
                // finds a subscriber.
                mNamedPipe.HardPhoneReqEvent += onHardPhoneReq;
                mNamedPipe.recieve();

                // recieve returns at its first pending await, so this initial message is sent
                // without waiting for incoming data.
                mNamedPipe.sendInitialized(manufacturer, model);

                // The power mode name, such as Suspend or Resume, is sent as a plain string in a
                // system message.
                Microsoft.Win32.SystemEvents.PowerModeChanged += delegate (object? sender, Microsoft.Win32.PowerModeChangedEventArgs? e)
                {
                    Log.WriteLine(string.Format("PowerModeChanged(): {0}", e.Mode));
                    mNamedPipe.sendSystemEvent(e.Mode.ToString());
                };
                // Session switch reasons, for example SessionLock, use the same system message
                // type as power modes.
                Microsoft.Win32.SystemEvents.SessionSwitch += delegate (object? sender, Microsoft.Win32.SessionSwitchEventArgs e)
                {
                    Log.WriteLine(string.Format("SessionSwitch(): {0}", e.Reason));
                    mNamedPipe.sendSystemEvent(e.Reason.ToString());
                };

                if (mMellaniaCTICap == null)
                {
                    // The two callbacks let the MellaniaCTICap instance push commands and
                    // hard-phone state out to the pipe peer.
                    mMellaniaCTICap = new MellaniaCTICap(onOutputCommand, onHardPhoneEvent);
                }
            }
            catch (Exception ex)
            {
                Log.WriteLine("Exception!! " + ex.Message);
            }
            finally
            {
                Log.WriteLine("end MainControl()");
            }
        }

        protected override void Dispose(bool disposing)
        {
            Log.WriteLine(string.Format("start MainControl.Dispose({0}): {1}", disposing, _disposed));
            // The flag makes later calls do nothing but log; the MellaniaCTICap instance is
            // disposed only when disposing is true, never from the finalizer.
            if (!_disposed)
            {
                _disposed = true;
                if (disposing)
                {
                    Log.WriteLine(string.Format("start MainControl.Dispose() process"));
                    Log.WriteLine(string.Format("mMellaniaCTICap?.Dispose()"));
                    mMellaniaCTICap?.Dispose();

                    Log.WriteLine(string.Format("end MainControl.Dispose() process"));
                }
            }
            Log.WriteLine(string.Format("end MainControl.Dispose({0}): {1}", disposing, _disposed));
        }

        /// <summary>
        /// Hides ApplicationContext.Dispose for calls made on a MainControl-typed reference; it
        /// disposes and then suppresses the finalizer.
        /// </summary>
        public new void Dispose()
        {
            Log.WriteLine(string.Format("MainControl.Dispose(): {0}", _disposed));
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~MainControl()
        {
            // The finalizer passes false, so only the flag is set and no managed object is
            // touched.
            Dispose(false);
        }
        #endregion IDisposable support


        /*========== private메서드 ==========*/
        private void onOutputCommand(object? sender, CommandArgs e)
        {
            Log.WriteLine("onOutputCommand(" + e.command + ")");
            mNamedPipe.sendCommandEvent(e.command);
        }

        private void onHardPhoneEvent(object? sender, HardPhoneArgs e)
        {
            Log.WriteLine(string.Format("onHardPhoneEvent({0}, {1}, {2})", e.connected, e.microphoneName, e.speakerName));
            mNamedPipe.sendHardPhoneEvent(e.connected);
        }

        private void onHardPhoneReq(object? sender, HardPhoneReq e)
        {
            Log.WriteLine(string.Format("onHardPhoneReq({0}, {1}, {2})", e.start, e.microphoneName, e.stopTime));
            // A start request passes the requested microphone and stop time along; a stop request
            // carries no data.
            if (e.start)
            {
                mMellaniaCTICap?.changeHardPhone(e.microphoneName, "", e.stopTime, false);
            }
            else
            {
                mMellaniaCTICap?.stopHardPhone();
            }

        }

        /// <summary>
        /// Writes a string value under HKEY_CURRENT_USER. With iEnableCreate the subkey is created
        /// when absent; otherwise it must already exist and is opened writable. Failures are
        /// logged, not thrown.
        /// </summary>
        private void regWriteString(string iSubKey, string iName, string iValue, bool iEnableCreate = false)
        {
            Log.WriteLine(string.Format("regWriteString({0}, {1}, {2}, {3})", iSubKey, iName, iValue, iEnableCreate));
            try
            {
                if (iEnableCreate)
                {
                    using (Microsoft.Win32.RegistryKey? regkey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(iSubKey))
                    {
                        Log.WriteLine(string.Format("CreateSubKey(): regkey={0}", regkey));
                        regkey.SetValue(iName, iValue);
                    }
                }
                else
                {
                    using (Microsoft.Win32.RegistryKey? regkey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(iSubKey, true))
                    {
                        Log.WriteLine(string.Format("OpenSubKey(): regkey={0}", regkey));
                        regkey.SetValue(iName, iValue);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteLine("Exception!! " + ex.Message);
            }
        }
    }
}
