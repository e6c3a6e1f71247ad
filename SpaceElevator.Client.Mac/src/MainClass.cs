/*
 * Entry point: initializes AppKit and refuses to start when another process with the same name is
 * running. Otherwise it configures logging and enters the Cocoa run loop through
 * NSApplication.Main.
 */
using AppKit;
using Ralnedex.SpaceElevator.Domain;
using Common.Logging;
using System;
using System.Diagnostics;
namespace SpaceElevator.Client.Mac
{
    static class MainClass
    {
        private static readonly Type DefaultLoggingType = typeof (MainClass);
        public static readonly ILog Log = LogManager.GetLogger(DefaultLoggingType);

        static void Main(string[] args)
        {
            // Must run before the NSAlert below is created, since AppKit objects need the
            // application to be initialized.
            NSApplication.Init();

            if (!AmITheOnlyInstance())
            {
                var alert=new NSAlert();
                alert.AddButton("Ok");
                alert.MessageText = String.Format("The older version of BaseSpace Downloader is running, " +
                    "please quit it and click \\\"Download your files\\\" again.");
                alert.Window.Title = String.Format("Multiple instances detected.");
                alert.AlertStyle = NSAlertStyle.Warning;
                alert.RunModal();
                return;
            }
            
            // Reached only for a single instance, so the duplicate-instance path exits before
            // logging is configured.
            Utils.ConfigureDebugLogging(DefaultLoggingType);

            NSApplication.Main(args);
        }

        private static bool AmITheOnlyInstance()
        {
            var me= true;
            try
            {
                String thisprocessname = Process.GetCurrentProcess().ProcessName;
                Process[] processes = Process.GetProcessesByName(thisprocessname);
                // True only for exactly one match. Any exception leaves me true, so launch is
                // allowed when processes cannot be listed.
                me = processes.Length == 1;
            }
            catch
            {
            }
            return me;
        }
    }
}
