/*
 * Sets up crash logging for the application: the constructor makes the log folder, writes a
 * startup header, then hooks AppDomain and dispatcher unhandled-exception events, which both
 * append to the log through WriteLog and show a message box.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Windows;

namespace RenvaLor
{
    public partial class App : Application
    {
        // Global crash logging 
        private static string logPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "LorraLio", "Launcher", "debug.log");

        public App()
        {
            try
            {
                // Ensure directory exists
                string? logDir = Path.GetDirectoryName(logPath);
                if (!string.IsNullOrEmpty(logDir))
                {
                    Directory.CreateDirectory(logDir);
                }
                
                // WriteLog swallows its own failures, so the catch below mainly guards directory
                // creation.
                WriteLog("=== LorraLio Launcher Started ===");
                WriteLog($"Time: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                WriteLog($"Base Directory: {AppDomain.CurrentDomain.BaseDirectory}");
                WriteLog($".NET Version: {System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription}");
            }
            catch (Exception ex)
            {
                // Even if logging fails, continue
                try { WriteLog($"ERROR IN APP CONSTRUCTOR: {ex.Message}\n{ex.StackTrace}"); } catch { }
            }

            // The handlers are attached outside the try block, so they are registered even when
            // logging setup fails.
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                WriteLog($"UNHANDLED EXCEPTION: {e.ExceptionObject}");
                try { MessageBox.Show($"Error: {e.ExceptionObject}", "LorraLio Launcher Error"); } catch { }
            };

            DispatcherUnhandledException += (s, e) =>
            {
                WriteLog($"DISPATCHER EXCEPTION: {e.Exception.Message}\n{e.Exception.StackTrace}");
                try { MessageBox.Show($"Error: {e.Exception.Message}", "LorraLio Launcher Error"); } catch { }
                // Marking the exception handled keeps the application running after a UI-thread
                // error; the AppDomain handler has no such flag.
                e.Handled = true;
            };
        }

        private static void WriteLog(string message)
        {
            try
            {
                // Text is appended, never overwritten, so the log keeps entries from earlier runs.
                File.AppendAllText(logPath, $"[{DateTime.Now:HH:mm:ss.fff}] {message}\n");
            }
            catch
            {
                // Silently ignore logging errors
            }
        }
    }
}
