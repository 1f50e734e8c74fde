/*
 * Wraps advapi32 registry calls so that setup code can read, write, enumerate and delete keys in
 * an explicitly chosen 32-bit or 64-bit registry view. The public methods map a boolean a_win64
 * flag to the WOW64_64Key or WOW64_32Key access bit, or to a RegistryView on the managed path.
 * OpenKey hands back a raw key handle that the caller passes to GetOpenedKeyValue or
 * EnumerateSubkeys and finally releases with CloseKey. Most methods swallow exceptions and report
 * failure only as an empty or zero result; SetValue catches nothing, so its exceptions reach the
 * caller.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace ASWixCustomActions.Scripts
{
    public static class SetupRegistryUtil
    {
        #region Private Members

        /// <summary>
        /// RegistryHive is passed straight through as the predefined root handle, because the .NET
        /// enum values equal the native HKEY constants.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern Int32 RegCreateKeyEx(
            RegistryHive hKey,
            string lpSubKey,
            Int32 Reserved, // reserved
            string lpClass, // class string
            RegOption dwOptions, // special options flags
            RegSAM samDesired, // desired security access
            SECURITY_ATTRIBUTES lpSecurityAttributes, // inheritance
            out UIntPtr phkResult, // key handle 
            out RegResult lpdwDisposition); // 

        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        private static extern Int32 RegOpenKeyEx(
            UIntPtr hKey, // hKey
            string subKey, // szSubKey
            Int32 ulOptions, //Reserved 
            RegSAM samDesired, // samDesired
            out UIntPtr hkResult); // phkResult

        /// <summary>
        /// Overload taking a RegistryHive root, used by the OpenKey that starts from a hive. The
        /// UIntPtr overload above opens a child of an already opened key.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        private static extern Int32 RegOpenKeyEx(
            RegistryHive hKey, // hKey
            string subKey, // szSubKey
            Int32 ulOptions, //Reserved 
            RegSAM samDesired, // samDesired
            out UIntPtr hkResult); // phkResult

        [DllImport("Advapi32.dll")]
        private static extern uint RegCloseKey(
            UIntPtr hKey // hKey
            );

        [DllImport("advapi32.dll")]
        private static extern int RegEnumKeyEx(
                UIntPtr hkey,
                uint index,
                StringBuilder lpName,
                ref uint lpcbName,
                IntPtr reserved,
                IntPtr lpClass,
                IntPtr lpcbClass,
                out long lpftLastWriteTime);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern uint RegQueryValueEx(
            UIntPtr hKey, 
            string lpValueName, 
            int lpReserved, 
            out uint lpType, 
            StringBuilder lpData, 
            out uint lpcbData);

        /// <summary>
        /// No CharSet is given, so the ANSI entry point is bound and the name is sent as LPStr.
        /// lpData is a raw pointer, so the caller must supply the exact byte count, including the
        /// terminator.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern uint RegSetValueEx(
            UIntPtr hKey, // hKey
            [MarshalAs(UnmanagedType.LPStr)] string lpValueName, // lpValueName
            Int32 Reserved, // dwReserved
            RegistryValueKind dwType, // dwType
            IntPtr lpData, // lpData
            Int32 cbData); // cbData

        [DllImport("advapi32.dll", SetLastError = true)]
        static extern Int32 RegDeleteKeyEx(
            RegistryHive hKey,
            string lpSubKey,
            RegSAM samDesired,
            uint Reserved);

        private static UIntPtr HKEY_LOCAL_MACHINE = new UIntPtr(0x80000002u);
        private static UIntPtr HKEY_CURRENT_USER = new UIntPtr(0x80000001u);
        private static UIntPtr HKEY_CLASSES_ROOT = new UIntPtr(0x80000000u);

        [StructLayout(LayoutKind.Sequential)]
        private class SECURITY_ATTRIBUTES
        {
            public Int32 nLength;
            public byte lpSecurityDescriptor;
            public Int32 bInheritHandle;
        }

        // options for RegCreateKeyEx
        [Flags]
        private enum RegOption : int
        {
            NonVolatile = 0, // (default) key is preserved when system is rebooted
            Volatile = 1,    // key is not preserved when system is rebooted
            CreateLink = 2,  // key is symbolic link
            BackupRestore = 4,   // use special privileges during key creation
            OpenLink = 8   // use special privilege to create link
        }

        // security access mask
        [Flags]
        private enum RegSAM : int
        {
            QueryValue = 0x00000001,
            SetValue = 0x00000002,
            CreateSubKey = 0x00000004,
            EnumerateSubKeys = 0x00000008,
            Notify = 0x00000010,
            CreateLink = 0x00000020,
            WOW64_32Key = 0x00000200,
            WOW64_64Key = 0x00000100,
            WOW64_Res = 0x00000300,
            Read = 0x00020019,
            Write = 0x00020006,
            Execute = 0x00020019,
            AllAccess = 0x000F003F
        }

        // return type for RegCreateKeyEx
        private enum RegResult : int
        {
            CreatedNewKey = 0x00000001,
            OpenedExistingKey = 0x00000002
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Writes the same string value into the 64-bit view first and then the 32-bit view, so
        /// both redirected copies of the key agree.
        /// </summary>
        public static void SetBothValues(RegistryHive a_root, string a_key, string a_name, string a_value)
        {
            SetValue(a_root, a_key, a_name, a_value, true);
            SetValue(a_root, a_key, a_name, a_value, false);
        }

        /// <summary>
        /// Opens a_subkey under a hive for reading in the chosen view. The native return code is
        /// ignored, so the caller should treat the handle as possibly unusable and still pass it to
        /// CloseKey, which skips Zero.
        /// </summary>
        public static UIntPtr OpenKey(RegistryHive a_root, string a_subkey, bool a_win64)
        {
            UIntPtr uRegKey = UIntPtr.Zero;
            SetupRegistryUtil.RegSAM rw = SetupRegistryUtil.RegSAM.WOW64_32Key;
            if(a_win64 == true)
            {
                rw = SetupRegistryUtil.RegSAM.WOW64_64Key;
            }
            try
            {
                RegOpenKeyEx(a_root, a_subkey, 0, SetupRegistryUtil.RegSAM.Read | rw, out uRegKey);
            }
            catch
            {
            }

            return uRegKey;
        }

        /// <summary>
        /// Same as the hive overload, but opens relative to a handle previously returned by
        /// OpenKey, which lets callers walk down a key path one level at a time.
        /// </summary>
        public static UIntPtr OpenKey(UIntPtr a_root, string a_subkey, bool a_win64)
        {
            UIntPtr uRegKey = UIntPtr.Zero;
            SetupRegistryUtil.RegSAM rw = SetupRegistryUtil.RegSAM.WOW64_32Key;
            if (a_win64 == true)
            {
                rw = SetupRegistryUtil.RegSAM.WOW64_64Key;
            }
            try
            {
                RegOpenKeyEx(a_root, a_subkey, 0, SetupRegistryUtil.RegSAM.Read | rw, out uRegKey);
            }
            catch
            {
            }

            return uRegKey;
        }

        /// <summary>
        /// Releases a handle from OpenKey; a Zero handle is skipped, and any exception is
        /// swallowed.
        /// </summary>
        public static void CloseKey(UIntPtr a_openedKey)
        {
            try
            {
                if (a_openedKey.Equals(UIntPtr.Zero) == false)
                {
                    RegCloseKey(a_openedKey);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads a value from an opened key into a 500-character buffer. It returns the text only
        /// when the native call reports 0; any error code or exception yields "".
        /// </summary>
        public static string GetOpenedKeyValue(UIntPtr a_openedKey, string a_name)
        {
            string ret = "";
            try
            {
                uint lptype = 0;
                uint lengthData = 500;
                StringBuilder data = new StringBuilder(500);
                uint result = RegQueryValueEx(a_openedKey, a_name, 0, out lptype, data, out lengthData);
                if (result == 0)
                {
                    ret = data.ToString();
                }
            }
            catch
            {
            }
            return ret;
        }

        /// <summary>
        /// Creates the key if needed, or opens it, with write access in the chosen view, then
        /// stores a_value as a REG_SZ. When creation fails nothing is written and no error is
        /// raised; exceptions from the marshalling calls are not caught here.
        /// </summary>
        public static void SetValue(RegistryHive a_root, string a_key, string a_name, string a_value, bool a_win64)
        {
            UIntPtr uRegKey = UIntPtr.Zero;
            SetupRegistryUtil.RegSAM rw = SetupRegistryUtil.RegSAM.WOW64_32Key;
            if (a_win64 == true)
            {
                rw = SetupRegistryUtil.RegSAM.WOW64_64Key;
            }

            try
            {
                RegResult regResult;
                int hrtn =
                    RegCreateKeyEx(a_root, a_key, 0, null, RegOption.NonVolatile, SetupRegistryUtil.RegSAM.Write | rw, null, out uRegKey, out regResult);

                if (hrtn == 0)
                {
                    int iLength = 0;
                    IntPtr ptrToValue = IntPtr.Zero;

                    // The string is copied to unmanaged memory as ANSI because the ANSI
                    // RegSetValueEx takes a byte pointer rather than a managed string.
                    ptrToValue = Marshal.StringToHGlobalAnsi(a_value);
                    // The length is in bytes of the ANSI copy and includes the terminating null
                    // character. For "abc", the length is 4.
                    iLength = 1;
                    while (Marshal.ReadByte(ptrToValue, iLength - 1) != 0)
                    {
                        iLength++;
                    }

                    // The return code is not checked, so a failed write is silent; the unmanaged
                    // copy is freed right after.
                    RegSetValueEx(uRegKey, a_name, 0, RegistryValueKind.String, ptrToValue, iLength);
                    Marshal.FreeHGlobal(ptrToValue);
                }
            }
            finally
            {
                // The finally block closes the handle even when marshalling throws, and skips it
                // when RegCreateKeyEx never produced one.
                if (uRegKey.Equals(UIntPtr.Zero) == false)
                {
                    RegCloseKey(uRegKey);
                }
            }
        }

        /// <summary>
        /// Deletes the key in the 64-bit view, then the 32-bit view, so both redirected copies go.
        /// </summary>
        public static void DeleteBothSubkeys(RegistryHive a_root, string a_key)
        {
            DeleteSubkey(a_root, a_key, true);
            DeleteSubkey(a_root, a_key, false);
        }

        /// <summary>
        /// RegDeleteKeyEx deletes only a key with no subkeys, and its return code is ignored here.
        /// Use DeleteSubKeyTree to remove a key that has children.
        /// </summary>
        public static void DeleteSubkey(RegistryHive a_root, string a_key, bool a_win64)
        {
            SetupRegistryUtil.RegSAM rw = SetupRegistryUtil.RegSAM.WOW64_32Key;
            if (a_win64 == true)
            {
                rw = SetupRegistryUtil.RegSAM.WOW64_64Key;
            }

            try
            {
                RegDeleteKeyEx(a_root, a_key, rw, 0);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the names of the immediate subkeys of an opened key, in the order the
        /// enumeration yields them. A Zero handle or any failure gives an empty or partial list.
        /// </summary>
        public static List<string> EnumerateSubkeys(UIntPtr a_openedKey)
        {
            List<string> ret = new List<string>();
            try
            {
                if (a_openedKey.Equals(UIntPtr.Zero) == false)
                {
                    StringBuilder achKey = new StringBuilder(250);
                    uint iSubKey = 0;
                    uint length = 251;
                    long datefic = 0;
                    int result = RegEnumKeyEx(a_openedKey, iSubKey, achKey,
                               ref length,
                               IntPtr.Zero,
                               IntPtr.Zero,
                               IntPtr.Zero,
                               out datefic);

                    while (result == 0)
                    {
                        ret.Add(achKey.ToString());
                        iSubKey++;
                        // The size argument is in/out: each call overwrites it with the returned
                        // name's length. It must be reset before the next index, or a longer
                        // following name would not fit.
                        length = 251;

                        result = RegEnumKeyEx(a_openedKey, iSubKey, achKey,
                               ref length,
                               IntPtr.Zero,
                               IntPtr.Zero,
                               IntPtr.Zero,
                               out datefic);
                    }
                }
            }
            catch
            {
            }
            return ret;
        }

        /// <summary>
        /// Uses the managed Registry API in the chosen view. It opens a_key writable and removes
        /// a_subKeyToDelete with everything beneath it, but only if a direct child of that name
        /// exists. A missing a_key or child does nothing, and exceptions are swallowed.
        /// </summary>
        public static void DeleteSubKeyTree(RegistryHive a_root, string a_key, string a_subKeyToDelete, bool a_win64)
        {
            RegistryView rvw = RegistryView.Registry32;
            if (a_win64 == true)
            {
                rvw = RegistryView.Registry64;
            }
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(a_root, rvw))
                {
                    using (RegistryKey subKey = baseKey.OpenSubKey(a_key, true))
                    {
                        if (subKey != null)
                        {
                            string[] subKeys = subKey.GetSubKeyNames();
                            foreach (string subKeyEnd in subKeys)
                            {
                                // Child names are matched ignoring case, so "Foo" matches an
                                // existing "FOO". The delete then uses the name as given, which
                                // the registry also resolves case-insensitively.
                                if (string.Compare(subKeyEnd, a_subKeyToDelete, true) == 0)
                                {
                                    subKey.DeleteSubKeyTree(a_subKeyToDelete);
                                }
                            }
                        }   // if (subKey != null)
                    }
                }
            }
            catch
            {
            }
        }

        #endregion
    }
}
