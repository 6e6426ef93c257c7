using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Thermo.Chromeleon.WatsonGateway
{
    /// <summary>
    /// The COM local server, one per process. Run registers the gateway's class factory and pumps
    /// messages until the last gateway object is gone.
    /// </summary>
    internal sealed class ExeCOMServer
    {
        private const uint WM_QUIT = 0x0012;
        /// <summary>
        /// Gateways unlock in their finalizers, so garbage is collected this often while Run runs.
        /// </summary>
        private const int GARBAGE_COLLECT_PERIOD = 5000;
        private static readonly log4net.ILog s_Log = log4net.LogManager.GetLogger(typeof(ExeCOMServer));

        /// <summary>
        /// The one server of the process.
        /// </summary>
        public static ExeCOMServer Instance { get; } = new ExeCOMServer();

        private uint m_MainThreadId;
        private int m_LockCount;

        private ExeCOMServer()
        {
        }

        /// <summary>
        /// Registers the class factory of ChromeleonGateway, pumps messages until WM_QUIT, then revokes
        /// the class factory.
        /// </summary>
        public void Run()
        {
            m_MainThreadId = GetCurrentThreadId();
            Guid classId = new Guid(ChromeleonGateway.ClassId);
            Marshal.ThrowExceptionForHR(CoRegisterClassObject(ref classId, new CMGatewayClassFactory(), CLSCTX.LOCAL_SERVER,
                                                              REGCLS.MULTIPLEUSE | REGCLS.SUSPENDED, out uint cookie));
            try
            {
                Marshal.ThrowExceptionForHR(CoResumeClassObjects());
                s_Log.Info("ChromeleonGateway class factory registered");
                using (new Timer(state => GC.Collect(), null, GARBAGE_COLLECT_PERIOD, GARBAGE_COLLECT_PERIOD))
                {
                    while (GetMessage(out MSG msg, IntPtr.Zero, 0, 0) > 0)
                    {
                        TranslateMessage(ref msg);
                        DispatchMessage(ref msg);
                    }
                }
            }
            finally
            {
                CoRevokeClassObject(cookie);
                m_MainThreadId = 0;
                s_Log.Info("ChromeleonGateway class factory revoked");
            }
        }

        /// <summary>
        /// Counts one more live gateway object.
        /// </summary>
        public int Lock()
        {
            return Interlocked.Increment(ref m_LockCount);
        }

        /// <summary>
        /// Counts one live gateway object less; at none, ends Run.
        /// </summary>
        public int Unlock()
        {
            int count = Interlocked.Decrement(ref m_LockCount);
            if (count == 0 && m_MainThreadId != 0)
            {
                PostThreadMessage(m_MainThreadId, WM_QUIT, UIntPtr.Zero, IntPtr.Zero);
            }

            return count;
        }

        [DllImport("ole32.dll")]
        private static extern int CoRegisterClassObject(ref Guid rclsid, [MarshalAs(UnmanagedType.Interface)] IClassFactory pUnk,
                                                        CLSCTX dwClsContext, REGCLS flags, out uint lpdwRegister);

        [DllImport("ole32.dll")]
        private static extern int CoResumeClassObjects();

        [DllImport("ole32.dll")]
        private static extern int CoRevokeClassObject(uint dwRegister);

        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentThreadId();

        [DllImport("user32.dll")]
        private static extern int GetMessage(out MSG lpMsg, IntPtr hWnd, uint wMsgFilterMin, uint wMsgFilterMax);

        [DllImport("user32.dll")]
        private static extern bool TranslateMessage([In] ref MSG lpMsg);

        [DllImport("user32.dll")]
        private static extern IntPtr DispatchMessage([In] ref MSG lpmsg);

        [DllImport("user32.dll")]
        private static extern bool PostThreadMessage(uint idThread, uint Msg, UIntPtr wParam, IntPtr lParam);
    }
}
