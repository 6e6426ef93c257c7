/*
 * Plain holder for one peak's name, area, height and retention time, each with its own units.
 */
namespace Thermo.Chromeleon.WatsonGateway
{
  internal class Peak
  {
    internal string PeakName;
    internal double Area;
    internal double Height;
    internal double RetentionTime;
    internal string AreaUnits;
    internal string HeightUnits;
    internal string RTUnits;
  }
}
