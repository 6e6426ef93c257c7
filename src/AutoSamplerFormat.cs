using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Schema;

namespace Thermo.Chromeleon.WatsonGateway
{
    /// <summary>
    /// Temporary class to store parsed lines from Watson Q2337 addendum for formatting plate carousel fields.
    /// </summary>
    internal class PlateFormat
    {
        /// <summary>
        /// The autosampler name
        /// </summary>
        public readonly string AutosamplerName;
        /// <summary>
        /// String format to use when formatting the output variable fields
        /// </summary>
        public readonly string PlateFormatString;

        /// <summary>
        /// Initializes a new instance of the <see cref="PlateFormat"/> class.
        /// </summary>
        /// <param name="name">The autosampler name.</param>
        /// <param name="formatString">The format string.</param>
        public PlateFormat(string name, string formatString)
        {
            AutosamplerName = name;
            PlateFormatString = formatString;
        }
    }

    /// <summary>
    /// Class to store the formatting display values to use for the Universal Carousel Plate IDs 
    /// </summary>
    internal class UPlateFormat
    {
        /// <summary>
        /// The user friendly ID to apply to the universal plate
        /// </summary>
        public string PlateId;
        /// <summary>
        /// The plate Number
        /// </summary>
        public int PlateNum;
        /// <summary>
        /// The format string that is available to select for any of the standard plate type
        /// </summary>
        public string Format;

        /// <summary>
        /// Initializes a new instance of the <see cref="UPlateFormat"/> class.
        /// </summary>
        /// <param name="numericID">The numeric id.</param>
        /// <param name="plateFormat">The plate format.</param>
        public UPlateFormat(string numericID, string plateFormat)
        {
            // PlateId keeps the raw attribute text even when it is not numeric, so the displayed
            // text survives while PlateNum falls back.
            PlateId = numericID;
            Format = plateFormat;
            if (!int.TryParse(numericID, out PlateNum))
            {
                // A non-numeric PLATENUM becomes -1 so that lookups by plate number in GetUPlateID
                // never match it by accident.
                PlateNum = -1;
            }
        }
    }

    /// <summary>
    /// General purpose class for storing an application parameter
    /// </summary>
    public class AppParameter
    {
        /// <summary>
        /// The parameter name
        /// </summary>
        public string ParameterName;
        /// <summary>
        /// The parameter value
        /// </summary>
        public string ParameterString;

        /// <summary>
        /// Initializes a new instance of the <see cref="AppParameter"/> class.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="paramString">The parameter string.</param>
        public AppParameter(string name, string paramString)
        {
            ParameterName = name;
            ParameterString = paramString;
        }
    }

    /// <summary>
    /// Class to Help with Autosampler format functionality.  
    /// This class reads the supported formats from the autosampler formats Xml file given to it
    /// Support for the ASX or WPS draft addendums involve formatting the Plate position fields so that some autosamplers 
    /// supported the 2D matrix for fields.  
    /// </summary>
    public class AutoSamplerFormat
    {
        /// <summary>
        /// Gets or sets the error message.
        /// </summary>
        /// <value>
        /// The error message.
        /// </value>
        public string ErrorMsg { get; set; }

        private XmlDocument m_AutoSamplerFormatDoc;
        private XmlNodeList m_AutoSamplerNodes;

        /// <summary>
        /// The name of the autosampler formats file
        /// </summary>
        private readonly string m_AutoSamplerFilename;

        private List<UPlateFormat> m_UPlateFormats;

        /// <summary>
        /// Gets or sets the plate offset.
        /// </summary>
        /// <value>
        /// The plate offset.
        /// </value>
        public string PlateOffset { get; set; } = string.Empty;
        /// <summary>
        /// The selected plate format
        /// </summary>
        public string SelectedPlateFormat = string.Empty;

        /// <summary>
        /// The selected autoSampler name from the .xml file
        /// </summary>
        private string m_SelectedAutoSamplerName;

        /// <summary>
        /// List of all available plate formats from the Xml file opened
        /// </summary>
        internal List<PlateFormat> AutoSamplerPlateFormats;

        /// <summary>
        /// Initializes a new instance of the <see cref="AutoSamplerFormat"/> class.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        public AutoSamplerFormat(string fileName)
        {
            // This tests the literal text "fileName" produced by nameof, not the argument, so the
            // condition is always true and any value, including null, is stored.
            if (!string.IsNullOrEmpty(nameof(fileName)))
            {
                m_AutoSamplerFilename = fileName;
            }
        }

