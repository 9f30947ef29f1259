/*
 * Runs the Windows Forms app as a single instance by waiting up to two seconds on a named mutex.
 * If another process keeps holding it, the user is told and the process exits. Once acquired,
 * visual styles are set up, and both UI-thread and domain-wide unhandled exceptions are shown in
 * message boxes through UserErrorMessages.Friendly. Form1 then runs, and the mutex is released
 * after its message loop ends.
 */
using System;
using System.Windows.Forms;
using System.Threading;

namespace PasscodeGen
{
    internal static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Named mutex so that only one copy of the program runs at a time.
            using (var mutex = new Mutex(false, "TallaVel_SingleInstance"))
            {
                bool acquired;
                try
                {
                    // Waiting, instead of testing once, lets an instance that is still closing
                    // release the mutex within the two seconds.
                    acquired = mutex.WaitOne(TimeSpan.FromSeconds(2));
                }
                catch (AbandonedMutexException)
                {
                    // Previous holder crashed without releasing; treat as acquired.
                    acquired = true;
                }

                if (!acquired)
                {
                    MessageBox.Show(
                        "BRIMEVIA ONE Studio is already running. Only one copy of the program can be open at a time.",
                        "Already Running",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    return;
                }

                try
                {
                    Application.EnableVisualStyles();
                    // This must run before any window is created, or it throws.
                    Application.SetCompatibleTextRenderingDefault(false);

                    Application.ThreadException += (sender, e) =>
                    {
                        MessageBox.Show($"Application Error: {UserErrorMessages.Friendly(e.Exception)}",
                            "Application Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    };

                    AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
                    {
                        Exception ex = e.ExceptionObject as Exception;
                        // ExceptionObject need not be an Exception; in that case the cast yields
                        // null and no message is shown.
                        if (ex != null)
                        {
                            MessageBox.Show($"Fatal Error: {UserErrorMessages.Friendly(ex)}",
                                "Fatal Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    };

                    Application.Run(new Form1());
                }
                finally
                {
                    // Only reached after the mutex was acquired on this same thread, so this
                    // thread owns it and can release it.
                    mutex.ReleaseMutex();
                }
            }
        }
    }
}
