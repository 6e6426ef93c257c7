/*
 * Declares the COM-visible gateway interface, an empty event source interface, and the native
 * types and constants needed to host the gateway as a COM server. The gateway interface passes XML
 * through string arguments. IClassFactory, MSG, POINT, REGCLS and CLSCTX follow their Win32 and
 * COM counterparts so that they match native code.
 */
using System;
using System.Runtime.InteropServices;

namespace Thermo.Chromeleon.WatsonGateway
{
  /// <summary>
  /// Interface of the main COM object class of the server.
  /// </summary>
  [Guid(ChromeleonGateway.InterfaceId)]
  [ComVisible(true)]
  public interface IChromeleonGateway
  {
    /// <summary>
    /// Each method takes its XML string by ref, so an implementation can read a request from it and
    /// write its reply back into the same argument; the bool return is the only other result.
    /// </summary>
    bool RequestSequenceMethodXML(ref string as_XML);
    bool RequestSequenceParamXML(ref string as_XML);

    bool SubmitSequenceXML(ref string as_XML);
    bool RequestresultMethodXML(ref string as_XML);
    bool RequestResultParamXML(ref string as_XML);
    bool GetResultsXML(ref string as_XML);
  }

  /// <summary>
  /// Source interface of the gateway's events. The gateway raises no events, so it has no members.
  /// </summary>
  [Guid(ChromeleonGateway.EventsId)]
  [ComVisible(true)]
  [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
  public interface IChromeleonGatewayEvents
  {
  }


  /// <summary>
  /// ComImport binds this to an existing COM interface by its GUID instead of defining a new one,
  /// and InterfaceIsIUnknown lays it out without IDispatch methods.
  /// </summary>
  [ComImport]
  [ComVisible(false)]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  [Guid("00000001-0000-0000-C000-000000000046")]
  interface IClassFactory
  {
    /// <summary>
    /// PreserveSig returns the raw HRESULT as the int, so a failure code is not turned into an
    /// exception.
    /// </summary>
    [PreserveSig]
    int CreateInstance(IntPtr pUnkOuter, ref Guid riid, out IntPtr ppvObject);
    [PreserveSig]
    int LockServer(bool fLock);
  }

  /// <summary>
  /// C# structs are laid out sequentially by default, so these fields match the native MSG only
  /// while their order and types stay as they are.
  /// </summary>
  internal struct MSG
  {
    public IntPtr hWnd;
    public uint message;
    public IntPtr wParam;
    public IntPtr lParam;
    public uint time;
    public POINT pt;
  }

  internal struct POINT
  {
    public int X;
    public int Y;
  }

  /// <summary>
  /// SINGLEUSE is zero, so it is the value with no bit set and cannot be detected with a bitwise
  /// AND.
  /// </summary>
  [Flags]
  internal enum REGCLS : uint
  {
    SINGLEUSE = 0,
    MULTIPLEUSE = 1,
    MULTI_SEPARATE = 2,
    SUSPENDED = 4,
    SURROGATE = 8
  }

  /// <summary>
  /// Each member is a single distinct bit, so contexts combine with OR; for example, INPROC_SERVER
  /// | LOCAL_SERVER is 0x5.
  /// </summary>
  [Flags]
  internal enum CLSCTX : uint
  {
    INPROC_SERVER = 0x1,
    INPROC_HANDLER = 0x2,
    LOCAL_SERVER = 0x4,
    INPROC_SERVER16 = 0x8,
    REMOTE_SERVER = 0x10,
    INPROC_HANDLER16 = 0x20,
    RESERVED1 = 0x40,
    RESERVED2 = 0x80,
    RESERVED3 = 0x100,
    RESERVED4 = 0x200,
    NO_CODE_DOWNLOAD = 0x400,
    RESERVED5 = 0x800,
    NO_CUSTOM_MARSHAL = 0x1000,
    ENABLE_CODE_DOWNLOAD = 0x2000,
    NO_FAILURE_LOG = 0x4000,
    DISABLE_AAA = 0x8000,
    ENABLE_AAA = 0x10000,
    FROM_DEFAULT_CONTEXT = 0x20000,
    ACTIVATE_32_BIT_SERVER = 0x40000,
    ACTIVATE_64_BIT_SERVER = 0x80000
  }
}
