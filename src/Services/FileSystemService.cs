/*
 * Turns a pane source into a flat list of FileItem entries. Enumerate dispatches on the source
 * kind to one of three listings: drives, a direct System.IO directory scan, or a Shell.Application
 * namespace walk used for Recent and Quick access. Shell entries are resolved to real disk paths,
 * following .lnk targets, and then read through System.IO, so they carry the same fields as a
 * plain scan. Property reads go through SafeSize and SafeTime, which turn failures into 0 or
 * default(DateTime). A failure while enumerating ends that listing early and returns what was
 * collected instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using ExplorerGrid.Models;

namespace ExplorerGrid.Services;

/// <summary>
/// Enumerates pane sources into <see cref="FileItem"/> collections. Direct paths use
/// <c>System.IO</c>; the app's special sources (This PC, Recent, Quick access) go through the
/// Windows Shell namespaces, reached via late-bound COM so no COM assembly reference is required.
/// </summary>
public static class FileSystemService
{
    /// <summary>
    /// Passed unchanged to Shell.Application NameSpace when the source kind is QuickAccess.
    /// </summary>
    private const string QuickAccessNs = "shell:::{679f85cb-0220-4080-b29b-5540cc05aab6}";

    public static IReadOnlyList<FileItem> Enumerate(PaneSource source)
    {
        // Any kind not matched above, including plain paths, goes to EnumeratePath; source.Path
        // may be null there, which yields an empty list.
        return source.Kind switch
        {
            PaneSourceKind.ThisPc => EnumerateThisPc(),
            PaneSourceKind.Recent => EnumerateShell(GetRecentPath()),
            PaneSourceKind.QuickAccess => EnumerateShell(QuickAccessNs),
            _ => EnumeratePath(source.Path),
        };
    }

    /// <summary>
    /// The Recent folder is a real directory, but it is walked through the shell so its .lnk
    /// entries resolve to their targets.
    /// </summary>
    public static string GetRecentPath() => Environment.GetFolderPath(Environment.SpecialFolder.Recent);

    // ---------- This PC (drives) ----------

    private static List<FileItem> EnumerateThisPc()
    {
        var result = new List<FileItem>();
        foreach (var d in System.IO.DriveInfo.GetDrives())
        {
            string label;
            try
            {
                // Reading VolumeLabel can throw, for example on access denial, so the catch falls
                // back to the drive-type text.
                label = d.IsReady && !string.IsNullOrEmpty(d.VolumeLabel) ? d.VolumeLabel : DriveKindText(d);
            }
            catch
            {
                label = DriveKindText(d);
            }

            // A drive D:\ labelled Data gets the name "Data (D:)", while FullPath keeps the root
            // with its backslash, "D:\".
            result.Add(new FileItem
            {
                Name = $"{label} ({d.Name.TrimEnd('\\')})",
                FullPath = d.Name,
                Kind = FileItemKind.Drive,
            });
        }
        return result;
    }

    /// <summary>
    /// Fixed, Ram, Unknown and NoRootDirectory drives all fall to the last label.
    /// </summary>
    private static string DriveKindText(System.IO.DriveInfo d) => d.DriveType switch
    {
        System.IO.DriveType.Removable => "リムーバブル ディスク",
        System.IO.DriveType.Network => "ネットワーク ドライブ",
        System.IO.DriveType.CDRom => "CD/DVD ドライブ",
        _ => "ローカル ディスク",
    };

    // ---------- Plain directories (System.IO) ----------

    private static List<FileItem> EnumeratePath(string? path)
    {
        var result = new List<FileItem>();
        // A null, blank or nonexistent path gives an empty list rather than an exception.
        if (string.IsNullOrWhiteSpace(path) || !System.IO.Directory.Exists(path))
            return result;

        var di = new System.IO.DirectoryInfo(path);
        // An access or IO error stops the scan but keeps the entries already added; if file
        // enumeration fails, the folders found before it are still returned.
        try
        {
            // Folders are added before files; the order inside each group is whatever the
            // enumeration yields. Hidden entries are dropped in both loops.
            foreach (var dir in di.EnumerateDirectories())
            {
                if ((dir.Attributes & System.IO.FileAttributes.Hidden) != 0) continue;
                result.Add(new FileItem
                {
                    Name = dir.Name,
                    FullPath = dir.FullName,
                    Kind = FileItemKind.Folder,
                    Modified = SafeTime(() => dir.LastWriteTime),
                    Created = SafeTime(() => dir.CreationTime),
                    Accessed = SafeTime(() => dir.LastAccessTime),
                });
            }

            foreach (var file in di.EnumerateFiles())
            {
                if ((file.Attributes & System.IO.FileAttributes.Hidden) != 0) continue;
                result.Add(new FileItem
                {
                    Name = file.Name,
                    FullPath = file.FullName,
                    Kind = FileItemKind.File,
                    Size = SafeSize(() => file.Length),
                    Modified = SafeTime(() => file.LastWriteTime),
                    Created = SafeTime(() => file.CreationTime),
                    Accessed = SafeTime(() => file.LastAccessTime),
                });
            }
        }
        catch (UnauthorizedAccessException) { }
        catch (System.IO.IOException) { }

        return result;
    }

    // ---------- Shell namespaces (Shell.Application, late-bound) ----------

    private static List<FileItem> EnumerateShell(string? nameSpace)
    {
        var result = new List<FileItem>();

        // Returns null when the ProgID is not registered, so the result stays empty.
        var shellType = Type.GetTypeFromProgID("Shell.Application");
        if (shellType == null) return result;

        object? shell = null;
        try
        {
            shell = Activator.CreateInstance(shellType);
            // NameSpace yields null for a namespace the shell cannot open.
            dynamic folder = ((dynamic)shell).NameSpace(nameSpace);
            if (folder == null) return result;

            dynamic items = folder.Items();
            foreach (var raw in (System.Collections.IEnumerable)items)
            {
                try
                {
                    // Virtual entries with no disk path come back empty and are skipped.
                    string fullPath = ResolveTarget(raw);
                    if (string.IsNullOrEmpty(fullPath))
                        continue;

                    bool isFolderFlag = false;
                    // IsFolder only matters when the resolved path is neither an existing
                    // directory nor an existing file.
                    try { isFolderFlag = (bool)((dynamic)raw).IsFolder; } catch { }

                    FileItemKind kind;
                    long size = 0;
                    DateTime modified = default, created = default, accessed = default;

                    // The kind comes from the resolved target on disk, so a shortcut to a folder
                    // becomes a Folder with that folder's timestamps.
                    if (System.IO.Directory.Exists(fullPath))
                    {
                        kind = FileItemKind.Folder;
                        var di = new System.IO.DirectoryInfo(fullPath);
                        modified = SafeTime(() => di.LastWriteTime);
                        created = SafeTime(() => di.CreationTime);
                        accessed = SafeTime(() => di.LastAccessTime);
                    }
                    else if (System.IO.File.Exists(fullPath))
                    {
                        kind = FileItemKind.File;
                        var fi = new System.IO.FileInfo(fullPath);
                        size = SafeSize(() => fi.Length);
                        modified = SafeTime(() => fi.LastWriteTime);
                        created = SafeTime(() => fi.CreationTime);
                        accessed = SafeTime(() => fi.LastAccessTime);
                    }
                    else if (isFolderFlag)
                    {
                        // Special items keep size 0 and default timestamps.
                        kind = FileItemKind.Special;
                    }
                    else
                    {
                        continue; // virtual / unresolvable entry — skip
                    }

                    string name;
                    // The shell display name is preferred, with the path's file name as a fallback
                    // when reading it throws.
                    try { name = (string?)((dynamic)raw).Name ?? string.Empty; } catch { name = System.IO.Path.GetFileName(fullPath); }
                    // The trailing backslash is trimmed so that "D:\Docs\" still gives "Docs".
                    if (string.IsNullOrEmpty(name)) name = System.IO.Path.GetFileName(fullPath.TrimEnd('\\'));

                    result.Add(new FileItem
                    {
                        Name = name,
                        FullPath = fullPath,
                        Kind = kind,
                        Size = size,
                        Modified = modified,
                        Created = created,
                        Accessed = accessed,
                    });
                }
                catch
                {
                    // skip individual entries that cannot be inspected
                }
                finally
                {
                    // Runs for every raw item, whether it was added, skipped by continue or threw.
                    ReleaseCom(raw);
                }
            }
        }
        catch
        {
            // namespace unavailable — return what we have
        }
        finally
        {
            // Releases the shell instance even when NameSpace or item enumeration failed.
            ReleaseCom(shell);
        }

        return result;
    }

    /// <summary>For a shell item / shortcut, resolves the real filesystem target; otherwise returns the item's own path.</summary>
    private static string ResolveTarget(dynamic item)
    {
        // .lnk shortcut → resolve to its real target
        try
        {
            // If the link has no target or any step throws, resolution falls back to the item's
            // own Path.
            if ((bool)item.IsLink)
            {
                dynamic link = item.GetLink;
                string target = (string?)link.Path ?? string.Empty;
                ReleaseCom(link);
                if (!string.IsNullOrEmpty(target)) return target;
            }
        }
        catch { }

        // Item's own filesystem path (empty for virtual shell items)
        try
        {
            string p = (string?)item.Path ?? string.Empty;
            // A path starting with "::" is a shell namespace identifier rather than a disk path,
            // so it counts as unresolvable.
            if (!string.IsNullOrEmpty(p) && !p.StartsWith("::"))
                return p;
        }
        catch { }

        return string.Empty;
    }

    private static void ReleaseCom(object? o)
    {
        // Null and non-COM objects are ignored. After FinalReleaseComObject the wrapper cannot be
        // used again.
        if (o != null && Marshal.IsComObject(o))
        {
            Marshal.FinalReleaseComObject(o);
        }
    }

    private static long SafeSize(Func<long> f)
    {
        // A result of 0 cannot be told apart from a real empty file.
        try { return f(); } catch { return 0; }
    }

    private static DateTime SafeTime(Func<DateTime> f)
    {
        // default(DateTime) marks a timestamp that could not be read.
        try { return f(); } catch { return default; }
    }
}
