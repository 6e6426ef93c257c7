using log4net;

namespace Thermo.Chromeleon.WatsonGateway
{
  [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
  public class Program
  {
    /// <summary>
    /// Entry point of COM EXE server.
    /// </summary>
    /// <param name="args"> Command-line arguments.</param>
    static public void Main(string[] args)
    {
      // Main ends when Run returns, so Run decides how long the process lives.
      ExeCOMServer.Instance.Run();
    }
  }
}
