/*
 * Keeps settings as values under one per-user registry subkey whose path ends in the application
 * name, with one property for each value. Getters read the registry on every access, and setters
 * write straight through. Each failure is logged and swallowed. Screen positions are fractions
 * stored as fixed-point integers scaled by kScreenPrecision. distributorExists reads the same path
 * under the machine hive instead.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Text.Json;

namespace LorlaRia
{
    static class Settings
    {
        /// <summary>
        /// 2^24 = 16777216. A fraction f is stored as (int)(f * 16777216), so 0.5 becomes 8388608,
        /// and only values between about -128 and 128 fit in an int after scaling.
        /// </summary>
        private const int kScreenPrecision = 0x1000000;

        static string getPath()
        {
            return @"Software\Velvodor\" + AppInfo.getAppName();
        }
        
        /// <summary>
        /// Returns iDefault when the subkey is missing, but null when the subkey exists without
        /// this value, because result is overwritten with what GetValue returns. A non-string value
        /// makes the cast throw before the assignment, so iDefault is logged and returned.
        /// </summary>
        static string? getString(string iKey, string iDefault)
        {
            string? result = iDefault;
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(getPath()))
                {
                    if (key == null)
                        return result;
                    result = (string?)key.GetValue(iKey);
                    if (result == null)
                        return result;
                }
            }
            catch (Exception exp)
            {
                Log.WriteLine("Exception!! " + exp.Message);
            }
            finally
            {
                Log.WriteLine("getString(" + iKey + "): <" + result + ">");
            }
            return result;
        }
        
        /// <summary>
        /// CreateSubKey creates the path if it is absent. A null iValue makes SetValue throw, and
        /// that exception is only logged.
        /// </summary>
        static void setString(string iKey, string? iValue)
        {
            Log.WriteLine("setString(" + iKey + ", " + iValue + ")");
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(getPath()))
                {
                    key.SetValue(iKey, iValue!);
                }
            }
            catch (Exception exp)
            {
                Log.WriteLine("Exception!! " + exp.Message);
            }
        }
        
        /// <summary>
        /// Unboxing with (int) succeeds only for a DWORD value. A string or QWORD value throws, the
        /// exception is logged and iDefault is returned. The finally block logs the result even on
        /// the early returns.
        /// </summary>
        static int getInt(string iKey, int iDefault, bool iHKLM = false)
        {
            int result = iDefault;
            try
            {
                // iHKLM reads the same relative path from the machine hive, and this class has no
                // setter that writes there.
                if (iHKLM)
                {
                    using (var key = Registry.LocalMachine.OpenSubKey(getPath()))
                    {
                        if (key == null)
                            return result;
                        var value = key.GetValue(iKey);
                        if (value == null)
                            return result;
                        result = (int)value;
                    }
                }
                else
                {
                    using (var key = Registry.CurrentUser.OpenSubKey(getPath()))
                    {
                        if (key == null)
                            return result;
                        var value = key.GetValue(iKey);
                        if (value == null)
                            return result;
                        result = (int)value;
                    }
                }
            }
            catch (Exception exp)
            {
                Log.WriteLine("Exception!! " + exp.Message);
            }
            finally
            {
                Log.WriteLine($"getInt({iKey}): {result}");
            }
            return result;
        }
        
        static void setInt(string iKey, int iValue)
        {
            Log.WriteLine($"setInt({iKey}, {iValue})");
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(getPath()))
                {
                    key.SetValue(iKey, iValue, RegistryValueKind.DWord);
                }
            }
            catch (Exception exp)
            {
                Log.WriteLine("Exception!! " + exp.Message);
            }
        }
        
        public static string? ScreenName { 
            get { 
                return getString("ScreenName", ""); 
            } 
            set { 
                setString("ScreenName", value);
            }
        }
        
        public static float MellaniaX { 
            get { 
                // The default 0.9 is stored as (int)(0.9f * 16777216) = 15099494, which reads back
                // as about 0.9.
                return (float)getInt("MellaniaX", (int)(0.9f * kScreenPrecision)) / kScreenPrecision; 
            } 
            set { 
                // The cast truncates toward zero, so any precision finer than 1/16777216 is lost.
                setInt("MellaniaX", (int)(value * kScreenPrecision));
            }
        }
        
        public static float MellaniaY { 
            get { 
                return (float)getInt("MellaniaY", (int)(0.03f * kScreenPrecision)) / kScreenPrecision; 
            } 
            set { 
                setInt("MellaniaY", (int)(value * kScreenPrecision));
            }
        }

        public static float MeetingX { 
            get { 
                return (float)getInt("MeetingX", (int)(0.77f * kScreenPrecision)) / kScreenPrecision; 
            } 
            set { 
                setInt("MeetingX", (int)(value * kScreenPrecision));
            }
        }
        
        public static float MeetingY { 
            get { 
                return (float)getInt("MeetingY", (int)(0.05f * kScreenPrecision)) / kScreenPrecision; 
            } 
            set { 
                setInt("MeetingY", (int)(value * kScreenPrecision));
            }
        }
        
        public static string? microphoneName { 
            get { 
                return getString("microphoneName", ""); 
            } 
            set { 
                setString("microphoneName", value);
            }
        }
        
        public static string? speakerName { 
            get { 
                return getString("speakerName", ""); 
            } 
            set { 
                setString("speakerName", value);
            }
        }
        
        /// <summary>
        /// This class has no setter for it; deleteSilent removes the value, after which the getter
        /// yields 0.
        /// </summary>
        public static int silent { 
            get { 
                return getInt("Silent", 0); 
            }
        }
        
        /// <summary>
        /// Passing false to DeleteValue makes a missing value a no-op. CreateSubKey creates the
        /// subkey if it does not exist yet.
        /// </summary>
        public static void deleteSilent()
        {
            Log.WriteLine("deleteSilent()");
            
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(getPath()))
                {
                    key.DeleteValue("Silent", false);
                }
            }
            catch (Exception exp)
            {
                Log.WriteLine("Exception!! " + exp.Message);
            }
        }

        public static int distributed { 
            get { 
                return getInt("Distributed", 0); 
            }
            set {
                setInt("Distributed", value);
            }
        }

        public static void deleteDistributed()
        {
            Log.WriteLine("deleteDistributed()");
            
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(getPath()))
                {
                    key.DeleteValue("Distributed", false);
                }
            }
            catch (Exception exp)
            {
                Log.WriteLine("Exception!! " + exp.Message);
            }
        }

        /// <summary>
        /// Read from the machine hive, so a per-user value with the same name has no effect here.
        /// </summary>
        public static int distributorExists { 
            get { 
                return getInt("Distributor", 0, true); 
            }
        }

        public static bool HardPhone { 
            get { 
                // Any nonzero registry value counts as true, and the setter stores only 1 or 0.
                return getInt("HardPhone", 0) != 0; 
            }
            set {
                setInt("HardPhone", value ? 1 : 0);
            }
        }

        /// <summary>
        /// Defaults to 10 when the value is missing or is not a DWORD.
        /// </summary>
        public static int stopTime { 
            get { 
                return getInt("stopTime", 10); 
            }
            set {
                setInt("stopTime", value);
            }
        }

        public static int EverCall { 
            get { 
                return getInt("EverCall", 0); 
            }
            set {
                setInt("EverCall", value);
            }
        }

        public static int Biztel { 
            get { 
                return getInt("Biztel", 0); 
            }
            set {
                setInt("Biztel", value);
            }
        }

        public static int InfiniTalk { 
            get { 
                return getInt("InfiniTalk", 0); 
            }
            set {
                setInt("InfiniTalk", value);
            }
        }

        public static int Brekeke { 
            get { 
                return getInt("Brekeke", 0); 
            }
            set {
                setInt("Brekeke", value);
            }
        }

        public static int Stealth { 
            get { 
                return getInt("Stealth", 0); 
            }
            set {
                setInt("Stealth", value);
            }
        }

        /// <summary>
        /// No setter here; a value that is missing or unreadable gives 0.
        /// </summary>
        public static int DetailLog { 
            get { 
                return getInt("DetailLog", 0); 
            }
        }
    }
}