        /// <summary>
        /// The autosampler parameters read from the autosampler formats file
        /// </summary>
        public List<AppParameter> AutoSamplerParameters;

        /// <summary>
        /// Loads the XML into XmlDocument with the AutoSamplerFormats.xsd schema attached.
        /// Reads all the Autosampler nodes.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        private bool LoadXMLIntoDoc(string fileName)
        {
            var schemaSet = new XmlSchemaSet();
            // The schema is looked up beside this assembly, so AutoSamplerFormats.xsd must be
            // deployed next to the DLL; a missing file throws here and GetPlateFormats reports the
            // failure.
            schemaSet.Add("", Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty, "AutoSamplerFormats.xsd"));
            // Attaching the schema set does not validate during Load; validation only happens if
            // Validate is called on the document.
            m_AutoSamplerFormatDoc = new XmlDocument { Schemas = schemaSet };

            m_AutoSamplerFormatDoc.Load(fileName);
            m_AutoSamplerNodes = m_AutoSamplerFormatDoc.GetElementsByTagName("Autosampler");
            // A formats file with no Autosampler elements counts as a failed load, so callers
            // treat an empty file the same as an unreadable one.
            return m_AutoSamplerNodes.Count > 0;
        }

        /// <summary>
        /// Gets all plate formats from the Xml autosampler formats file
        /// </summary>
        /// <returns>True if successfully read all Autosampler types from file</returns>
        public bool GetPlateFormats()
        {
            // The list is rebuilt on every call, so repeated calls from each gateway step never
            // accumulate duplicate autosampler entries.
            AutoSamplerPlateFormats = new List<PlateFormat>();
            try
            {
                if (!LoadXMLIntoDoc(m_AutoSamplerFilename))
                {
                    ErrorMsg = "Failed reading Autosampler formats from: " + m_AutoSamplerFilename;
                    return false;
                }
                else
                {
                    foreach (XmlElement asNode in m_AutoSamplerNodes)
                    {
                        // Missing attributes come back as empty strings, not null, so Trim is
                        // always safe here and an entry may have an empty name or format.
                        PlateFormat asFormat = new PlateFormat(asNode.GetAttribute("ItemName").Trim(), asNode.GetAttribute("FormatValue").Trim());
                        AutoSamplerPlateFormats.Add(asFormat);
                    }
                }
                // Read the tool parameters
                XmlNodeList paramNodes = m_AutoSamplerFormatDoc.GetElementsByTagName("ParameterValues");
                // Parameters are read from anywhere in the document, regardless of which
                // autosampler element they sit under.
                AutoSamplerParameters = new List<AppParameter>();
                foreach (XmlElement paramNode in paramNodes)
                {
                    AutoSamplerParameters.Add(new AppParameter(
                        paramNode.GetAttribute("ItemName").Trim(),
                        paramNode.GetAttribute("Value").Trim()));

                }

                return true;
            }
            catch(Exception e)
            {
                // Any load, parse or schema file failure ends here, leaving
                // AutoSamplerPlateFormats possibly partly filled and AutoSamplerParameters
                // unchanged from a previous call.
                ErrorMsg = "Failed reading Autosampler formats - " + e.Message;
                return false;
            }
        }

        /// <summary>
        /// Sets the SelectedPlateFormat class object to the appropriate formatting for the 
        /// given autoSamplerName.  Returns the format otherwise string.empty if not found
        /// </summary>
        /// <param name="autoSamplerName"></param>
        /// <returns></returns>
        public string SelectPlateFormat(string autoSamplerName)
        {
            SelectedPlateFormat = string.Empty;
            // The name is remembered even if no format matches it, because GetUPlateFormats uses
            // it later to find the AttachedPlateList.
            m_SelectedAutoSamplerName = autoSamplerName;
            if (!string.IsNullOrEmpty(autoSamplerName))
            {
                // The first entry with an exactly matching, case-sensitive name wins; duplicate
                // names in the file are ignored after the first.
                SelectedPlateFormat = AutoSamplerPlateFormats.FirstOrDefault(x => x.AutosamplerName == autoSamplerName)?.PlateFormatString ?? string.Empty;
            }
            
            return SelectedPlateFormat;
        }

