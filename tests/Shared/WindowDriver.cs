/*
 * Runs `run` on the shared UI thread while a 100 ms WinForms timer on the same thread looks for
 * the first open TForm and offers it the next pending step. The timer only ticks while `run` pumps
 * messages, for example inside ShowDialog, so steps interleave with UI events. An exception, or 30
 * seconds in total, drops the remaining steps and closes every open form so that `run` can return.
 * The failure is then rethrown. Steps that never ran are reported as an error.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;

namespace Galrinor.Tests {
    internal static class WindowDriver {
        // Shows a window through `run` on the UI thread and plays the steps on it, one after another;
        // a step returns false to be asked again. Gives run's result.
        public static int Drive<TForm>(Func<int> run, params Func<TForm, bool>[] steps) where TForm : Form {
            var pending = new Queue<Func<TForm, bool>>(steps);
            Exception failure = null;
            int result = -1;
            UiThread.Invoke(() => {
                var watch = Stopwatch.StartNew();
                using (var timer = new Timer { Interval = 100 }) {
                    timer.Tick += delegate {
                        var form = Application.OpenForms.OfType<TForm>().FirstOrDefault();
                        try {
                            // The 30 seconds count from the start for all steps together and are
                            // checked only on ticks.
                            if (watch.Elapsed > TimeSpan.FromSeconds(30)) throw new TimeoutException(typeof(TForm).Name);
                            // Ticks where no TForm is open do nothing, and a step returning false
                            // stays at the head to be tried on the next tick.
                            if (form != null && pending.Count > 0 && pending.Peek()(form)) pending.Dequeue();
                        } catch (Exception error) {
                            // Keeps the first failure; later ones, for example from closing forms,
                            // are dropped.
                            failure = failure ?? error;
                            pending.Clear();
                            // ToArray copies the list, since closing a form removes it from
                            // OpenForms during the loop.
                            foreach (Form open in Application.OpenForms.Cast<Form>().ToArray()) open.Close();
                        }
                    };
                    timer.Start();
                    result = run();
                }
            });
            if (failure != null) throw failure;
            if (pending.Count > 0) throw new InvalidOperationException(pending.Count + " window steps were not reached");
            return result;
        }
    }
}
