using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

// The tests share the simulated port's process-wide state and the WinForms message loop.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PasscodeGen.Tests
{
    /// <summary>
    /// Runs test bodies as the program's UI thread runs them, and reaches the forms' private parts.
    /// </summary>
    internal static class Ui
    {
        // One UI thread serves every test: Mono keeps the WinForms synchronization context on the
        // thread that first made one.
        private static readonly BlockingCollection<Action> Work = new BlockingCollection<Action>();

        static Ui()
        {
            var thread = new Thread(() =>
            {
                foreach (Action action in Work.GetConsumingEnumerable()) action();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        public static void Run(Action body)
        {
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                Work.Add(() =>
                {
                    try
                    {
                        if (answering == null)
                        {
                            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                            answering = new System.Windows.Forms.Timer { Interval = 100 };
                            answering.Tick += Answer;
                            answering.Start();
                        }
                        body();
                    }
                    catch (Exception e) { error = e; }
                    finally { done.Set(); }
                });
                done.Wait();
            }
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        /// <summary>Processes UI messages until done() holds; false after the timeout.</summary>
        public static bool WaitFor(Func<bool> done, int timeoutMs = 5000)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                if (clock.ElapsedMilliseconds > timeoutMs) return false;
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return true;
        }

        public static T Await<T>(Task<T> task)
        {
            Assert.True(WaitFor(() => task.IsCompleted));
            return task.GetAwaiter().GetResult();
        }

        public static void Await(Task task)
        {
            Assert.True(WaitFor(() => task.IsCompleted));
            task.GetAwaiter().GetResult();
        }

        // Answers every message box with Yes (or closes one with OK alone) for the whole run, so
        // that no box a test leaves behind can wait for a user; other forms go to otherDialogs.
        private static System.Windows.Forms.Timer answering;
        private static Action<Form> otherDialogs;

        private static void Answer(object sender, EventArgs e)
        {
            foreach (Form open in new System.Collections.ArrayList(Application.OpenForms))
            {
                if (open.GetType().Name.Contains("MessageBox")) open.DialogResult = DialogResult.Yes;
                else otherDialogs?.Invoke(open);
            }
        }

        /// <summary>Hands each open form to other, as a user would answer it, until disposed.</summary>
        public static IDisposable AnswerDialogs(Action<Form> other)
        {
            otherDialogs = other;
            return new Answering();
        }

        private sealed class Answering : IDisposable
        {
            public void Dispose() => otherDialogs = null;
        }

        public static T Field<T>(object target, string name) =>
            (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);

        public static object Call(object target, string name, params object[] args) =>
            target.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);
    }
}
