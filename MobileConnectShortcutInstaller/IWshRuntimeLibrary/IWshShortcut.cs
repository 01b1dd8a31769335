using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace IWshRuntimeLibrary
{
    /// <summary>
    /// Only the members this program calls are declared. The interface is dual, so calls go by
    /// vtable slot: the _VtblGap members hold the slots of the members left out (Arguments,
    /// Description, Hotkey, IconLocation and RelativePath before TargetPath; WindowStyle,
    /// WorkingDirectory and Load before Save).
    /// </summary>
    [DefaultMember("FullName")]
    [ComImport]
    [Guid("F935DC23-1CF0-11D0-ADB9-00C04FD58A0B")]
    [TypeIdentifier]
    public interface IWshShortcut
    {
        [DispId(0)]
        string FullName { [MethodImpl(MethodImplOptions.InternalCall), DispId(0)] [return: MarshalAs(UnmanagedType.BStr)] get; }
        void _VtblGap1_9();
        [DispId(1005)]
        string TargetPath { [MethodImpl(MethodImplOptions.InternalCall), DispId(1005)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall), DispId(1005)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }

        void _VtblGap2_5();

        /// <summary>
        /// Save has no parameters here and writes the shortcut to the path given to CreateShortcut.
        /// </summary>
        [DispId(2001)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        void Save();
    }

}
