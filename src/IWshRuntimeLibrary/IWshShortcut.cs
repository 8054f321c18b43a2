/*
 * Declares the COM interface of a Windows Script Host shortcut so managed code can read and set a
 * shortcut's target, arguments, description, icon and relative path, then persist them with Save.
 * Each member is bound by its DispId, and strings cross the boundary as BSTRs.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace IWshRuntimeLibrary
{
    /// <summary>
    /// ComImport with this Guid binds the interface to the existing COM type. TypeIdentifier marks
    /// it as an embedded interop type, so it is matched by identity rather than by assembly.
    /// DefaultMember makes FullName the default property.
    /// </summary>
    [Guid("F935DC23-1CF0-11D0-ADB9-00C04FD58A0B")]
    [TypeIdentifier]
    [DefaultMember("FullName")]
    [ComImport]
    public interface IWshShortcut
    {
        /// <summary>
        /// FullName has only a getter.
        /// </summary>
        [DispId(0)]
        string FullName { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(0)] [return: MarshalAs(UnmanagedType.BStr)] get; }

        [DispId(1000)]
        string Arguments { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(1000)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall)] [DispId(1000)] [param: In] [param: MarshalAs(UnmanagedType.BStr)] set; }

        [DispId(1001)]
        string Description { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(1001)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall)] [DispId(1001)] [param: In] [param: MarshalAs(UnmanagedType.BStr)] set; }

        [DispId(1003)]
        string IconLocation { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(1003)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall)] [DispId(1003)] [param: In] [param: MarshalAs(UnmanagedType.BStr)] set; }

        /// <summary>
        /// RelativePath declares only a setter, so it can be written but not read through this
        /// interface.
        /// </summary>
        [DispId(1004)]
        string RelativePath { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(1004)] [param: In] [param: MarshalAs(UnmanagedType.BStr)] set; }

        [DispId(1005)]
        string TargetPath { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(1005)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall)] [DispId(1005)] [param: In] [param: MarshalAs(UnmanagedType.BStr)] set; }

        /// <summary>
        /// InternalCall leaves the work to the runtime's COM dispatch. Changes made through the
        /// setters are written out only when Save is called.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(2001)]
        void Save();
    }
}
