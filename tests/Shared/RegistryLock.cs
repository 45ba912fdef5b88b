using System;
using System.IO;
using System.Threading;

namespace Galrinor.Tests {
    // Mono's HKCU is one per user and the test projects run side by side: a test that writes the Galrinor
    // registration holds this file lock (fcntl, across processes) until it has removed it again.
    internal static class RegistryLock {
        public static IDisposable Take() {
            var file = new FileStream(Path.Combine(Path.GetTempPath(), "galrinor-registration.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            while (true) {
                try {
                    file.Lock(0, 1);
                    return file;
                } catch (IOException) {
                    Thread.Sleep(50);
                }
            }
        }
    }
}
