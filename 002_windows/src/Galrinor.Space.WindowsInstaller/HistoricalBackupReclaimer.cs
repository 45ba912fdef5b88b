/*
 * Deletes leftover recovery backup directories under a parent directory in bounded batches,
 * resuming from a cursor file that holds the last processed name. RunCore validates the cursor and
 * walks names in ordinal order: first the names after the cursor, then it wraps to the lowest name
 * and runs up to and including the cursor. ReadBatch enumerates the directory afresh for each
 * batch and keeps the lowest eligible names. canContinue is polled between batches, between
 * entries and during enumeration. removeBackup does the deletion, and its first nonzero code
 * becomes the return value.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace Galrinor.Space.WindowsInstaller
{
    internal static class HistoricalBackupReclaimer
    {
        /// <summary>
        /// Caps the names per batch. It is also reused as the largest cursor file size, in bytes,
        /// that will be read.
        /// </summary>
        private const int BatchCapacity = 128;
        /// <summary>
        /// canContinue is polled at every 32nd enumerated entry, for example the 32nd, 64th and
        /// 96th.
        /// </summary>
        private const int EnumerationBudgetCheckInterval = 32;

        internal static int Run(
            string parentDirectory,
            string cursorPath,
            Func<bool> canContinue,
            Func<string, Func<bool>, int> removeBackup)
        {
            return RunCore(
                parentDirectory,
                cursorPath,
                canContinue,
                removeBackup,
                () => Directory.EnumerateDirectories(parentDirectory, ".galrinor-installer-recovery-*"));
        }

        // enumerateDirectories 只在内部扫描扩展点中替换，生产入口不暴露该参数。
        private static int RunCore(
            string parentDirectory,
            string cursorPath,
            Func<bool> canContinue,
            Func<string, Func<bool>, int> removeBackup,
            Func<IEnumerable<string>> enumerateDirectories)
        {
            string initialCursor = null;
            string lastProcessed = null;
            int result = 0;

            try
            {
                if (File.Exists(cursorPath))
                {
                    FileInfo cursorInfo = new FileInfo(cursorPath);
                    // A cursor file that is a reparse point or longer than 128 bytes returns -1
                    // before anything is deleted.
                    if ((cursorInfo.Attributes & FileAttributes.ReparsePoint) != 0 ||
                        cursorInfo.Length > BatchCapacity)
                    {
                        return -1;
                    }

                    string cursor = File.ReadAllText(cursorPath);
                    // A cursor that is not a generated backup name, or that carries a directory
                    // part, is ignored, and the run starts from the lowest name.
                    if (LegacyReplacementTransaction.IsGeneratedBackupDirectory(cursor) &&
                        cursor == Path.GetFileName(cursor))
                    {
                        initialCursor = cursor;
                    }
                }

                // With a cursor, phase 0 covers the names after it and phase 1 restarts from the
                // lowest name, with the cursor as an inclusive upper bound. Without a cursor, only
                // phase 0 runs.
                for (int phase = 0; phase < (initialCursor == null ? 1 : 2); phase++)
                {
                    string after = phase == 0 ? initialCursor : null;
                    SortedSet<string> batch;
                    do
                    {
                        batch = ReadBatch(
                            after,
                            phase == 0 ? null : initialCursor,
                            canContinue,
                            enumerateDirectories);
                        if (batch == null)
                        {
                            // Cancellation returns -4 only if no nonzero code was recorded;
                            // otherwise it returns that earlier code.
                            return result != 0 ? result : -4;
                        }

                        foreach (string name in batch)
                        {
                            if (!canContinue())
                            {
                                return result != 0 ? result : -4;
                            }
                            // after advances even for names skipped because normalization failed,
                            // so the next batch starts past them. lastProcessed records only names
                            // actually passed to removeBackup.
                            after = name;
                            string backupPath = WindowsIdeIdentity.NormalizeInstallDirectory(Path.Combine(parentDirectory, name));
                            if (backupPath == null)
                            {
                                continue;
                            }

                            lastProcessed = name;
                            int removeResult = removeBackup(backupPath, canContinue);
                            // Keeps the first nonzero code; later codes never replace it.
                            if (result == 0)
                            {
                                result = removeResult;
                            }
                        }
                    } while (batch.Count >= BatchCapacity);
                }

                return result;
            }
            catch (Exception)
            {
                // Any exception, whether from enumeration, the cursor read or removeBackup,
                // returns -2.
                return -2;
            }
            finally
            {
                // The cursor is saved on every exit, including cancellation and exceptions, so the
                // next run resumes after the last attempted backup. A failed write is ignored.
                if (lastProcessed != null)
                {
                    try
                    {
                        File.WriteAllText(cursorPath, lastProcessed);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        private static SortedSet<string> ReadBatch(
            string after,
            string through,
            Func<bool> canContinue,
            Func<IEnumerable<string>> enumerateDirectories)
        {
            SortedSet<string> batch = new SortedSet<string>(StringComparer.Ordinal);
            if (!canContinue())
            {
                return null;
            }

            int inspected = 0;
            // Enumerating afresh for each batch keeps the result correct even though earlier
            // batches deleted entries.
            foreach (string path in enumerateDirectories())
            {
                if (((++inspected) % EnumerationBudgetCheckInterval) == 0 && !canContinue())
                {
                    return null;
                }

                string name = Path.GetFileName(path);
                if (!LegacyReplacementTransaction.IsGeneratedBackupDirectory(name))
                {
                    continue;
                }
                if (after != null && String.CompareOrdinal(name, after) <= 0)
                {
                    continue;
                }
                if (through != null && String.CompareOrdinal(name, through) > 0)
                {
                    continue;
                }

                // Keeps the smallest qualifying names: when the batch is full, a name not below
                // the current maximum is dropped, otherwise the maximum is evicted. Example with
                // capacity 3 holding {b,c,d}: "e" is skipped, and "a" evicts "d", giving {a,b,c}.
                if (batch.Count == BatchCapacity)
                {
                    if (String.CompareOrdinal(name, batch.Max) >= 0)
                    {
                        continue;
                    }
                    batch.Remove(batch.Max);
                }
                batch.Add(name);
            }

            // A final poll so a stop request near the end of enumeration is not missed; null tells
            // the caller to stop.
            return canContinue() ? batch : null;
        }
    }
}
