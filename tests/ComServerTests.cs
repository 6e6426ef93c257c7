/*
 * Checks the gateway's COM local server on three points. Registration writes LocalServer32 and
 * removes InprocServer32. A client can create a gateway through the server running on a thread,
 * and Run returns once the last lock is released. The class factory refuses aggregation and
 * interfaces it does not serve.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace Thermo.Chromeleon.WatsonGateway.Tests
{
    /// <summary>
    /// The local server's registration, start and class factory, on the COM stand-in of stubs/com.
    /// </summary>
    public class ComServerTests
    {
        /// <summary>
        /// Registry path of the gateway's class under HKEY_CLASSES_ROOT, built from its class id.
        /// </summary>
        private static readonly string s_ClassKey = @"CLSID\{" + ChromeleonGateway.ClassId + "}";
        /// <summary>
        /// The well-known interface id of IUnknown, which every COM object answers to.
        /// </summary>
        private static readonly Guid IID_IUnknown = new Guid("00000000-0000-0000-C000-000000000046");

        [DllImport("ole32.dll")]
        private static extern int CoCreateInstance(ref Guid rclsid, IntPtr pUnkOuter, uint dwClsContext, ref Guid riid, out IntPtr ppv);

        /// <summary>
        /// Returns the default value of LocalServer32, or null when that key does not exist.
        /// </summary>
        private static object LocalServer()
        {
            using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(s_ClassKey + @"\LocalServer32"))
            {
                return key?.GetValue(string.Empty);
            }
        }

        [Fact]
        public void RegisteringWritesLocalServer32AndUnregisteringRemovesIt()
        {
            // An InprocServer32 key is made first so the test can show that Register removes it.
            Registry.ClassesRoot.CreateSubKey(s_ClassKey + @"\InprocServer32").Dispose();
            try
            {
                ChromeleonGateway.Register(typeof(ChromeleonGateway));
                Assert.Equal(typeof(ChromeleonGateway).Assembly.Location, LocalServer());
                Assert.Null(Registry.ClassesRoot.OpenSubKey(s_ClassKey + @"\InprocServer32"));

                ChromeleonGateway.Unregister(typeof(ChromeleonGateway));
                Assert.Null(LocalServer());
            }
            finally
            {
                // Removes what is left of the class key; passing false keeps this from throwing
                // when the key is already gone.
                Registry.ClassesRoot.DeleteSubKeyTree(s_ClassKey, false);
            }
        }

        [Fact]
        public void AClientGetsAGatewayFromTheRunningServerAndRunEndsWithTheLastGateway()
        {
            // Finalizers of gateways left by earlier tests run now, so that none of them unlocks
            // this server while it is running.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            var server = new Thread(ExeCOMServer.Instance.Run);
            server.Start();

            Guid classId = new Guid(ChromeleonGateway.ClassId);
            Guid iid = IID_IUnknown;
            // 0x4 is CLSCTX_LOCAL_SERVER, so the gateway comes from the server started on the
            // thread above; 0 is S_OK.
            Assert.Equal(0, CoCreateInstance(ref classId, IntPtr.Zero, 0x4, ref iid, out IntPtr unknown));
            var gateway = (IChromeleonGateway)Marshal.GetObjectForIUnknown(unknown);
            string xml = GatewayTests.Request("S1", "1");
            Assert.True(gateway.RequestresultMethodXML(ref xml));
            // Releases the IUnknown reference that CoCreateInstance returned.
            Marshal.Release(unknown);

            // Mono never collects an object that it handed out through COM, so the gateway's
            // finalizer cannot unlock the server here: the test unlocks in its place.
            ExeCOMServer.Instance.Unlock();
            // Run must return within ten seconds once the last lock is gone, or the test fails.
            Assert.True(server.Join(10000));
        }

        [Fact]
        public void TheFactoryRefusesAggregationAndInterfacesItDoesNotServe()
        {
            var factory = new CMGatewayClassFactory();
            Guid iid = IID_IUnknown;
            // A non-zero outer pointer asks for aggregation, and the thrown exception must carry
            // CLASS_E_NOAGGREGATION as its HRESULT.
            Assert.Equal(ChromeleonGateway.CLASS_E_NOAGGREGATION, Assert.ThrowsAny<Exception>(() => factory.CreateInstance(new IntPtr(1), ref iid, out IntPtr _)).HResult);

            iid = Guid.NewGuid();
            // A newly made random IID names no interface the factory serves.
            Assert.Equal(ChromeleonGateway.E_NOINTERFACE, Assert.ThrowsAny<Exception>(() => factory.CreateInstance(IntPtr.Zero, ref iid, out IntPtr _)).HResult);
        }
    }
}
