/*
 * Runs actions on one background STA thread that lives as long as the process and takes queued
 * work strictly in order. Invoke queues an action, blocks until it has run and rethrows its
 * exception on the caller. An action that calls Invoke itself would wait on the only consumer and
 * never return.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Galrinor.Tests {
    // One STA thread for every window a test process shows: Mono's WinForms serves one UI thread well.
    internal static class UiThread {
        private static readonly BlockingCollection<Action> Work = new BlockingCollection<Action>();

        static UiThread() {
            // The thread is a background thread so that it does not keep the test process alive;
            // the foreach blocks while the queue is empty.
            var thread = new Thread(() => { foreach (Action action in Work.GetConsumingEnumerable()) action(); }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        public static void Invoke(Action action) {
            Exception failure = null;
            using (var done = new ManualResetEventSlim()) {
                Work.Add(() => { try { action(); } catch (Exception error) { failure = error; } finally { done.Set(); } });
                done.Wait();
            }
            if (failure != null) throw failure;
        }
    }
}
