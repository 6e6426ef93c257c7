using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml;
using Microsoft.Win32;

namespace Thermo.Chromeleon.WatsonGateway.Example
{
    /// <summary>
    /// Plays the host of the gateway: registers its class as regasm does, and starts the local server
    /// as COM does, then drives it as the LIMS does. Usage:
    ///   GatewayHost register | unregister
    ///   GatewayHost sequence FILE [NAME=VALUE ...]
    ///   GatewayHost results FILE [NAME=VALUE ...]
    /// FILE is a LIML request; each UserParameters with an empty Value is answered with the VALUE of
    /// its ItemName, else with its first AnswerValue.
    /// </summary>
    internal static class Program
    {
        private delegate bool Step(ref string as_XML);

        private static readonly Type s_Class = typeof(ChromeleonGateway);
        private static readonly string s_ClassKey = @"CLSID\" + s_Class.GUID.ToString("B");
        private static readonly Guid IID_IUnknown = new Guid("00000000-0000-0000-C000-000000000046");
        private const uint CLSCTX_LOCAL_SERVER = 0x4;
        /// <summary>
        /// Three of the server's garbage collections.
        /// </summary>
        private const int SERVER_END_TIMEOUT = 15000;

        private static int Main(string[] args)
        {
            switch (args.FirstOrDefault())
            {
                case "register":
                    Register();
                    return ShowLocalServer();
                case "unregister":
                    Unregister();
                    return ShowLocalServer();
                case "sequence" when args.Length > 1:
                    return RunServer(args, "RequestSequenceMethodXML", "RequestSequenceParamXML", "SubmitSequenceXML");
                case "results" when args.Length > 1:
                    return RunServer(args, "RequestresultMethodXML", "RequestResultParamXML", "GetResultsXML");
                default:
                    Console.Error.WriteLine("Usage: GatewayHost register | unregister | sequence FILE [NAME=VALUE ...] | results FILE [NAME=VALUE ...]");
                    return 2;
            }
        }

        /// <summary>
        /// Writes the keys that regasm writes for the class, then calls its ComRegisterFunction.
        /// </summary>
        private static void Register()
        {
            string progId = s_Class.GetCustomAttribute<ProgIdAttribute>().Value;
            using (RegistryKey progIdKey = Registry.ClassesRoot.CreateSubKey(progId + @"\CLSID"))
            {
                progIdKey.SetValue(string.Empty, s_Class.GUID.ToString("B"));
            }

            using (RegistryKey classKey = Registry.ClassesRoot.CreateSubKey(s_ClassKey))
            using (RegistryKey inproc = classKey.CreateSubKey("InprocServer32"))
            using (RegistryKey progIdKey = classKey.CreateSubKey("ProgId"))
            {
                classKey.SetValue(string.Empty, s_Class.FullName);
                progIdKey.SetValue(string.Empty, progId);
                inproc.SetValue(string.Empty, "mscoree.dll");
                inproc.SetValue("ThreadingModel", "Both");
                inproc.SetValue("Class", s_Class.FullName);
                inproc.SetValue("Assembly", s_Class.Assembly.FullName);
                inproc.SetValue("RuntimeVersion", s_Class.Assembly.ImageRuntimeVersion);
                inproc.SetValue("CodeBase", new Uri(s_Class.Assembly.Location).AbsoluteUri);
            }

            CallRegistrationFunctions(typeof(ComRegisterFunctionAttribute));
        }

        /// <summary>
        /// Calls the class's ComUnregisterFunction, then removes the keys that Register wrote.
        /// </summary>
        private static void Unregister()
        {
            CallRegistrationFunctions(typeof(ComUnregisterFunctionAttribute));
            Registry.ClassesRoot.DeleteSubKeyTree(s_ClassKey, false);
            Registry.ClassesRoot.DeleteSubKeyTree(s_Class.GetCustomAttribute<ProgIdAttribute>().Value, false);
        }

        private static void CallRegistrationFunctions(Type attribute)
        {
            foreach (MethodInfo method in s_Class.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Where(m => m.IsDefined(attribute)))
            {
                method.Invoke(null, new object[] { s_Class });
            }
        }

        private static string LocalServer()
        {
            using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(s_ClassKey + @"\LocalServer32"))
            {
                return key?.GetValue(string.Empty) as string;
            }
        }

        private static int ShowLocalServer()
        {
            string server = LocalServer();
            Console.WriteLine(server != null ? "LocalServer32: " + server : "No LocalServer32 is registered for " + s_Class.GUID.ToString("B"));
            return 0;
        }

        /// <summary>
        /// Starts the registered local server on a thread, runs the steps on one gateway, releases it
        /// and waits until the server's Main returns.
        /// </summary>
        private static int RunServer(string[] args, params string[] steps)
        {
            string server = LocalServer();
            if (server == null)
            {
                Console.Error.WriteLine("The class " + s_Class.GUID.ToString("B") + " is not registered.");
                return 1;
            }

            MethodInfo entryPoint = Assembly.LoadFrom(server).EntryPoint;
            var serverThread = new Thread(() => entryPoint.Invoke(null, new object[] { new string[0] }));
            serverThread.Start();

            bool succeeded = RunSteps(args, steps);
            if (!serverThread.Join(SERVER_END_TIMEOUT))
            {
                // Mono never collects an object that it handed out through COM, so there the
                // gateway's finalizer, which unlocks the server, does not run, and the runtime would
                // wait for the server's thread at exit: the process is ended instead.
                Console.Error.WriteLine("The server did not end within {0} ms.", SERVER_END_TIMEOUT);
                Process.GetCurrentProcess().Kill();
            }

            return succeeded ? 0 : 1;
        }

        private static bool RunSteps(string[] args, string[] steps)
        {
            Guid classId = s_Class.GUID;
            Guid iid = IID_IUnknown;
            Marshal.ThrowExceptionForHR(CoCreateInstance(ref classId, IntPtr.Zero, CLSCTX_LOCAL_SERVER, ref iid, out IntPtr unknown));
            object gateway = Marshal.GetObjectForIUnknown(unknown);
            Marshal.Release(unknown);

            Dictionary<string, string> answers = args.Skip(2).Select(a => a.Split(new[] { '=' }, 2)).ToDictionary(a => a[0], a => a.Length > 1 ? a[1] : string.Empty);
            string xml = File.ReadAllText(args[1]);
            foreach (string name in steps)
            {
                xml = Answer(xml, answers);
                bool result = ((Step)Delegate.CreateDelegate(typeof(Step), gateway, name))(ref xml);
                Console.WriteLine("{0}: {1}", name, result);
                Console.WriteLine(xml);
                if (!result)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Gives each UserParameters whose Value is empty the answer named for its ItemName, else its
        /// first AnswerValue.
        /// </summary>
        private static string Answer(string xml, Dictionary<string, string> answers)
        {
            var document = new XmlDocument();
            document.LoadXml(xml);
            foreach (XmlElement parameter in document.GetElementsByTagName("UserParameters"))
            {
                if (parameter.GetAttribute("Value") == string.Empty)
                {
                    parameter.SetAttribute("Value", answers.TryGetValue(parameter.GetAttribute("ItemName"), out string value)
                        ? value
                        : parameter["AnswerValue"]?.InnerText ?? string.Empty);
                }
            }

            return document.OuterXml;
        }

        [DllImport("ole32.dll")]
        private static extern int CoCreateInstance(ref Guid rclsid, IntPtr pUnkOuter, uint dwClsContext, ref Guid riid, out IntPtr ppv);
    }
}
