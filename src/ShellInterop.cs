using System.Runtime.InteropServices;
using System.Security.Principal;
using DiskWise.Core;

namespace DiskWise
{
    /// <summary>
    /// The Windows shell (shell32) behind the Recycle Bin card and the clean-up: the bin's size,
    /// sending paths to the Recycle Bin in CleanupBatching's batches, and emptying the bin.
    /// </summary>
    public static class ShellInterop
    {
        /// <summary>How one clean-up card fared.</summary>
        public sealed record ItemResult(CleanupItem Item, bool Succeeded);

        /// <summary>
        /// One entry per card, in order. A path still on disk afterwards counts as failed and the
        /// others as removed; a Recycle Bin card is one entry, removed when emptying succeeded.
        /// </summary>
        public sealed record CleanResult(IReadOnlyList<ItemResult> Items, int RemovedPathCount, int FailedPathCount)
        {
            public int FailedItemCount => Items.Count(i => !i.Succeeded);
        }

        /// <summary>Total size of the Recycle Bins on all drives; a failed HRESULT throws.</summary>
        public static long RecycleBinBytes()
        {
            var info = new SHQUERYRBINFO { cbSize = Marshal.SizeOf<SHQUERYRBINFO>() };
            Marshal.ThrowExceptionForHR(SHQueryRecycleBinW(null, ref info));
            return info.i64Size;
        }

        /// <summary>
        /// Cleans each card off the UI thread, by its Kind. Progress counts paths, plus one for each
        /// Recycle Bin card, and is reported after each batch and after emptying the bin.
        /// </summary>
        public static Task<CleanResult> CleanAsync(IReadOnlyList<CleanupItem> items, IProgress<(int done, int total)> progress)
            => Task.Run(() =>
            {
                int total = items.Sum(i => i.Kind == CleanupKind.EmptyRecycleBin ? 1 : i.Paths.Count);
                int done = 0, removed = 0, failed = 0;
                var results = new List<ItemResult>();
                foreach (var item in items)
                {
                    bool callsSucceeded = true;
                    int left = 0;
                    if (item.Kind == CleanupKind.EmptyRecycleBin)
                    {
                        callsSucceeded = SHEmptyRecycleBinW(IntPtr.Zero, null,
                            SHERB_NOCONFIRMATION | SHERB_NOPROGRESSUI | SHERB_NOSOUND) >= 0;
                        if (callsSucceeded) removed++; else failed++;
                        progress.Report((++done, total));
                    }
                    else
                    {
                        foreach (var batch in CleanupBatching.CreateBatches(item.Paths))
                        {
                            if (!RecycleBatch(batch)) callsSucceeded = false;
                            done += batch.Count;
                            progress.Report((done, total));
                        }
                        left = item.Paths.Count(p => File.Exists(p) || Directory.Exists(p));
                        failed += left;
                        removed += item.Paths.Count - left;
                    }
                    results.Add(new ItemResult(item, callsSucceeded && left == 0));
                }
                return new CleanResult(results, removed, failed);
            });

        /// <summary>Whether the process runs as administrator.</summary>
        public static bool IsRunningElevated()
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>One SHFileOperation that sends a batch of paths to the Recycle Bin.</summary>
        private static bool RecycleBatch(List<string> batch)
        {
            var op = new SHFILEOPSTRUCTW
            {
                wFunc = FO_DELETE,
                // The batch joined by NULs plus a final NUL; the marshaller adds the second NUL
                // that ends the list.
                pFrom = string.Join('\0', batch) + '\0',
                fFlags = FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_NOERRORUI | FOF_SILENT,
            };
            return SHFileOperationW(ref op) == 0 && !op.fAnyOperationsAborted;
        }

        private const uint FO_DELETE = 0x0003;
        private const ushort FOF_SILENT = 0x0004;
        private const ushort FOF_NOCONFIRMATION = 0x0010;
        private const ushort FOF_ALLOWUNDO = 0x0040;
        private const ushort FOF_NOERRORUI = 0x0400;
        private const uint SHERB_NOCONFIRMATION = 0x1;
        private const uint SHERB_NOPROGRESSUI = 0x2;
        private const uint SHERB_NOSOUND = 0x4;

#if X86
        private const int ShellPack = 1; // shellapi.h packs its structs to 1 byte on 32-bit Windows
#else
        private const int ShellPack = 0; // natural alignment, as on 64-bit Windows
#endif

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = ShellPack)]
        private struct SHFILEOPSTRUCTW
        {
            public IntPtr hwnd;
            public uint wFunc;
            public string pFrom;
            public string? pTo;
            public ushort fFlags;
            [MarshalAs(UnmanagedType.Bool)] public bool fAnyOperationsAborted;
            public IntPtr hNameMappings;
            public string? lpszProgressTitle;
        }

        [StructLayout(LayoutKind.Sequential, Pack = ShellPack)]
        private struct SHQUERYRBINFO
        {
            public int cbSize;
            public long i64Size;
            public long i64NumItems;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern int SHFileOperationW(ref SHFILEOPSTRUCTW lpFileOp);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern int SHQueryRecycleBinW(string? pszRootPath, ref SHQUERYRBINFO pSHQueryRBInfo);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern int SHEmptyRecycleBinW(IntPtr hwnd, string? pszRootPath, uint dwFlags);
    }
}
