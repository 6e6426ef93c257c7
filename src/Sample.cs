using System;
using System.Globalization;
using System.Xml;
using Thermo.Chromeleon.Sdk.Interfaces.Data;
using Thermo.Chromeleon.WatsonGateway.Properties;

namespace Thermo.Chromeleon.WatsonGateway
{
  internal class Sample
  {
    internal string SampleName;
    internal InjectionType InjectionType;
    internal string Position;
    internal double InjectionVolume;
    internal double DilutionFactor;
    internal string Level;

    /// <summary>
    /// Problems are reported through errorMsg rather than thrown, and a later problem overwrites an
    /// earlier one. A missing name returns at once and leaves every other field unset.
    /// </summary>
    public Sample(XmlElement xmlSampleNode, AutoSamplerFormat asf, string injVol, out string errorMsg)
    {
      errorMsg = null;
      string sampleName = xmlSampleNode.GetAttribute("LimsName");
      // check if we actually have a sample name attribute in the XML
      if(String.IsNullOrEmpty(sampleName))
      {
        errorMsg = Resources.SampleMissingName;
        return;
      }
      // from here, the user-defined sample type is the actual sample name
      SampleName = sampleName;

      // set sample type
      String injectionType = xmlSampleNode.GetAttribute("SampleType").ToUpper();
      // A SampleType not listed here leaves InjectionType at its enum default. A missing attribute
      // reads as an empty string and also falls through.
      switch(injectionType)
      {
        case "STANDARD":
          InjectionType = InjectionType.Standard;
          break;
        case "QC":
          InjectionType = InjectionType.QualityControl;
          break;
        case "STABILITY":
        case "USER":
        case "UNKNOWN":
          InjectionType = InjectionType.Unknown;
          break;
        case "CONTROL":
          InjectionType = InjectionType.Blank;
          break;
      }

      // WatsonLIMS should pass in plate name, row, column for 96 well
      XmlElement childElement;
      // The search covers descendants at any depth and uses the first Plate found.
      if(xmlSampleNode.XmlGetElementByName("Plate", out childElement))
      {
        string plateNumber = childElement.GetAttribute("PlateNumber");
        string rowNumber = childElement.GetAttribute("RowNumber");
        string colNumber = childElement.GetAttribute("ColNumber");
        string orderNumber = childElement.GetAttribute("OrderNumber");
        Position = asf.FormatForPlate(asf.SelectedPlateFormat, plateNumber, rowNumber, colNumber, orderNumber);
      }
      else
        errorMsg = Resources.SamplePositionInvalid;

      // One injVol string is applied to every sample and parsed with the current culture. Zero or
      // negative values set the error but are still stored.
      if(!(Double.TryParse(injVol, out InjectionVolume) && (InjectionVolume > 0)))
        errorMsg = Resources.InjectionVolumeInvalid;

      // The dilution is XML data, so it is read with the invariant culture; one that is not a
      // number sets the error.
      if(!xmlSampleNode.XmlGetElementByName("Dilution", out childElement))
        DilutionFactor = 0;
      else if(!Double.TryParse(childElement.InnerText, NumberStyles.Float, CultureInfo.InvariantCulture, out DilutionFactor))
        errorMsg = Resources.DilutionInvalid;
      Level = xmlSampleNode.XmlGetElementByName("Level", out childElement)
                ? childElement.InnerText
                : String.Empty;
    }
  }
}
