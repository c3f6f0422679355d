/*
 * Supplies fixed application constants (name, version, URI scheme, remote endpoints, installer
 * file names) and three values resolved at run time: the data folder, a user-agent string and the
 * registered URI command. The data folder path is built on the first call, the folder is created
 * if absent, and the path is cached for later calls. Both registry readers open keys under
 * HKEY_CURRENT_USER read-only, fall back to a default when the key or value is missing, and log
 * exceptions instead of throwing them.
 */
using Microsoft.Win32;
using System;
using static System.Net.Mime.MediaTypeNames;

namespace LorlaRia
{
    internal static class AppInfo
    {
        /// <summary>
        /// Null until the first getDataPath call; after that the cached path is returned without
        /// touching the file system again.
        /// </summary>
        static private string? mDataPath = null;
        static public string getDataPath() {
            if (mDataPath == null) {
                // The app name becomes a subfolder of the machine-wide common application data
                // folder, so all users of the machine share one data folder.
                mDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\" + getAppName();
                if (!System.IO.Directory.Exists(mDataPath))
                {
                    System.IO.Directory.CreateDirectory(mDataPath);
                }
            }
            return mDataPath;
        }

        static public string getAppName()
        {
            return "MelmeLixAI";
        }

        static public string getVersion()
        {
            return "1.6.64";
        }

        static public string getSchema()
        {
            return "melmelix-ai-capture";
        }

        static public string getUrl()
        {
            return "https://web.sales-capture.example/speaker-capture";
        }

        static public string getWebViewUrl()
        {
            return "https://web.sales-capture.example/webview";
        }

        static public string getLicenseUrl()
        {
            return AppDomain.CurrentDomain.BaseDirectory + "license.html";
        }

        static public string getLatestVersionUrl()
        {
            return "https://download.sales-capture.example/version.json";
        }

        static public string getInstallerPathUrl()
        {
            return "https://download.sales-capture.example/exe";
        }

        /// <summary>
        /// For example, version 1.6.64 gives MelmeLixAIInstaller-1.6.64.exe.
        /// </summary>
        static public string getInstallerName(string iVersion)
        {
            return "MelmeLixAIInstaller-" + iVersion + ".exe";
        }

        static public string getWebView2Name()
        {
            return "";
        }

        static public string getUserAgent()
        {
            string agent = "MelmeLixAI";
            try
            {
                using (RegistryKey? regkey = Registry.CurrentUser.OpenSubKey(@"Software\Velvodor\LorlaRia\"))
                {
                    if (regkey != null)
                    {
                        // GetValue yields the default agent when the value is absent, and the null
                        // check covers a null result; a non-string value makes the cast throw,
                        // which lands in the catch and leaves the default in place.
                        agent = (string)(regkey.GetValue("userAgent", agent) ?? agent);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteLine("Exception!! " + ex.Message);
            }
            return agent;
        }

        static public string getRegistryPathForTest()
        {
            return @"Software\Velvodor\LorlaRia\";
        }

        static public string getCustumUriCommand()
        {
            string command = "";
            try
            {
                // Reads the default value of the shell open command key for the custom URI scheme;
                // if the key is missing or reading fails, the initial value is returned.
                using (RegistryKey? regkey = Registry.CurrentUser.OpenSubKey(@"Software\Classes\" + getSchema() + @"\shell\open\command"))
                {
                    if (regkey != null)
                    {
                        command = (string)(regkey.GetValue("", "") ?? "");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteLine("Exception!! " + ex.Message);
            }
            return command;
        }
    }
}
