/*
 * Shows the real Windows Explorer context menu for chosen paths or for a folder's empty
 * background, then runs the command the user picks. Paths become shell item IDs, and a shell
 * folder supplies an IContextMenu for the items or for the background. ShowMenu fills a popup
 * menu, tracks it, and invokes the picked command. While tracking, a WPF window hook forwards
 * owner-draw and submenu messages to the menu handler stored in instance fields. COM references
 * and item IDs are freed in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace ExplorerGrid.Services;

/// <summary>
/// Minimal interfaces + native helpers to host the real Windows shell context menu
/// for one or more absolute file system paths.
/// </summary>
public sealed class ShellContextMenu
{
    private static readonly Guid IID_IShellFolder = new("000214E6-0000-0000-C000-000000000046");
    private static readonly Guid IID_IContextMenu = new("000214e4-0000-0000-c000-000000000046");

    /// <summary>
    /// These hold the menu's extended interfaces only while TrackPopupMenuEx runs, so Hook can
    /// reach them. Because they are instance fields, one instance should track only one menu at a
    /// time.
    /// </summary>
    private IContextMenu2? _cm2;
    private IContextMenu3? _cm3;

    /// <summary>Shows the shell menu for selected file system paths.</summary>
    public void ShowForItems(
        IReadOnlyList<string> paths,
        HwndSource source,
        int screenX,
        int screenY,
        bool extended)
    {
        if (paths == null || paths.Count == 0 || source == null) return;
        nint hwnd = source.Handle;

        // A path that does not parse is skipped, and the menu still shows for the rest.
        var absolutePidls = new List<nint>();
        foreach (var p in paths)
        {
            if (SHParseDisplayName(p, IntPtr.Zero, out nint pidl, 0, out _) == 0 && pidl != IntPtr.Zero)
                absolutePidls.Add(pidl);
        }
        if (absolutePidls.Count == 0) return;

        IShellFolder? parentFolder = null;
        var relativePidls = new List<nint>();

        try
        {
            var iidSf = IID_IShellFolder;
            foreach (nint pidl in absolutePidls)
            {
                // The child ID returned here points into the absolute ID, so it is never freed
                // separately. Freeing absolutePidls in finally covers both.
                if (SHBindToParent(pidl, ref iidSf, out nint pUnk, out nint pidlChild) == 0)
                {
                    // The menu is requested from the first parent folder obtained. Each item's
                    // child ID is passed to that folder.
                    if (parentFolder == null)
                        parentFolder = (IShellFolder)Marshal.GetObjectForIUnknown(pUnk);
                    // The RCW keeps its own reference to the folder, so the raw reference from
                    // SHBindToParent is released at once, including for folders that were not
                    // kept.
                    Marshal.Release(pUnk);
                    relativePidls.Add(pidlChild);
                }
            }

            if (parentFolder == null || relativePidls.Count == 0) return;

            var iidCm = IID_IContextMenu;
            // GetUIObjectOf receives the child IDs relative to parentFolder and returns one
            // IContextMenu covering every item.
            if (parentFolder.GetUIObjectOf(hwnd, (uint)relativePidls.Count,
                relativePidls.ToArray(), ref iidCm, IntPtr.Zero, out nint ppCm) != 0 || ppCm == IntPtr.Zero)
                return;

            var menu = (IContextMenu)Marshal.GetObjectForIUnknown(ppCm);
            Marshal.Release(ppCm);
            // The first path's directory becomes the working directory for the invoked command.
            ShowMenu(menu, source, hwnd, screenX, screenY, extended, Path.GetDirectoryName(paths[0]));
        }
        finally
        {
            if (parentFolder != null && Marshal.IsComObject(parentFolder))
                Marshal.ReleaseComObject(parentFolder);
            foreach (var pidl in absolutePidls) Marshal.FreeCoTaskMem(pidl);
        }
    }

    /// <summary>Shows the shell menu for folder background (New, Sort, Refresh, Paste…).</summary>
    public void ShowForBackground(
        string folderPath,
        HwndSource source,
        int screenX,
        int screenY,
        bool extended)
    {
        if (string.IsNullOrEmpty(folderPath) || source == null) return;
        nint hwnd = source.Handle;

        if (SHParseDisplayName(folderPath, IntPtr.Zero, out nint dirPidl, 0, out _) != 0 || dirPidl == IntPtr.Zero)
            return;

        IShellFolder? desktop = null;
        IShellFolder? dirFolder = null;
        try
        {
            // SHGetDesktopFolder returns the root of the shell namespace, so the absolute ID from
            // SHParseDisplayName can be bound straight from it.
            if (SHGetDesktopFolder(out desktop) != 0 || desktop == null) return;

            var iidSf = IID_IShellFolder;
            if (desktop.BindToObject(dirPidl, IntPtr.Zero, ref iidSf, out nint pUnk) != 0 || pUnk == IntPtr.Zero)
                return;

            dirFolder = (IShellFolder)Marshal.GetObjectForIUnknown(pUnk);
            Marshal.Release(pUnk);

            var iidCm = IID_IContextMenu;
            // CreateViewObject with IID_IContextMenu returns the folder's background menu rather
            // than a menu for an item.
            if (dirFolder.CreateViewObject(hwnd, ref iidCm, out nint ppCm) != 0 || ppCm == IntPtr.Zero)
                return;

            var menu = (IContextMenu)Marshal.GetObjectForIUnknown(ppCm);
            Marshal.Release(ppCm);
            ShowMenu(menu, source, hwnd, screenX, screenY, extended, folderPath);
        }
        finally
        {
            if (dirFolder != null && Marshal.IsComObject(dirFolder))
                Marshal.ReleaseComObject(dirFolder);
            if (desktop != null && Marshal.IsComObject(desktop))
                Marshal.ReleaseComObject(desktop);
            Marshal.FreeCoTaskMem(dirPidl);
        }
    }

    private void ShowMenu(
        IContextMenu menu,
        HwndSource source,
        nint hwnd,
        int screenX,
        int screenY,
        bool extended,
        string? invokeDir)
    {
        // The popup menu is destroyed and the menu object released in finally, whether or not a
        // command runs.
        nint hMenu = CreatePopupMenu();
        try
        {
            uint flags = CMF_EXPLORE | (extended ? CMF_EXTENDEDVERBS : 0);
            // The handler adds its items with IDs in the CmdFirst..CmdLast range.
            // CMF_EXTENDEDVERBS also adds the verbs normally shown only on Shift+right-click.
            menu.QueryContextMenu(hMenu, 0, CmdFirst, CmdLast, flags);

            _cm2 = menu as IContextMenu2;
            _cm3 = menu as IContextMenu3;

            source.AddHook(Hook);
            // TPM_RETURNCMD makes the call return the chosen item ID instead of posting
            // WM_COMMAND, and it returns 0 if the menu is dismissed. The hook is attached only for
            // this call.
            uint cmd = TrackPopupMenuEx(hMenu, TPM_RETURNCMD | TPM_RIGHTBUTTON,
                                       screenX, screenY, hwnd, IntPtr.Zero);
            source.RemoveHook(Hook);

            _cm2 = null;
            _cm3 = null;

            // Zero (dismissed) falls outside the range. A chosen ID of 5 is sent as verb offset 4
            // because IDs were numbered from CmdFirst = 1, and passing the offset as an integer in
            // lpVerb selects the command by index.
            if (cmd >= CmdFirst && cmd <= CmdLast)
            {
                var info = new CMINVOKECOMMANDINFO
                {
                    cbSize = Marshal.SizeOf<CMINVOKECOMMANDINFO>(),
                    hwnd = hwnd,
                    lpVerb = (nint)(cmd - CmdFirst),
                    lpDirectory = invokeDir,
                    nShow = 1,
                };
                menu.InvokeCommand(ref info);
            }
        }
        finally
        {
            DestroyMenu(hMenu);
            if (Marshal.IsComObject(menu)) Marshal.ReleaseComObject(menu);
        }
    }

    private nint Hook(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // Submenus and owner-drawn items, such as those filled in lazily, draw and fill only when
        // these messages reach the handler.
        if (msg == WM_DRAWITEM || msg == WM_MENUCHAR || msg == WM_MEASUREITEM ||
            msg == WM_INITMENUPOPUP)
        {
            if (_cm3 != null)
            {
                // IContextMenu3 is preferred because it returns a result, which WM_MENUCHAR needs.
                // The IContextMenu2 path always returns zero.
                _cm3.HandleMenuMsg2((uint)msg, wParam, lParam, out nint result);
                handled = true;
                return result;
            }
            if (_cm2 != null)
            {
                _cm2.HandleMenuMsg((uint)msg, wParam, lParam);
                handled = true;
                return IntPtr.Zero;
            }
        }
        return IntPtr.Zero;
    }

    // ---------------------------------------------------------------- COM

    // The plain (non-EX) invoke info holds LPCSTR fields, so its strings are marshaled as ANSI.
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    private struct CMINVOKECOMMANDINFO
    {
        public int cbSize;
        public int fMask;
        public nint hwnd;
        public nint lpVerb;
        public string? lpParameters;
        public string? lpDirectory;
        public int nShow;
        public int dwHotKey;
        public nint hIcon;
    }

    /// <summary>
    /// Each interface repeats the methods of the one it extends, in vtable order, because ComImport
    /// interfaces do not take slots from a declared base.
    /// </summary>
    [ComImport, Guid("000214e4-0000-0000-c000-000000000046"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IContextMenu
    {
        [PreserveSig] int QueryContextMenu(nint hMenu, uint indexMenu, int idCmdFirst, int idCmdLast, uint uFlags);
        [PreserveSig] int InvokeCommand(ref CMINVOKECOMMANDINFO pici);
        [PreserveSig] int GetCommandString(nint idCmd, uint uType, nint pReserved,
                                            [MarshalAs(UnmanagedType.LPArray)] byte[] pszName, int cchMax);
    }

    [ComImport, Guid("000214f4-0000-0000-c000-000000000046"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IContextMenu2
    {
        [PreserveSig] int QueryContextMenu(nint hMenu, uint indexMenu, int idCmdFirst, int idCmdLast, uint uFlags);
        [PreserveSig] int InvokeCommand(ref CMINVOKECOMMANDINFO pici);
        [PreserveSig] int GetCommandString(nint idCmd, uint uType, nint pReserved,
                                            [MarshalAs(UnmanagedType.LPArray)] byte[] pszName, int cchMax);
        [PreserveSig] int HandleMenuMsg(uint uMsg, nint wParam, nint lParam);
    }

    [ComImport, Guid("bcfce0a0-ec17-11d0-8d10-00a0c90f2719"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IContextMenu3
    {
        [PreserveSig] int QueryContextMenu(nint hMenu, uint indexMenu, int idCmdFirst, int idCmdLast, uint uFlags);
        [PreserveSig] int InvokeCommand(ref CMINVOKECOMMANDINFO pici);
        [PreserveSig] int GetCommandString(nint idCmd, uint uType, nint pReserved,
                                            [MarshalAs(UnmanagedType.LPArray)] byte[] pszName, int cchMax);
        [PreserveSig] int HandleMenuMsg(uint uMsg, nint wParam, nint lParam);
        [PreserveSig] int HandleMenuMsg2(uint uMsg, nint wParam, nint lParam, out nint plResult);
    }

    /// <summary>
    /// Methods that are never called are declared without parameters only to hold their vtable
    /// slots. Only BindToObject, CreateViewObject and GetUIObjectOf are called, so the order must
    /// not change.
    /// </summary>
    [ComImport, Guid("000214E6-0000-0000-C000-000000000046"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellFolder
    {
        [PreserveSig] int ParseDisplayName();
        [PreserveSig] int EnumObjects();
        [PreserveSig] int BindToObject(nint pidl, nint pbc, ref Guid riid, out nint ppv);
        [PreserveSig] int BindToStorage();
        [PreserveSig] int CompareIDs();
        [PreserveSig] int CreateViewObject(nint hwndOwner, ref Guid riid, out nint ppv);
        [PreserveSig] int GetAttributesOf();
        [PreserveSig] int GetUIObjectOf(nint hwndOwner, uint cidl,
            [MarshalAs(UnmanagedType.LPArray)] nint[] apidl, ref Guid riid, nint rgfReserved, out nint ppv);
        [PreserveSig] int GetDisplayNameOf();
        [PreserveSig] int SetNameOf();
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHParseDisplayName(
        string pszName, nint pbc, out nint ppidl, uint sfgaoIn, out uint psfgaoOut);

    [DllImport("shell32.dll")]
    private static extern int SHBindToParent(nint pidl, ref Guid riid, out nint ppv, out nint ppidlLast);

    [DllImport("shell32.dll")]
    private static extern int SHGetDesktopFolder(out IShellFolder ppshf);

    [DllImport("user32.dll")] private static extern nint CreatePopupMenu();
    [DllImport("user32.dll")] private static extern bool DestroyMenu(nint hMenu);
    [DllImport("user32.dll")] private static extern uint TrackPopupMenuEx(
        nint hMenu, uint uFlags, int x, int y, nint hwnd, nint lptpm);

    /// <summary>
    /// Menu item IDs handed to QueryContextMenu start at 1 so that 0 can mean "nothing chosen".
    /// </summary>
    private const int CmdFirst = 1, CmdLast = 0x7FFF;
    private const uint CMF_NORMAL = 0x00000000;
    private const uint CMF_EXPLORE = 0x00000004;
    private const uint CMF_EXTENDEDVERBS = 0x00000100;
    private const uint TPM_RETURNCMD = 0x0100;
    private const uint TPM_RIGHTBUTTON = 0x0002;
    private const int WM_INITMENUPOPUP = 0x0117;
    private const int WM_DRAWITEM = 0x002B;
    private const int WM_MEASUREITEM = 0x002C;
    private const int WM_MENUCHAR = 0x0120;
}
