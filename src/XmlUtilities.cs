/*
 * Extension helpers that read and build the gateway's XML. Lookups report success as a bool and
 * return the first matching descendant through an out parameter. Builders create new child
 * elements from the parent's owner document, append them, and then set their attributes.
 */
using System.Collections.Generic;
using System.Xml;

namespace Thermo.Chromeleon.WatsonGateway
{
  internal static class XmlUtilities
  {
    internal static bool XmlGetRunElement(this XmlDocument aXMLDoc, out XmlElement aXMLElement)
    {
      // The search covers all descendants of the root, not only its direct children, so a Run
      // nested deeper still matches.
      return XmlGetElementByName(aXMLDoc.DocumentElement, "Run", out aXMLElement);
    }

    internal static bool XmlGetElementByName(this XmlElement parentElement, string elementName, out XmlElement resultElement)
    {
      resultElement = null;

      // GetElementsByTagName matches at any depth in document order, so item 0 is the earliest
      // element with this name; a Plate inside a nested node still counts.
      XmlNodeList elements = parentElement.GetElementsByTagName(elementName);
      if(elements.Count == 0)
      {
        return false;
      }

      // Tag-name matches are always elements, so a true result comes with a non-null element.
      resultElement = elements.Item(0) as XmlElement;
      return true;
    }

    internal static XmlElement XmlCreateElement(this XmlElement parentElement, string elementName)
    {
      // The new node must come from the parent's own document, because AppendChild rejects a node
      // that another document created.
      XmlElement xmlElem = parentElement.OwnerDocument.CreateElement(elementName);
      parentElement.AppendChild(xmlElem);
      return xmlElem;
    }

    internal static void XmlAddUserParameters(this XmlElement parentElement,
                                              string prompt,
                                              string value,
                                              string dataType,
                                              string required,
                                              string itemName,
                                              bool permitTextEntry,
                                              IEnumerable<string> answers)
    {
      // If answers is null, no AnswerValue children are created, but the UserParameters element
      // and its attributes are still written.
      XmlElement xmlElem = parentElement.XmlCreateElement("UserParameters");

      if(answers != null)
      {
        foreach(string answer in answers)
        {
          XmlElement ansElem = xmlElem.XmlCreateElement("AnswerValue");
          ansElem.InnerText = answer;
        }
      }

      xmlElem.SetAttribute("ItemPrompt", prompt);
      xmlElem.SetAttribute("Value", value);
      xmlElem.SetAttribute("Datatype", dataType);
      xmlElem.SetAttribute("Required", required);
      xmlElem.SetAttribute("ItemName", itemName);
      // The flag is written as Y or N rather than as the bool's own text.
      xmlElem.SetAttribute("PermitTextEntry", permitTextEntry ? "Y" : "N");
    }

    internal static void XmlAddIdTypeElement(this XmlElement runElement, string IDType)
    {
      XmlElement idtypeElem = runElement.OwnerDocument.CreateElement("IDType");
      runElement.AppendChild(idtypeElem);
      idtypeElem.InnerText = IDType;
      // Priority is fixed at 1 for every IDType element added.
      idtypeElem.SetAttribute("Priority", "1");
    }

    internal static XmlElement XmlAddSample(this XmlElement runElement, string sampleName, string sampleType, string limsName, string id, string acquistionDate)
    {
      XmlElement sampleElem = runElement.XmlCreateElement("Sample");
      sampleElem.SetAttribute("ItemName", sampleName);
      sampleElem.SetAttribute("SampleType", sampleType);
      sampleElem.SetAttribute("LimsName", limsName);
      sampleElem.SetAttribute("ID", id);
      sampleElem.SetAttribute("AcquisitionDate", acquistionDate);
      return sampleElem;
    }

    internal static void XmlAddResultElement(this XmlElement sampleElement, string analyteName, string resultType, string resultValue, string units)
    {
      XmlElement resultElem = sampleElement.XmlCreateElement("Result");
      resultElem.SetAttribute("Analyte", analyteName);
      resultElem.SetAttribute("ResultType", resultType);
      resultElem.SetAttribute("Value", resultValue);
      // A null unit is written as an empty attribute instead of being left out.
      resultElem.SetAttribute("Units", units ?? string.Empty);
    }
  }
}
