/*
 * Uninstalls an MSI product named on the command line after the user confirms, then reports the
 * result. Main hides its window, reads the product name and code, and asks. It then either runs
 * StartUnistall directly, or runs it on a background thread while it blocks on uninstallDone.
 * StartUnistall launches msiexec and a 500 ms timer, and either the process's Exited handler or
 * the timer's timeout shows the outcome and sets uninstallDone, which releases Main.
 */
using Microsoft.VisualBasic;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Timers;
using Timer = System.Timers.Timer;

namespace UninstallProduct
{
    internal sealed class Module1
    {
        private static ManualResetEvent uninstallDone = new ManualResetEvent(false);

        private static string productName;

        private static string productCode;

        private static Process DeleteProcess;

        private static int timerHits;

        private static Timer refreshTimer;

        [DllImport("user32.dll", EntryPoint = "ShowWindow")]
        public static extern IntPtr ShowWindow(IntPtr hWnd, int nCmdShow);

        [STAThread]
        public static void Main()
        {
            string[] args;
            IntPtr hWnd = Process.GetCurrentProcess().MainWindowHandle;
            // A show command of 0 hides the window.
            ShowWindow(hWnd, 0);
            args = System.Environment.GetCommandLineArgs();
            // args[0] is the program path, so fewer than three entries means no product code, and
            // the program ends without a dialog.
            if (args.Length < 3)
            {
                return;
            }
            productName = args[1];
            productCode = args[2];
            string message;
            // IndexOf is case-sensitive, so only names containing "Client" exactly get the shorter
            // question.
            if ((productName.IndexOf("Client") < 0))
            {
                message = ("Are you sure you want to uninstall " 
                            + (productName + "? Remember to disable Web Stimulus from previously enabled applications."));
            }
            else
            {
                message = ("Are you sure you want to uninstall " 
                            + (productName + "?"));
            }

            if ((Interaction.MsgBox(message, MsgBoxStyle.Question | MsgBoxStyle.OkCancel, productName) == MsgBoxResult.Ok))
            {
                // On Win32NT with a major version above 5, StartUnistall runs on this thread and
                // Main does not wait on uninstallDone; every other platform, Mono on Linux
                // included, takes the waiting branch.
                if (((System.Environment.OSVersion.Platform == PlatformID.Win32NT) 
                            && (System.Environment.OSVersion.Version.Major > 5)))
                {
                    StartUnistall();
                }
                else
                {
                    Thread StartThread = new Thread(new ThreadStart(StartUnistall));
                    StartThread.IsBackground = true;
                    StartThread.Start();
                    uninstallDone.WaitOne();
                }
            }
        }

        public static void StartUnistall()
        {
            // /qb shows msiexec's basic progress UI, /norestart suppresses a reboot and /x
            // uninstalls; quotes are stripped from the code so it cannot end the quoted argument
            // early.
            ProcessStartInfo startInfo = new ProcessStartInfo("msiexec", ("/qb /norestart /x \"" + productCode.Replace("\"", "") + "\""));
            DeleteProcess = Process.Start(startInfo);
            InitRefreshTimer();
            // Exited is raised only once EnableRaisingEvents is set.
            DeleteProcess.Exited += DeleteProcess_Exit;
            DeleteProcess.EnableRaisingEvents = true;
        }

        public static void InitRefreshTimer()
        {
            refreshTimer = new System.Timers.Timer();
            refreshTimer.Interval = 500.0;
            refreshTimer.Elapsed += MonitorDeleteFinish;
            refreshTimer.Start();
        }

        private static void MonitorDeleteFinish(object sender, ElapsedEventArgs e)
        {
            // The check runs before the increment, so with 500 ms ticks the timeout message
            // appears on the 1002nd tick, roughly 500 seconds after msiexec starts.
            if ((timerHits > 1000))
            {
                refreshTimer.Stop();
                string message = 
                    ("Unistall Failed. An unexpected error has occured.  Please unistall " 
                            + (productName + " from Add/Remove programs."));
                Interaction.MsgBox(message, MsgBoxStyle.Critical | MsgBoxStyle.OkOnly, productName);
                refreshTimer.Stop();
                uninstallDone.Set();
            }
            timerHits = checked(timerHits + 1);
            DeleteProcess.Refresh();
            try
            {
                int DeleteProcessExitCode = DeleteProcess.ExitCode;
            }
            catch (Exception)
            {
            }
        }

        private static void DeleteProcess_Exit(object sender, EventArgs e)
        {
            string message;
            // The timer is stopped first so that its timeout message cannot follow a reported
            // result.
            refreshTimer.Stop();
            int nExitCode = DeleteProcess.ExitCode;

            if (((nExitCode == 0) || (nExitCode == 1614)))
            {
                message = (productName + " unistalled successfully.");
                Interaction.MsgBox(message, MsgBoxStyle.Information | MsgBoxStyle.OkOnly, productName);
            }
                // User cancelled
            else if ((nExitCode == 1602))
            {
            }
            else if ((nExitCode == 3010))
            {
                message = 
                    (productName + " unistalled successfully. You must restart you computer for unistaller to complete.");
                Interaction.MsgBox(message, MsgBoxStyle.Information | MsgBoxStyle.OkOnly, productName);
            }
            else
            {
                message = 
                    (productName + " unistall failed. Error Code: " 
                            + nExitCode);
                Interaction.MsgBox(message, MsgBoxStyle.Critical | MsgBoxStyle.OkOnly, productName);
            }
            // This is set on every outcome, including the silent 1602 case, so Main's wait always
            // ends once msiexec exits.
            uninstallDone.Set();
        }
    }
}
