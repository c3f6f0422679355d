/*
 * Starts the Windows Forms application. Logging is initialised first, then global exception
 * handlers and the NamedPipe instance are set up. MainControl then runs as the main form and is
 * disposed once its message loop returns.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Threading;
using System.Text.Json;

namespace LorlaRia
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Log.initLog();

            // High DPI mode は App.config で設定
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Exceptions on the UI thread are logged and end the application, while exceptions
            // that reach the domain handler are only logged.
            Application.ThreadException += ApplicationThreadException;
            Thread.GetDomain().UnhandledException += ApplicationUnhandledException;
            NamedPipe.getInstance();
            
            var mainControl = new MainControl();
            Application.Run(mainControl);
            mainControl.Dispose();

            Log.WriteLine("Ended!!");
        }
        
        private static void ApplicationThreadException(object? sender, ThreadExceptionEventArgs e)
        {
            Log.WriteLine("ApplicationThreadException");
            try
            {
                Log.WriteLine("Exception: " + e.Exception.Message);
                Log.WriteLine(e.Exception.StackTrace ?? "");
            }
            finally
            {
                // Exit is in finally so the application closes even if logging the exception
                // throws.
                Application.Exit();
            }
        }
        
        private static void ApplicationUnhandledException(object? sender, UnhandledExceptionEventArgs e)
        {
            Log.WriteLine("ApplicationUnhandledException");
            if (e.ExceptionObject is Exception exc)
            {
                Log.WriteLine($"Exception: {exc}");
            }
        }
    }
}
