/*
 * Pairs a sample name with its list of peaks.
 */
using System.Collections.Generic;

namespace Thermo.Chromeleon.WatsonGateway
{
  internal class SampleResult
  {
    internal string SampleName;
    internal List<Peak> Peaks;
  }
}
