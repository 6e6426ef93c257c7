using System.Diagnostics.CodeAnalysis;
using System.Runtime.Remoting.Contexts;
using System.Runtime.InteropServices;

namespace Thermo.Chromeleon.WatsonGateway
{
  /// <summary>
  /// Base class for all COM objects that are created within this assembly.
  /// Provides internal reference counting to control the server life time.
  /// </summary>
  [ComVisible(false)]
  public class ReferenceCountedObject
  {
    ///<summary>
    ///The Constructor. Used to increment Watson Client COM server reference count and to keep in memory alive.
    ///</summary>
    public ReferenceCountedObject()
    {
      // Each instance adds one lock on the server, so the server counts as in use while any object
      // is alive.
      ExeCOMServer.Instance.Lock();
    }

    ///<summary>
    ///The Destructor. Used to decrement the Watson Client Instance reference count.
    ///</summary>
    ~ReferenceCountedObject()
    {
      // Runs only when the garbage collector finalizes the object, so the lock is released some
      // time after the last reference is gone.
      ExeCOMServer.Instance.Unlock();
    }
  }
}
