using System;
using System.Reflection;
using Microsoft.Win32;

namespace Thermo.Chromeleon.WatsonGateway
{
    /// <summary>
    /// What a COM local server needs in the registry beyond the keys that regasm writes itself.
    /// </summary>
    internal static class COMHelper
    {
        /// <summary>
        /// Names this exe as the LocalServer32 of the class and drops regasm's InprocServer32.
        /// </summary>
        /// <param name="t">The type being registered</param>
        public static void RegasmRegisterLocalServer(Type t)
        {
            using (RegistryKey classKey = Registry.ClassesRoot.CreateSubKey(ClassKeyName(t)))
            {
                classKey.DeleteSubKeyTree("InprocServer32", false);
                using (RegistryKey localServer = classKey.CreateSubKey("LocalServer32"))
                {
                    localServer.SetValue(string.Empty, Assembly.GetExecutingAssembly().Location);
                }
            }
        }

        /// <summary>
        /// Removes what RegasmRegisterLocalServer wrote.
        /// </summary>
        /// <param name="t">The type being unregistered</param>
        public static void RegasmUnregisterLocalServer(Type t)
        {
            using (RegistryKey classKey = Registry.ClassesRoot.OpenSubKey(ClassKeyName(t), true))
            {
                classKey?.DeleteSubKeyTree("LocalServer32", false);
            }
        }

        private static string ClassKeyName(Type t)
        {
            return @"CLSID\" + t.GUID.ToString("B");
        }
    }
}