        /// <summary>
        /// Formats the plate values with the correct format for the specific 
        /// </summary>
        /// <param name="plateFormat">The plate format.</param>
        /// <param name="plateNum">The plate number.</param>
        /// <param name="rowNum">The row number.</param>
        /// <param name="colNum">The col number.</param>
        /// <param name="ordNum">The ord number.</param>
        /// <returns>A formatted string</returns>
        internal string FormatForPlate(string plateFormat, string plateNum, string rowNum, string colNum, string ordNum)
        {
            // Padding only adds leading zeros and never truncates, so "1234" stays "1234" for a
            // width of 3.
            char formatChar = '0'; // the character to pad out input displays with.
            ErrorMsg = string.Empty;
            // Without a format or a plate number nothing is produced at all, even if row, column
            // or sequence values are present.
            if (string.IsNullOrEmpty(plateFormat) || string.IsNullOrEmpty(plateNum))
            {
                return string.Empty;
            }
            try
            {
                // The outer Contains checks are only shortcuts; the Replace calls alone decide
                // which tokens are substituted.
                if (plateFormat.Contains("PLATE"))
                {
                    // ~NPLATE~ is replaced before ~NPLATE2~ and ~NPLATE3~; the tildes keep them
                    // distinct, so "7" with ~NPLATE3~ becomes "007".
                    plateFormat = plateFormat.Replace("~NPLATE~", plateNum);
                    plateFormat = plateFormat.Replace("~NPLATE2~", plateNum.PadLeft(2, formatChar));
                    plateFormat = plateFormat.Replace("~NPLATE3~", plateNum.PadLeft(3, formatChar));

                    if (plateFormat.Contains("APLATE"))
                    {
                        // MapToAlpha returns empty for values outside 0 to 26, so ~APLATE~ with
                        // plate "27" disappears from the output.
                        plateFormat = plateFormat.Replace("~APLATE~", MapToAlpha(plateNum));
                    }
                }

                // Row, column and sequence values are not null-checked; a null rowNum throws on
                // PadLeft and the whole result becomes empty with ErrorMsg set.
                if (plateFormat.Contains("ROW"))
                {
                    plateFormat = plateFormat.Replace("~NROW~", rowNum);
                    plateFormat = plateFormat.Replace("~NROW2~", rowNum.PadLeft(2, formatChar));
                    plateFormat = plateFormat.Replace("~NROW3~", rowNum.PadLeft(3, formatChar));
                    if (plateFormat.Contains("AROW"))
                    {
                        plateFormat = plateFormat.Replace("~AROW~", MapToAlpha(rowNum));
                    }
                }

                if (plateFormat.Contains("COL"))
                {
                    plateFormat = plateFormat.Replace("~NCOL~", colNum);
                    plateFormat = plateFormat.Replace("~NCOL2~", colNum.PadLeft(2, formatChar));
                    plateFormat = plateFormat.Replace("~NCOL3~", colNum.PadLeft(3, formatChar));

                    if (plateFormat.Contains("ACOL"))
                    {
                        plateFormat = plateFormat.Replace("~ACOL~", MapToAlpha(colNum));
                    }
                }

                if (plateFormat.Contains("SEQ"))
                {
                    plateFormat = plateFormat.Replace("~NSEQ~", ordNum);
                    plateFormat = plateFormat.Replace("~NSEQ2~", ordNum.PadLeft(2, formatChar));
                    plateFormat = plateFormat.Replace("~NSEQ3~", ordNum.PadLeft(3, formatChar));

                    if (plateFormat.Contains("ASEQ"))
                    {
                        plateFormat = plateFormat.Replace("~ASEQ~", MapToAlpha(ordNum));
                    }
                }

                // Checked last because "~UPLATE~" also contains "PLATE"; the earlier block leaves
                // it untouched since none of its tokens match it.
                if (plateFormat.Contains("UPLATE"))
                {
                    // The universal plate text is looked up by plate number after applying
                    // PlateOffset, and becomes empty if no plate matches.
                    plateFormat = plateFormat.Replace("~UPLATE~", GetUPlateID(plateNum));
                }
            }
            catch (Exception e)
            {
                plateFormat = string.Empty;
                ErrorMsg = "Error formatting plate position values. " + e.Message;
            }

            return plateFormat;
        }

        /// <summary>
        /// Gets the Universal carousel plate string formats.
        /// </summary>
        /// <returns>List of string formats to select from.</returns>
        public IEnumerable<string> GetUPlateStringFormats()
        {
            return GetUPlateFormats().Select(plates => plates.Format);
        }

