/*
 * Declares the COM interfaces and the PROPVARIANT layout through which the program reaches Windows
 * Portable Devices. The manager lists device ids with their name, description and maker, and
 * IPortableDevice opens one id and passes commands to it. IPortableDeviceValues carries each
 * command's parameters and results, and IPortableDevicePropVariantCollection carries the list of
 * PTP parameters inside them. Methods marked [PreserveSig] return the HRESULT as an int for the
 * caller to test; on the others the runtime turns a failing HRESULT into a COMException.
 */
using System;
using System.Runtime.InteropServices;

namespace LicznikMigawki
{
    // Interfejsy COM z PortableDeviceApi.h, w kolejności ich miejsc w tablicy metod. Miejsca, których
    // program nie woła, a stoją przed wołanymi, są zadeklarowane bez parametrów; te po ostatnim
    // wołanym są pominięte.

    [ComImport, Guid("a1567595-4c2f-4574-a6fa-ecef917b9a40"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IPortableDeviceManager
    {
        /// <summary>
        /// With ids set to IntPtr.Zero only the device count is written; given a buffer of count
        /// pointers, each slot receives a newly allocated id string and count comes back as the
        /// number written.
        /// </summary>
        [PreserveSig] int GetDevices(IntPtr ids, ref uint count);
        void RefreshDeviceList();
        /// <summary>
        /// The three text getters share one pattern: a zero buf returns the needed size in
        /// characters, terminating zero included, and a second call fills a buffer of that size.
        /// </summary>
        [PreserveSig] int GetDeviceFriendlyName([MarshalAs(UnmanagedType.LPWStr)] string id, IntPtr buf, ref uint size);
        [PreserveSig] int GetDeviceDescription([MarshalAs(UnmanagedType.LPWStr)] string id, IntPtr buf, ref uint size);
        [PreserveSig] int GetDeviceManufacturer([MarshalAs(UnmanagedType.LPWStr)] string id, IntPtr buf, ref uint size);
    }

    [ComImport, Guid("625e2df8-6392-4cf0-9ad1-3cfa5f17775c"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IPortableDevice
    {
        [PreserveSig] int Open([MarshalAs(UnmanagedType.LPWStr)] string id, IPortableDeviceValues clientInfo);
        [PreserveSig] int SendCommand(uint flags, IPortableDeviceValues parameters, out IPortableDeviceValues results);
        void Content();
        void Capabilities();
        void Cancel();
        void Close();
    }

    [ComImport, Guid("6848f6f2-3155-4f86-b6f5-263eeeab3143"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IPortableDeviceValues
    {
        void GetCount();
        void GetAt();
        void SetValue();
        void GetValue();
        void SetStringValue(ref PropertyKey key, [MarshalAs(UnmanagedType.LPWStr)] string value);
        /// <summary>
        /// The string comes back in memory from the COM task allocator, so the caller reads it and
        /// then frees it with Marshal.FreeCoTaskMem; the buffer from GetBufferValue is handled the
        /// same way.
        /// </summary>
        [PreserveSig] int GetStringValue(ref PropertyKey key, out IntPtr value);
        void SetUnsignedIntegerValue(ref PropertyKey key, uint value);
        [PreserveSig] int GetUnsignedIntegerValue(ref PropertyKey key, out uint value);
        void SetSignedIntegerValue();
        void GetSignedIntegerValue();
        void SetUnsignedLargeIntegerValue(ref PropertyKey key, ulong value);
        void GetUnsignedLargeIntegerValue(ref PropertyKey key, out ulong value);
        void SetSignedLargeIntegerValue();
        void GetSignedLargeIntegerValue();
        void SetFloatValue();
        void GetFloatValue();
        void SetErrorValue();
        [PreserveSig] int GetErrorValue(ref PropertyKey key, out int value);
        void SetKeyValue();
        void GetKeyValue();
        void SetBoolValue();
        void GetBoolValue();
        void SetIUnknownValue();
        void GetIUnknownValue();
        void SetGuidValue(ref PropertyKey key, ref Guid value);
        void GetGuidValue();
        /// <summary>
        /// LPArray passes a pointer to the first element, so size alone decides how many bytes are
        /// taken.
        /// </summary>
        void SetBufferValue(ref PropertyKey key, [MarshalAs(UnmanagedType.LPArray)] byte[] value, uint size);
        [PreserveSig] int GetBufferValue(ref PropertyKey key, out IntPtr value, out uint size);
        void SetIPortableDeviceValuesValue();
        void GetIPortableDeviceValuesValue();
        void SetIPortableDevicePropVariantCollectionValue(ref PropertyKey key, IPortableDevicePropVariantCollection value);
        [PreserveSig] int GetIPortableDevicePropVariantCollectionValue(ref PropertyKey key, out IPortableDevicePropVariantCollection value);
    }

    [ComImport, Guid("89b2e422-4f1b-4316-bcef-a44afea83eb3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IPortableDevicePropVariantCollection
    {
        void GetCount(ref uint count);
        [PreserveSig] int GetAt(uint index, ref PropVariant value);
        void Add(ref PropVariant value);
    }

    /// PROPVARIANT: typ, trzy słowa zarezerwowane, potem wartość; p2 dopełnia do rozmiaru
    /// natywnego (16 B na 32 bitach, 24 B na 64).
    [StructLayout(LayoutKind.Sequential)]
    internal struct PropVariant
    {
        /// <summary>
        /// A VT_UI4 value (vt 19) lies in the first four bytes after the reserved words, which is
        /// the low half of p on a little-endian machine.
        /// </summary>
        public ushort vt, r1, r2, r3;
        public IntPtr p, p2;
    }
}
