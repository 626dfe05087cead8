/*
 * Runs shell copy, move, rename and delete through SHFileOperation, so the user gets the standard
 * progress, conflict and undo behaviour. Each method packs its paths into the native struct and
 * reports success only when the call returns zero and nothing was cancelled. CopyOrMoveAsync runs
 * the synchronous CopyOrMove on a new STA thread and exposes the outcome as a Task. Blank paths
 * are dropped before anything runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace ExplorerGrid.Services;

/// <summary>
/// File operations via SHFileOperation on a dedicated STA thread (shell file operations
/// expect STA and a message pump when the dialog shows conflicts).
/// </summary>
public static class FileOpsService
{
    private const uint FO_MOVE = 0x0001;
    private const uint FO_COPY = 0x0002;
    private const uint FO_DELETE = 0x0003;
    private const uint FO_RENAME = 0x0004;

    private const ushort FOF_ALLOWUNDO = 0x0040;
    private const ushort FOF_NOCONFIRMMKDIR = 0x0200;   // don't prompt to create dest

    /// <summary>
    /// Field order and types follow the native struct, and the Unicode charset marshals every
    /// string field as a wide string.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEOPSTRUCT
    {
        public nint hwnd;
        public uint wFunc;
        public string? pFrom;      // double-null terminated list
        public string? pTo;        // double-null terminated; null for rename/delete
        public ushort fFlags;
        [MarshalAs(UnmanagedType.Bool)] public bool fAnyOperationsAborted;
        public nint hNameMappings;
        public string? lpszProgressTitle;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperation(ref SHFILEOPSTRUCT lpFileOp);

    /// <summary>Copy or move the given full paths into destDir. Returns true if completed.</summary>
    public static Task<bool> CopyOrMoveAsync(IEnumerable<string> sources, string destDir, bool move, nint hwnd)
    {
        // Blank entries are dropped here so an empty selection completes with false at once and
        // starts no thread.
        var srcList = sources.Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
        var tcs = new TaskCompletionSource<bool>();
        if (srcList.Count == 0 || string.IsNullOrWhiteSpace(destDir))
        {
            tcs.SetResult(false);
            return tcs.Task;
        }

        // A new background thread is created for each call and ends when the operation ends. An
        // exception thrown by the shell call faults the returned task instead of being lost on
        // that thread.
        var t = new Thread(() =>
        {
            try { tcs.SetResult(CopyOrMove(srcList, destDir, move, hwnd)); }
            catch (Exception ex) { tcs.SetException(ex); }
        })
        { IsBackground = true, Name = "FileOps" };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        return tcs.Task;
    }

    public static bool CopyOrMove(IEnumerable<string> sources, string destDir, bool move, nint hwnd)
    {
        var srcList = sources.Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
        if (srcList.Count == 0 || string.IsNullOrWhiteSpace(destDir))
            return false;

        // Multiple sources share one buffer: ["C:\a.txt", "C:\b.txt"] becomes
        // "C:\a.txt\0C:\b.txt\0\0", and the empty entry at the end closes the list.
        string from = string.Join('\0', srcList) + "\0\0";
        string to = destDir + "\0\0";

        var op = new SHFILEOPSTRUCT
        {
            hwnd = hwnd,
            wFunc = move ? FO_MOVE : FO_COPY,
            pFrom = from,
            pTo = to,
            fFlags = (ushort)(FOF_ALLOWUNDO | FOF_NOCONFIRMMKDIR),
        };
        int rc = SHFileOperation(ref op);
        // A zero return code alone is not enough, because a user who cancels in the progress or
        // conflict dialog sets fAnyOperationsAborted.
        return rc == 0 && !op.fAnyOperationsAborted;
    }

    public static bool Rename(string path, string newName, nint hwnd)
    {
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(newName))
            return false;
        // A root such as "C:\" has no parent directory, so renaming it returns false.
        string? dir = Path.GetDirectoryName(path);
        if (string.IsNullOrEmpty(dir)) return false;
        string to = Path.Combine(dir, newName);

        var op = new SHFILEOPSTRUCT
        {
            hwnd = hwnd,
            wFunc = FO_RENAME,
            pFrom = path + "\0\0",
            pTo = to + "\0\0",
            fFlags = FOF_ALLOWUNDO,
        };
        int rc = SHFileOperation(ref op);
        return rc == 0 && !op.fAnyOperationsAborted;
    }

    public static bool Delete(IEnumerable<string> paths, bool permanent, nint hwnd)
    {
        var list = paths.Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
        if (list.Count == 0) return false;
        // Deletion leaves pTo unset because there is no destination.
        string from = string.Join('\0', list) + "\0\0";

        var op = new SHFILEOPSTRUCT
        {
            hwnd = hwnd,
            wFunc = FO_DELETE,
            pFrom = from,
            fFlags = permanent ? (ushort)0 : FOF_ALLOWUNDO,  // allow undo → recycle bin
        };
        int rc = SHFileOperation(ref op);
        return rc == 0 && !op.fAnyOperationsAborted;
    }
}
