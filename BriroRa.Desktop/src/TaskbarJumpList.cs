/*
 * Publishes the app's taskbar jump list on Windows by calling the shell's COM objects directly.
 * PublishAsync checks the platform, then runs Publish on a dedicated single-threaded-apartment
 * thread and returns a task that completes once that thread finishes. Shell, cast and argument
 * errors are recorded on that thread rather than passed back to the caller. Publish opens a list,
 * adds one shell link per task that relaunches the running executable with the task's arguments
 * and title, commits the list, and last drops a removed file from the recent destinations.
 */
using System.Runtime.InteropServices;

namespace BriroRa.Desktop;

/// <summary>The entries of the taskbar jump list: each opens its launch request in the running app.</summary>
internal sealed record JumpListContent(IReadOnlyList<(string Title, LaunchRequest Request)> Tasks);

/// <summary>
/// Publishes the Windows taskbar jump list through the shell's destination list; other systems
/// have none. A file that was removed is also taken off the list's recent entries.
/// </summary>
internal static class TaskbarJumpList
{
    /// <summary>
    /// Shell, cast and argument errors are caught and recorded on the worker thread, so they never
    /// fault the returned task. On other systems, or when the process path is unknown, the task is
    /// already complete and nothing is published.
    /// </summary>
    public static Task PublishAsync(JumpListContent content, string? removedFile)
    {
        if (!OperatingSystem.IsWindows() || Environment.ProcessPath is not { } program) return Task.CompletedTask;
        var done = new TaskCompletionSource();
        // The shell's list objects are apartment-threaded, so they run on a thread of their own.
        var thread = new Thread(() =>
        {
            try { Publish(content, removedFile, program); }
            catch (Exception ex) when (ex is COMException or InvalidCastException or ArgumentException) { Diagnostics.Record("jump-list", ex); }
            done.SetResult();
        }) { IsBackground = true };
        // This must be set before Start, because a started thread's apartment can no longer be
        // changed. The thread is a background thread, so a stalled shell call does not hold the
        // process open at exit.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return done.Task;
    }

    static void Publish(JumpListContent content, string? removedFile, string program)
    {
        // Constructing the ComImport class creates the shell's destination list from its class id,
        // and the cast queries that object for ICustomDestinationList.
        var list = (ICustomDestinationList)new DestinationList();
        var arrayId = typeof(IObjectArray).GUID;
        // BeginList opens the list that AddUserTasks and CommitList later fill and close. arrayId
        // names the interface for the array of entries the user removed. That array and the slot
        // count are both discarded.
        list.BeginList(out _, ref arrayId, out _);
        var tasks = (IObjectCollection)new EnumerableObjectCollection();
        foreach (var (title, request) in content.Tasks)
        {
            // Each task is a shortcut to this same executable, so choosing it starts the program
            // with the request's arguments and shows the executable's first icon.
            var link = (IShellLinkW)new ShellLink();
            link.SetPath(program);
            link.SetArguments(request.Arguments);
            link.SetIconLocation(program, 0);
            // The title goes through the link's property store under titleKey. The variant carries
            // a CoTaskMem copy of the string, and Commit saves the property onto the link before
            // the link is added to the collection.
            var titleKey = new PropertyKey { Format = new Guid("F29F85E0-4FF9-1068-AB91-08002B27B3D9"), Id = 2 };
            var value = new PropVariant { Type = 31, Value = Marshal.StringToCoTaskMemUni(title) };
            try { var store = (IPropertyStore)link; store.SetValue(ref titleKey, ref value); store.Commit(); }
            finally { Marshal.FreeCoTaskMem(value.Value); }
            tasks.AddObject(link);
        }
        // The filled collection is passed through its IObjectArray interface, which the cast
        // obtains by QueryInterface on the same object.
        list.AddUserTasks((IObjectArray)tasks);
        list.CommitList();
        // Last, so a file the shell no longer lists cannot keep the new list from going out.
        if (removedFile is not null && SHCreateItemFromParsingName(removedFile, IntPtr.Zero, typeof(IShellItem).GUID, out var item) == 0)
            ((IApplicationDestinations)new ApplicationDestinations()).RemoveDestination(item);
    }

