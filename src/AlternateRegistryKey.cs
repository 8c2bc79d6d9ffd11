/*
 * Opens Windows registry keys through direct advapi32 calls and reads their subkey names, value
 * names, counts and typed values. GetAlternateRegistryKey turns a text path with a short or full
 * hive name into a hive and subpath. The private constructor then opens that path with
 * RegOpenKeyEx, in the registry view that matches the process's pointer size. OpenSubKey opens
 * child keys relative to an already open key's handle. Each instance owns a RegistryHandle that
 * closes the key on Dispose or Close, and the reading members refuse a closed handle. Value reads
 * first query type and size, then read again into storage chosen by that type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.Runtime.ConstrainedExecution;
using System.Diagnostics;
using System.ComponentModel;
using Microsoft.Win32.SafeHandles;
using System.Security;

namespace Garletor.Tools.TaskRunner
{
    /// <summary>
    /// Holds one open key handle plus a display name built from the base key and the subkey path.
    /// Instances come from GetAlternateRegistryKey, the internal hive constructors, or OpenSubKey.
    /// </summary>
    public class AlternateRegistryKey : IDisposable
    {
        /// <summary>
        /// Capacity in characters of the name buffers used when enumerating subkeys and values; it
        /// is also passed to the API as the buffer length.
        /// </summary>
        private const int MaxNameLength = 256;

        /// <summary>
        /// Wraps a raw HKEY so that disposing the owning key closes it through RegCloseKey; zero
        /// and minus one count as invalid handles.
        /// </summary>
        private class RegistryHandle : SafeHandleZeroOrMinusOneIsInvalid
        {
            internal RegistryHandle()
                : base(true)
            {
                // Intentionally empty.
            }

            /// <summary>
            /// The key constructor calls this with ownsHandle true, so the key returned by
            /// RegOpenKeyEx is closed when this handle is released.
            /// </summary>
            internal RegistryHandle(IntPtr preexistingHandle, bool ownsHandle)
                : base(ownsHandle)
            {
                SetHandle(preexistingHandle);
            }

            [ReliabilityContract(Consistency.WillNotCorruptState, Cer.MayFail)]
            protected override bool ReleaseHandle()
            {
                // Reports failure when there is nothing to close or RegCloseKey returns a non-zero
                // error code; the stored handle is cleared only on success.
                if (handle == IntPtr.Zero)
                    return false;

                const int errorSuccess = 0;
                if (RegCloseKey(handle) != errorSuccess)
                    return false;
                handle = IntPtr.Zero;
                return true;
            }

            [DllImport("advapi32.dll")]
            [ReliabilityContract(Consistency.WillNotCorruptState, Cer.MayFail)]
            [SuppressUnmanagedCodeSecurity]
            private static extern int RegCloseKey(IntPtr key);
        }

        /// <summary>
        /// Flags OR-ed into the access mask to choose the 64-bit or 32-bit registry view.
        /// </summary>
        private enum RegWow64Options : uint
        {
            None = 0,
            Access64BitRegistry = 0x0100,
            Access32BitRegistry = 0x0200
        }

        /// <summary>
        /// Message templates; {0} receives registryKeyName, sometimes with a value name appended,
        /// or the path shown in an error.
        /// </summary>
        const string REPORT_NO_KEY = "Zero is not a valid HKEY.";
        const string REPORT_BLANK_KEYNAME = "Registry key name cannot be blank.";
        const string REPORT_CANT_OPEN_KEY = "Unable to open registry key {0}.";
        const string REPORT_CANT_ENUM_SUBKEYS = "Unable to enumerate subkeys of registry key {0}.";
        const string REPORT_CANT_ENUM_VALUES = "Unable to enumerate values of registry key {0}.";
        const string REPORT_KEY_DELETED = "Tried to use a registry key or value, {0}, that has been marked for deletion.";
        const string REPORT_NO_SUCH_VALUE = "The registry key or value, {0}, does not exist.";
        const string REPORT_DISPOSED = "The registry key, {0}, is closed.";

        const string NULLPATH = "Registry path cannot be null.";
        const string INVALIDPATH = "Registry path '{0}' is not valid.";
        const string NOSUCHPATH = "Registry path '{0}' does not exist.";
        /// <summary>
        /// Maps each hive to its predefined HKEY constant, which RegOpenKeyEx accepts as a base
        /// key. It stays empty until InitMap runs.
        /// </summary>
        private static readonly IDictionary<RegistryHive, uint> hiveHKeyMap = new Dictionary<RegistryHive, uint>();

        /// <summary>
        /// Owned handle for the open key; the reading members check IsClosed on it before any API
        /// call.
        /// </summary>
        private readonly RegistryHandle handle;
        /// <summary>
        /// Display text such as "0x80000002\SOFTWARE\X", used in exception messages and in
        /// ToString.
        /// </summary>
        private string registryKeyName;

        /// <summary>
        /// Maps the framework's full hive names, such as Registry.LocalMachine.Name, to hive values
        /// so a text path can be resolved. InitMap fills it.
        /// </summary>
        private static readonly IDictionary<string, RegistryHive> hiveNameEnumMap = new Dictionary<string, RegistryHive>();

        /// <summary>
        /// Opens a subkey below a base key with the given access mask. The base is passed as a
        /// 32-bit number, so either a predefined hive constant or an open key's handle value can
        /// serve.
        /// </summary>
        [DllImport("advapi32.dll")]
        private static extern int RegOpenKeyEx(UInt32 key, string subkey, UInt32 options, UInt32 SAM, out IntPtr result);
        
        /// <summary>
        /// The first of three overloads of one entry point. This one passes no buffer to learn the
        /// type and byte size, the next writes straight into an int for DWORD values, and the last
        /// fills a byte array sized from the first call.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern Int32 RegQueryValueEx(IntPtr key, string valueName, IntPtr reserved, ref RegistryValueKind type, IntPtr zero, ref int dataBytes);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern Int32 RegQueryValueEx(IntPtr key, string valueName, IntPtr reserved, ref RegistryValueKind type, ref int data, ref int dataBytes);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern Int32 RegQueryValueEx(IntPtr key, string valueName, IntPtr reserved, ref RegistryValueKind type, byte[] data, ref int dataBytes);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern Int32 RegEnumKey(IntPtr key, int index, StringBuilder nameBuffer, int bufferLength);

        /// <summary>
        /// The data pointers are passed as zero, so only the name and type of each value are
        /// fetched.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern Int32 RegEnumValue(IntPtr key, Int32 index, StringBuilder nameBuffer, ref Int32 nameLength, IntPtr reserved, ref RegistryValueKind type, IntPtr data, IntPtr dataLength);

        /// <summary>
        /// Both maps are filled together, so checking one is enough to make repeat calls do
        /// nothing. Without this check, the second round of Add calls would throw on duplicate
        /// keys.
        /// </summary>
        private static void InitMap()
        {
            if (hiveHKeyMap.Count != 0)
                return;

            hiveHKeyMap.Add(RegistryHive.ClassesRoot,       0x80000000);
            hiveHKeyMap.Add(RegistryHive.CurrentConfig,     0x80000005);
            hiveHKeyMap.Add(RegistryHive.CurrentUser,       0x80000001);
            hiveHKeyMap.Add(RegistryHive.DynData,           0x80000006);
            hiveHKeyMap.Add(RegistryHive.LocalMachine,      0x80000002);
            hiveHKeyMap.Add(RegistryHive.PerformanceData,   0x80000004);
            hiveHKeyMap.Add(RegistryHive.Users,             0x80000003);

            hiveNameEnumMap.Add(Registry.ClassesRoot.Name, RegistryHive.ClassesRoot);
            hiveNameEnumMap.Add(Registry.CurrentConfig.Name, RegistryHive.CurrentConfig);
            hiveNameEnumMap.Add(Registry.CurrentUser.Name, RegistryHive.CurrentUser);
            hiveNameEnumMap.Add(Registry.DynData.Name, RegistryHive.DynData);
            hiveNameEnumMap.Add(Registry.LocalMachine.Name, RegistryHive.LocalMachine);
            hiveNameEnumMap.Add(Registry.PerformanceData.Name, RegistryHive.PerformanceData);
            hiveNameEnumMap.Add(Registry.Users.Name, RegistryHive.Users);
        }

        internal AlternateRegistryKey(RegistryHive root, string keyName) : this(root, keyName, false)
        {
            // Intentionally empty
        }

        /// <summary>
        /// Turns the hive into its HKEY number through hiveHKeyMap. Until InitMap has run, this
        /// lookup throws KeyNotFoundException.
        /// </summary>
        internal AlternateRegistryKey(RegistryHive root, string keyName, bool writable) : this(hiveHKeyMap[root], keyName, writable)
        {
            // Intentionally empty
        }

        /// <summary>
        /// Replaces a leading abbreviation with the framework's full hive name, ignoring case, so
        /// "hklm\Software" becomes "HKEY_LOCAL_MACHINE\Software". HKCU is handled before HKU; once
        /// a path starts with "HKEY_", the HKU pattern no longer matches. Only the first characters
        /// are tested, so "HKLMX" becomes "HKEY_LOCAL_MACHINEX", which the later map lookup
        /// rejects.
        /// </summary>
        private static string ExpandRootNames(string path)
        {
            path = Regex.Replace( path, @"^HKCR", Registry.ClassesRoot.Name, RegexOptions.IgnoreCase);
            path = Regex.Replace( path, @"^HKCC", Registry.CurrentConfig.Name, RegexOptions.IgnoreCase);
            path = Regex.Replace( path, @"^HKCU", Registry.CurrentUser.Name, RegexOptions.IgnoreCase);
            path = Regex.Replace( path, @"^HKDD", Registry.DynData.Name, RegexOptions.IgnoreCase);
            path = Regex.Replace( path, @"^HKLM", Registry.LocalMachine.Name, RegexOptions.IgnoreCase);
            path = Regex.Replace( path, @"^HKPD", Registry.PerformanceData.Name, RegexOptions.IgnoreCase);
            path = Regex.Replace( path, @"^HKU", Registry.Users.Name, RegexOptions.IgnoreCase);

            return path;
        }

        /// <summary>
        /// Resolves a text path to an open read-only key, or returns null when the key does not
        /// exist or is marked for deletion. For example, "hkcu\Software\App" expands and uppercases
        /// to "HKEY_CURRENT_USER\SOFTWARE\APP". The root before the first backslash selects
        /// CurrentUser, and "SOFTWARE\APP" is opened below it.
        /// </summary>
        public static AlternateRegistryKey GetAlternateRegistryKey(string path)
        {
            // Has to come before the map lookups below and in the hive constructors.
            InitMap();

            // Uppercasing lets the root match the uppercase framework hive names that serve as map
            // keys.
            path = ExpandRootNames(path).ToUpperInvariant();

            string root = path.Contains("\\") ? path.Substring(0, path.IndexOf("\\")) : path;

            // A root that is not a known hive name throws KeyNotFoundException here, outside the
            // try below, so it never becomes null.
            RegistryHive hive = hiveNameEnumMap[root];

            // With no backslash the subkey is blank, so "HKLM" opens the hive itself.
            string subPath = path.Contains("\\") ? path.Substring(path.IndexOf("\\") + 1) : "";

            try
            {
                return new AlternateRegistryKey(hive, subPath);
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                // ERROR_FILE_NOT_FOUND or ERROR_KEY_DELETED
                if (ex.NativeErrorCode == 2 ||
                    ex.NativeErrorCode == 1018)
                    return null;
                else
                    throw;
            }
        }
        
        /// <summary>
        /// Opens keyName below baseKey with read access, adding write access on request. A non-zero
        /// result from RegOpenKeyEx becomes a Win32Exception carrying that code, which
        /// GetAlternateRegistryKey inspects.
        /// </summary>
        private AlternateRegistryKey(uint baseKey, string keyName, bool writable  )
        {
            const uint KEY_READ           = 0x20019;
            const uint KEY_WRITE          = 0x20006;
            if (keyName == null)
                throw new ArgumentNullException("keyName");
            // A blank name is refused below an opened key; below a hive it opens the hive itself.
            if (keyName == "" && baseKey < 0x80000000)
                throw new ArgumentException(REPORT_BLANK_KEYNAME, "keyName");
            // A zero base key is refused before any API call.
            if (baseKey == 0)
                throw new ArgumentException(REPORT_NO_KEY, "baseKey");

            // KEY_READ alone gives a read-only key. With writable set, 0x20019 | 0x20006 =
            // 0x2001F, and a 64-bit process then adds 0x0100 to make 0x2011F.
            uint sam = KEY_READ;
            if (writable)
                sam |= KEY_WRITE;
            // Define whether to access 32-bit or 64-bit registry key
            if (IntPtr.Size * 8 == 32)
                sam |= (uint)RegWow64Options.Access32BitRegistry;
            else
                sam |= (uint)RegWow64Options.Access64BitRegistry;

            IntPtr result;
            int error = RegOpenKeyEx(baseKey, keyName, 0, sam, out result);
            if (error != 0)
                throw new Win32Exception(error, String.Format(REPORT_CANT_OPEN_KEY,
                    baseKey.ToString() + "\\" + keyName));
            handle = new RegistryHandle(result, true);
            // Records the base in hex followed by the subkey; for example, base 0x80000002 with
            // "SOFTWARE\X" gives "0x80000002\SOFTWARE\X".
            registryKeyName = String.Format("0x{0:X}\\{1}", baseKey, keyName);
        }

        internal AlternateRegistryKey OpenSubKey(string keyName)
        {
            return OpenSubKey(keyName, false);
        }

        /// <summary>
        /// Opens keyName relative to this key by passing this key's own handle value as the base.
        /// The child gets its own RegistryHandle, disposed separately from this one. A blank name
        /// is refused when that handle value is below 0x80000000.
        /// </summary>
        internal AlternateRegistryKey OpenSubKey(string keyName, bool writable)
        {
            return new AlternateRegistryKey( (uint) handle.DangerousGetHandle().ToInt32(), keyName, writable);
        }

        /// <summary>
        /// Same as Dispose; afterwards the reading members throw ObjectDisposedException.
        /// </summary>
        internal void Close()
        {
            Dispose();
        }

        /// <summary>
        /// Returns subkey names in enumeration index order; a key with no subkeys gives an empty
        /// array. Any error code other than ERROR_NO_MORE_ITEMS, a deleted key included, becomes a
        /// Win32Exception.
        /// </summary>
        internal string[] GetSubKeyNames()
        {
            if (handle.IsClosed)
                throw new ObjectDisposedException(REPORT_DISPOSED);

            StringBuilder name = new StringBuilder(MaxNameLength);
            List<string> names = new List<string>();
            int result;
            int index = 0;
            // Count up to find out when RegEnumKey returns non-zero
            // A linear search of subkeys is unavoidable since there is no API
            // that allows for random access of a collection of subkeys.
            while (true)
            {
                result = RegEnumKey( handle.DangerousGetHandle(), index, name, name.Capacity);
                if (result == 0) // ERROR_SUCCESS
                {
                    names.Add(name.ToString());
                    // Clearing the builder keeps its capacity, so every call reuses the same
                    // buffer with MaxNameLength as the length passed.
                    name.Length = 0;
                }
                else
                    if (result == 259) // ERROR_NO_MORE_ITEMS
                    break;
                else
                        throw new Win32Exception(result, String.Format(REPORT_CANT_ENUM_SUBKEYS, registryKeyName));

                index++;
            }

            return names.ToArray();
        }
        /// <summary>
        /// Lists value names in index order. An ERROR_MORE_DATA result still adds a name from the
        /// buffer's contents. A deleted key raises IOException rather than Win32Exception.
        /// </summary>
        internal string[] GetValueNames()
        {
            if (handle.IsClosed)
                throw new ObjectDisposedException(REPORT_DISPOSED);
            int result;
            List<string> names = new List<string>();
            int index = 0;
            while (true) 
            {
                StringBuilder name = new StringBuilder(MaxNameLength);
                // The length is passed in as the buffer size and comes back as the name length, so
                // it is reset for each index.
                int length = name.Capacity;
                RegistryValueKind type = RegistryValueKind.Unknown;

                result = RegEnumValue(handle.DangerousGetHandle(), index, name, ref length, IntPtr.Zero, ref type,
                    IntPtr.Zero, IntPtr.Zero);

                if (result == 0 ||  // ERROR_SUCCESS
                    result == 234)  // ERROR_MORE_DATA
                {
                    names.Add(name.ToString());
                }
                else if (result == 259) // ERROR_NO_MORE_ITEMS
                    break;
                else if (result == 1018) // ERROR_KEY_DELETED
                    throw new IOException(String.Format(REPORT_KEY_DELETED, registryKeyName));
                else
                    throw new Win32Exception(result, String.Format(REPORT_CANT_ENUM_VALUES, registryKeyName));

                index++;
            }

            return names.ToArray();
        }

        /// <summary>
        /// Shows the display name and the raw handle value in hex, for example "0x80000002\SOFTWARE
        /// [0x1A4]".
        /// </summary>
        public override string ToString()
        {
            return String.Format("{0} [0x{1:X}]", registryKeyName, handle.DangerousGetHandle().ToInt32());
        }

        /// <summary>
        /// Both shorter overloads pass DoNotExpandEnvironmentNames, so an expandable string comes
        /// back with its %VAR% references intact.
        /// </summary>
        internal object GetValue(string valueName)
        {
            return GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        }

        internal object GetValue(string valueName, object defaultValue)
        {
            return GetValue(valueName, defaultValue, RegistryValueOptions.DoNotExpandEnvironmentNames);
        }

        /// <summary>
        /// Reads in two steps: a first query with no buffer returns the type and byte size, then a
        /// second read is chosen by that type. A missing value or a deleted key yields
        /// defaultValue, and an error from the second read throws Win32Exception.
        /// </summary>
        internal object GetValue(string valueName, object defaultValue, RegistryValueOptions options)
        {
            if (valueName == null)
                throw new ArgumentNullException("valueName");
            if (handle.IsClosed)
                throw new ObjectDisposedException(REPORT_DISPOSED);

            RegistryValueKind valueKind = RegistryValueKind.Unknown;
            int dataLength = 0;

            int result = RegQueryValueEx( handle.DangerousGetHandle(), valueName, IntPtr.Zero, ref valueKind, IntPtr.Zero, ref dataLength);

            if (result == 2 ||     // ERROR_FILE_NOT_FOUND
                result == 1018)    // ERROR_KEY_DELETED
                return defaultValue;

            if (result != 234 &&   // ERROR_MORE_DATA
                result != 0)       // ERROR_SUCCESS
                    throw new Win32Exception(result);

            object returnValue = null;

            byte[] data;
            // Even if RegQueryValueEx returned ERROR_MORE_DATA, we still need to call
            // it again passing the buffer.
            if (valueKind == RegistryValueKind.String)
            {
                result = GetBinaryValue(valueName, valueKind, out data, dataLength);
                returnValue = DecodeString(data);
            }
            else if (valueKind == RegistryValueKind.ExpandString)
            {
                result = GetBinaryValue(valueName, valueKind, out data, dataLength);
                returnValue = DecodeString(data);
                // Expansion happens only when the caller leaves out DoNotExpandEnvironmentNames;
                // with options None, "%TEMP%\x" is returned with TEMP's value substituted.
                if ((options & RegistryValueOptions.DoNotExpandEnvironmentNames) == 0)
                    returnValue = Environment.ExpandEnvironmentVariables((string)returnValue);
            }
            else if (valueKind == RegistryValueKind.DWord)
            {
                // A DWORD is read straight into an int and returned boxed as Int32.
                int intData = 0;
                result = RegQueryValueEx( handle.DangerousGetHandle(), valueName, IntPtr.Zero, ref valueKind, ref intData, ref dataLength);
                returnValue = intData;
            }
            else if (valueKind == RegistryValueKind.QWord)
            {
                result = GetBinaryValue(valueName, valueKind, out data, dataLength);
                // Reads the first eight bytes as a 64-bit integer in the machine's byte order.
                returnValue = BitConverter.ToInt64(data, 0);
            }
            // A value of no type (REG_NONE) is returned as its bytes, like a binary one.
            else if (valueKind == RegistryValueKind.Binary || valueKind == RegistryValueKind.Unknown)
            {
                result = GetBinaryValue(valueName, valueKind, out data, dataLength);
                returnValue = data;
            }
            else if (valueKind == RegistryValueKind.MultiString)
            {
                returnValue = null;
                result = GetBinaryValue(valueName, valueKind, out data, dataLength);

                if (result == 0)
                {
                    string multiValue = DecodeString(data);
                    // Trailing nulls are already trimmed, so "a\0b\0\0" yields ["a","b"]. An empty
                    // multi-string yields an empty array.
                    returnValue = multiValue.Length == 0 ? new string[0] : multiValue.Split(new char[] { '\0' });
                }
            }
            else
                throw new SystemException(); // A case is missing.

            // Checks the second read for every type, for example ERROR_MORE_DATA when the value
            // grew after the size query.
            if (result != 0)
                throw new Win32Exception(result);

            return returnValue;
        }

        /// <summary>
        /// Reports only the stored type, from the size query alone. Unlike GetValue, a missing
        /// value or a deleted key raises IOException naming the key and the value.
        /// </summary>
        internal RegistryValueKind GetValueKind(string valueName)
        {
            if (valueName == null)
                throw new ArgumentNullException("valueName");
            if (handle.IsClosed)
                throw new ObjectDisposedException(REPORT_DISPOSED);

            RegistryValueKind valueKind = RegistryValueKind.Unknown;
            int dataLength = 0;
            int result = RegQueryValueEx( handle.DangerousGetHandle(), valueName, IntPtr.Zero, ref valueKind, IntPtr.Zero, ref dataLength);

            if (result == 2) // ERROR_FILE_NOT_FOUND
                throw new System.IO.IOException(String.Format(REPORT_NO_SUCH_VALUE, registryKeyName + "\\" + valueName));

            if (result == 1018) // ERROR_KEY_DELETED
                throw new System.IO.IOException(String.Format(REPORT_KEY_DELETED, registryKeyName + "\\" + valueName));

            if (result != 234 &&   // ERROR_MORE_DATA
                result != 0)       // ERROR_SUCCESS
                    throw new Win32Exception(result);

            return valueKind;
        }

        /// <summary>
        /// Counts subkeys by enumerating them until ERROR_NO_MORE_ITEMS, so every read makes one
        /// call per subkey. The count is the first index with no item; for example, three subkeys
        /// use indices 0 to 2 and the loop stops at 3.
        /// </summary>
        internal int SubKeyCount
        {
            get
            {
                if (handle.IsClosed)
                    throw new ObjectDisposedException(REPORT_DISPOSED);

                int count;

                StringBuilder name = new StringBuilder(MaxNameLength);
                for (count = 0; ; count++)
                {
                    int result = RegEnumKey( handle.DangerousGetHandle(), count, name, name.Capacity);
                    if (result == 1018) // ERROR_KEY_DELETED
                        throw new IOException(String.Format(REPORT_KEY_DELETED, registryKeyName));

                    if (result != 0)
                        if (result == 259) // ERROR_NO_MORE_ITEMS
                            break;
                        else
                            throw new Win32Exception(result,
                                                     String.Format(REPORT_CANT_ENUM_SUBKEYS, registryKeyName));
                }

                return count;
            }
        }

        /// <summary>
        /// Counts values the same way as SubKeyCount; an ERROR_MORE_DATA result still counts the
        /// value.
        /// </summary>
        internal int ValueCount
        {
            get
            {
                if (handle.IsClosed)
                    throw new ObjectDisposedException(REPORT_DISPOSED);

                int count;

                StringBuilder name = new StringBuilder(MaxNameLength);
                for (count = 0; ; count++)
                {
                    // Reset on each pass because RegEnumValue overwrites it with the returned name
                    // length.
                    int length = name.Capacity;
                    RegistryValueKind type = RegistryValueKind.Unknown;
                    int result = RegEnumValue( handle.DangerousGetHandle(), count, name, ref length, IntPtr.Zero, ref type, IntPtr.Zero, IntPtr.Zero);
                    if (result == 1018) // ERROR_KEY_DELETED
                        throw new IOException(String.Format(REPORT_KEY_DELETED, registryKeyName));

                    if (result != 0 &&     // ERROR_SUCCESS
                        result != 234)     // ERROR_MORE_DATA
                        if (result == 259) // ERROR_NO_MORE_ITEMS
                            break;
                        else
                            throw new Win32Exception(result,
                                                     String.Format(REPORT_CANT_ENUM_VALUES, registryKeyName));
                }

                return count;
            }
        }

        /// <summary>
        /// Allocates exactly the size reported by the earlier query and reads into it. The size the
        /// API writes back is not returned, so data always keeps the allocated length.
        /// </summary>
        private int GetBinaryValue(string valueName, RegistryValueKind type, out byte[] data, int size)
        {
            data = new byte[size];
            return RegQueryValueEx( handle.DangerousGetHandle(), valueName, IntPtr.Zero, ref type, data, ref size);
        }
 
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases the owned handle, which runs RegCloseKey; a repeated call does not close it
        /// again, because SafeHandle releases only once.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            Debug.Assert(handle != null);
            handle.Dispose();
        }

        /// <summary>
        /// Decodes UTF-16 bytes and strips every trailing null, so the bytes for "ab\0\0" give
        /// "ab". Interior nulls stay, and the multi-string split in GetValue relies on them.
        /// </summary>
        private static string DecodeString(byte[] data)
        {
            // Decode as a Unicode (UTF16) string.
            // Note this will result in some extra \0 characters at the end, so we trim them off.
            string value = Encoding.Unicode.GetString(data);
            int i = value.IndexOf('\0');
            if (i != -1)
                value = value.TrimEnd(new char[] { '\0' });
            return value;
        }
    }
}
