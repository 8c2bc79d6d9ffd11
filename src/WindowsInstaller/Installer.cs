/*
 * COM interop declarations for the Windows Installer automation object. They expose its Products
 * property as a StringList that can be enumerated from .NET. TypeIdentifier marks them as embedded
 * equivalent types.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Reflection;

namespace WindowsInstaller {
    [ComImport]
    [Guid("000C1090-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [TypeIdentifier]
    public interface Installer {
        /// <summary>
        /// Dispatched by DispId 35, and the returned interface is marshalled as StringList.
        /// </summary>
        StringList Products
        {
            [MethodImpl(MethodImplOptions.PreserveSig)]
            [DispId(35)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
    }

    [ComImport]
    [Guid("000C1095-0000-0000-C000-000000000046")]
    [DefaultMember("Item")]
    [TypeIdentifier]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface StringList : System.Collections.IEnumerable {
        /// <summary>
        /// DispId -4 is the standard IDispatch new-enum member, and the custom marshaler turns its
        /// IEnumVARIANT into a .NET IEnumerator so foreach works.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        [DispId(-4)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        new System.Collections.IEnumerator GetEnumerator();
    }
}
