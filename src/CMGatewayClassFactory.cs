namespace Thermo.Chromeleon.WatsonGateway
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.InteropServices;

    /// <summary>
    /// This class handles the com interop class factory aspects of this COM DLL.
    /// </summary>
    [ExcludeFromCodeCoverage]
    [SuppressMessage("StyleCop.CSharp.DocumentationRules", "SA1649:FileHeaderFileNameDocumentationMustMatchTypeName", Justification = "com class factory")]
    internal class CMGatewayClassFactory : IClassFactory
    {
        /// <summary>
        /// This function is called by Windows when the host object, that is, the component that supports this
        /// interface and returns this pointer, is reusable and wants to be used by or another client.
        /// </summary>
        /// <param name="pUnkOuter">The outer unknown.</param>
        /// <param name="riid">The riid.</param>
        /// <param name="ppvObject">The ppv object.</param>
        /// <returns>int.</returns>
        [SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "matching the interface")]
        public int CreateInstance(IntPtr pUnkOuter, ref Guid riid, out IntPtr ppvObject)
        {
            // by default NULL the out param
            ppvObject = IntPtr.Zero;

            // we need to make sure there is no aggregation going on.
            if (pUnkOuter != IntPtr.Zero)
            {
                // Aggregation is not supported. ThrowExceptionForHR throws for a failure HRESULT,
                // which ends the call here.
                Marshal.ThrowExceptionForHR(ChromeleonGateway.CLASS_E_NOAGGREGATION);
            }

            // right now only support returning IChromeleonGateway, IUnknown and IDispatch
            if (riid == new Guid(ChromeleonGateway.ClassId) ||
                riid == new Guid("00020400-0000-0000-C000-000000000046") || /* IDispatch */
                riid == new Guid("00000000-0000-0000-C000-000000000046") /* IUnknown */)
            {
                // Each call builds a new gateway. The IChromeleonGateway pointer is returned even
                // when IDispatch or IUnknown was requested.
                ppvObject = Marshal.GetComInterfaceForObject(new ChromeleonGateway(), typeof(IChromeleonGateway));
            }
            else
            {
                // Any other interface ID is refused.
                Marshal.ThrowExceptionForHR(ChromeleonGateway.E_NOINTERFACE);
            }

            // Returns 0 (S_OK) only on success. Failures leave the method as exceptions, which COM
            // interop turns into HRESULTs.
            return 0;
        }

        /// <summary>
        /// This method provides a method for locking an object open in memory. It also allows releasing the object if needed.
        /// </summary>
        /// <param name="fLock">if set to <c>true</c> [f lock].</param>
        /// <returns>int.</returns>
        public int LockServer(bool fLock)
        {
            // No lock count is kept; both locking and unlocking just report success.
            return 0;
        }
    }
}