        /// <summary>
        /// Gets the Universal Carousel Plate formats
        /// </summary>
        /// <returns>List of available Plate formats for the Universal Carousel</returns>
        internal List<UPlateFormat> GetUPlateFormats()
        {
            m_UPlateFormats = new List<UPlateFormat>();

            // look at the Autosampler/AttachedPlateList
            string selectedName = m_SelectedAutoSamplerName ?? string.Empty;
            // Only the autosampler whose ItemName exactly matches the last SelectPlateFormat name
            // is used; with no selection the empty name matches nothing and the list stays empty.
            var xmlNode = m_AutoSamplerFormatDoc.SelectNodes("/Parameters/AutosamplerList/Autosampler")
                ?.Cast<XmlElement>()
                .FirstOrDefault(node => node.HasAttribute("ItemName") && node.GetAttribute("ItemName") == selectedName);

            if (xmlNode != null)
            {
                // Each TextValue of the AttachedPlateList is a plate entry; missing PLATENUM or TEXT
                // attributes give an entry with PlateNum -1 or empty text.
                foreach (XmlElement childNode in xmlNode.SelectNodes("AttachedPlateList/TextValue"))
                {
                    m_UPlateFormats.Add(new UPlateFormat(childNode.GetAttribute("PLATENUM"), childNode.GetAttribute("TEXT")));
                }
            }

            // The field is replaced on each call, so GetUPlateID always sees the list for the
            // current selection.
            return m_UPlateFormats;
        }

        /// <summary>
        /// Gets the plate text of the AttachedPlateList entries available for the selected auto sampler
        /// XSD Format example 
        /// &lt;AttachedPlateList&gt;
        /// &lt;TextValue PLATENUM="0" TEXT="FIRST"/&gt;
        /// &lt;TextValue PLATENUM="1" TEXT="VT"/&gt;
        /// &lt;TextValue PLATENUM="2" TEXT="BOTTLE"/&gt;
        /// &lt;TextValue PLATENUM="3" TEXT="MTP"/&gt;
        /// &lt;TextValue PLATENUM="4" TEXT="DWP"/&gt;
        /// &lt;/AttachedPlateList&gt;
        /// </summary>
        /// <param name="plateNum">The 0 based index of the plate.</param>
        /// <returns> the plate text for the plate number after applying the selected plate offset</returns>
        private string GetUPlateID(string plateNum)
        {
            string plateIDString = string.Empty;
            try
            {
                ErrorMsg = string.Empty;
                if (string.IsNullOrEmpty(plateNum))
                {
                    return string.Empty;
                }

                // Get actual plate number if there has been offset added
                int.TryParse(plateNum, out int plateId);
                GetUPlateFormats();

                // PlateOffset holds the TEXT the user picked as the first plate; an empty or
                // unknown offset leaves the plate number unchanged.
                UPlateFormat offsetPlate = m_UPlateFormats.FirstOrDefault(p => p.Format.Equals(PlateOffset));
                if (offsetPlate != null)
                {
                    // The offset is relative to plate 1, so with first plate "MTP" (PLATENUM 3) a
                    // plate number of 1 maps to 1 + 2 = 3, giving "MTP".
                    int offset = offsetPlate.PlateNum - 1;
                    plateId = plateId + offset;
                }

                // When plate numbers repeat, the first entry in file order is used; no match
                // yields an empty string.
                var selectedFormat = m_UPlateFormats.FirstOrDefault(p => p.PlateNum == plateId);
                if (selectedFormat != null)
                {
                    plateIDString = selectedFormat.Format;
                }

                return plateIDString;
            }
            catch (Exception e)
            {
                ErrorMsg = "Error formatting plate position values. " + e.Message;
                return string.Empty;
            }
        }

        /// <summary>
        /// Converts a 0-26 integer value to its expected alpha based value example MAP_TO_ALPHA("0") = "_"
        /// MAP_TO_ALPHA("26") = "Z" etc. 
        /// </summary>
        /// <param name="input">The input.</param>
        /// <returns> string value of the integer values alpha equivalent</returns>
        private string MapToAlpha(string input)
        {
            // Index 0 maps to "_" so that 1 is "A" and 26 is "Z"; for example "3" gives "C".
            List<char> alphabet = new List<char>();
            alphabet.AddRange("_ABCDEFGHIJKLMNOPQRSTUVWXYZ".ToCharArray());

            // Non-numeric or out-of-range input gives an empty string instead of throwing, so a
            // bad value only blanks its token.
            if (int.TryParse(input, out int value))
            {
                if (value >= 0 && value <= 26)
                {
                    return alphabet[value].ToString();
                }
            }

            return string.Empty;
        }
    }
}