    /// <summary>
    /// This returns an HRESULT, and only a zero result lets Publish use item. LPStruct passes the
    /// interface id by reference, as the function expects.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern int SHCreateItemFromParsingName(string path, IntPtr context, [MarshalAs(UnmanagedType.LPStruct)] Guid id, [MarshalAs(UnmanagedType.Interface)] out object item);

    /// <summary>
    /// This mirrors PROPERTYKEY: a format id followed by a property id.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] struct PropertyKey { public Guid Format; public uint Id; }
    /// <summary>
    /// This mirrors the head of PROPVARIANT: the variant type sits at offset 0, the string pointer
    /// at offset 8, and the struct is padded to 24 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 24)] struct PropVariant { [FieldOffset(0)] public ushort Type; [FieldOffset(8)] public IntPtr Value; }

    /// <summary>
    /// These are the shell objects' class ids; constructing one of these classes creates the
    /// matching COM object.
    /// </summary>
    [ComImport, Guid("77f10cf0-3db5-4966-b520-b7c54fd35ed6")] class DestinationList { }
    [ComImport, Guid("86c14003-4d6b-4ef3-a7b4-0506663b2e68")] class ApplicationDestinations { }
    [ComImport, Guid("2d3468c1-36a7-43b6-ac24-d3f02fd9607a")] class EnumerableObjectCollection { }
    [ComImport, Guid("00021401-0000-0000-C000-000000000046")] class ShellLink { }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe")] interface IShellItem { }

    /// <summary>
    /// COM calls go by vtable slot, so methods are declared in vtable order. Methods this code
    /// never calls are kept so that later slots stay aligned.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("6332debf-87b5-4670-90c0-5e57b408a49e")]
    interface ICustomDestinationList
    {
        void SetAppID([MarshalAs(UnmanagedType.LPWStr)] string id);
        void BeginList(out uint minSlots, ref Guid id, [MarshalAs(UnmanagedType.Interface)] out object removed);
        void AppendCategory([MarshalAs(UnmanagedType.LPWStr)] string category, IObjectArray items);
        void AppendKnownCategory(int category);
        void AddUserTasks(IObjectArray tasks);
        void CommitList();
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("12337d35-94c6-48a0-bce7-6a9c69d4d600")]
    interface IApplicationDestinations
    {
        void SetAppID([MarshalAs(UnmanagedType.LPWStr)] string id);
        void RemoveDestination([MarshalAs(UnmanagedType.IUnknown)] object item);
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("92ca9dcd-5622-4bba-a805-5e9f541bd8c9")]
    interface IObjectArray
    {
        void GetCount(out uint count);
        void GetAt(uint index, ref Guid id, [MarshalAs(UnmanagedType.Interface)] out object item);
    }

    /// <summary>
    /// COM interop does not carry slots over from a base interface, so IObjectArray's two methods
    /// are repeated here ahead of AddObject.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("5632b1a4-e38a-400a-928a-d4cd63230295")]
    interface IObjectCollection
    {
        void GetCount(out uint count);
        void GetAt(uint index, ref Guid id, [MarshalAs(UnmanagedType.Interface)] out object item);
        void AddObject([MarshalAs(UnmanagedType.IUnknown)] object item);
    }

    /// <summary>
    /// Only SetPath, SetArguments and SetIconLocation are called. The other methods hold their
    /// vtable positions, with IntPtr standing for buffers that are never read.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("000214F9-0000-0000-C000-000000000046")]
    interface IShellLinkW
    {
        void GetPath(IntPtr file, int size, IntPtr data, uint flags);
        void GetIDList(out IntPtr list);
        void SetIDList(IntPtr list);
        void GetDescription(IntPtr name, int size);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetWorkingDirectory(IntPtr directory, int size);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string directory);
        void GetArguments(IntPtr arguments, int size);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string arguments);
        void GetHotkey(out short hotkey);
        void SetHotkey(short hotkey);
        void GetShowCmd(out int command);
        void SetShowCmd(int command);
        void GetIconLocation(IntPtr path, int size, out int index);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string path, int index);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, uint reserved);
        void Resolve(IntPtr window, uint flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("886d8eeb-8cf2-4446-8d02-cdba1dbdcf99")]
    interface IPropertyStore
    {
        void GetCount(out uint count);
        void GetAt(uint index, out PropertyKey key);
        void GetValue(ref PropertyKey key, out PropVariant value);
        void SetValue(ref PropertyKey key, ref PropVariant value);
        void Commit();
    }
}
