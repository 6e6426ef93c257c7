using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Schema;
using Thermo.Chromeleon.WatsonGateway.Properties;

namespace Thermo.Chromeleon.WatsonGateway
{
    /// <summary>
    /// COM gateway between Watson LIMS and Chromeleon.
    /// Creates a sequence from the LIMS sample list in three steps (instrument and autosampler, eWorkflow, plate offset
    /// and injection volume, then submit) and returns the peak results of a selected sequence in three steps.
    /// </summary>
    [ProgId("ChromeleonGateway.clsInstGateway")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(IChromeleonGatewayEvents))]
    [Guid(ClassId)]
    [ComVisible(true)]
    public class ChromeleonGateway : ReferenceCountedObject, IChromeleonGateway, IDisposable
    {
        /// <summary>
        /// These GUIDs identify the COM class and interfaces to registered clients; changing them
        /// breaks existing registrations.
        /// </summary>
        internal const string ClassId = "AFEC6248-346F-47CD-98ED-73D6948EF4BC";
        internal const string InterfaceId = "938C3C64-0A31-48E7-A53B-A7312CBAFBC2";
        internal const string EventsId = "0E83EFE3-00C0-448A-8CA3-F641EF4E400C";

        /// <summary>
        /// The HRESULTs that CMGatewayClassFactory fails with.
        /// </summary>
        internal const int CLASS_E_NOAGGREGATION = unchecked((int)0x80040110);
        internal const int E_NOINTERFACE = unchecked((int)0x80004002);

        private ChromeleonSdkHelper m_Helper;
        private XmlDocument m_LIMLDocument;
        // Root Element of XML Document for method being processed
        private XmlElement m_XMLRunElement;
        // Key XML elements and their attributes use to provide unique identifiers in ResultMethod and Parameter XML
        #region Watson XML Key Name Definitions
        internal const string DEBUG_MODE = "DebugMode";
        internal const string ERROR_MESSAGE = "ErrorMessage";
        internal const string ID = "ID";
        internal const string INSTRUMENT = "Instrument";
        internal const string ITEM_NAME = "ItemName";
        internal const string LOG_IN = "LogIn";
        internal const string RESULT_FILE = "ResultFile";
        internal const string SEQUENCE_FILE = "SequenceFile";
        internal const string STUDY_NAME = "StudyName";
        internal const string VALUE = "Value";
        #endregion
        internal const string INSTR_TIMEOUT = "InstrumentConnectionTimeoutInMilliseconds";
        internal const int INSTR_TIMEOUT_DEFAULT = 20000;
        private static readonly log4net.ILog s_Log = log4net.LogManager.GetLogger(typeof(ChromeleonGateway));

        #region Chromeleon XML User and Sample Parameter Key Definitions
        internal const string INSTRUMENT_KEY = "INSTRUMENT";
        internal const string AUTOSAMPLER_KEY = "AUTOSAMPLER";
        internal const string EWORKFLOW_KEY = "EWORKFLOW";
        internal const string SEQUENCE_KEY = "SEQUENCE";
        internal const string SAMPLENAME_KEY = "SAMPLENAME";
        internal const string PLATE_OFFSET_KEY = "PLATEOFFSET";
        internal const string AREA_KEY = "AREA";
        internal const string HEIGHT_KEY = "HEIGHT";
        internal const string RETENTIONTIME_KEY = "RETENTIONTIME";
        internal const string INJVOL_KEY = "INJVOL";
        internal const string USER_PARAMS_KEY = "//Run/UserParameters";
        internal const string SAMPLE_KEY = "//Run/Sample";
        #endregion
        // Name of the Auto Sampler formats file
        internal const string DEFAULT_AS_FILE = "ChromeleonAutoSamplerFormats.xml";

        internal bool m_DebugMode;
        private readonly string m_SaveDirectory;
        private readonly AutoSamplerFormat autoSamplerFormatInfo;

        /// <summary>
        /// Instrument timeout in milli-seconds
        /// </summary>
        internal static int InstrumentTimeout;

        /// <summary>
        /// ComRegisterFunction called when the assembly is registered for COM.
        /// </summary>
        /// <param name="t">The type being registered</param>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [ComRegisterFunction]
        public static void Register(Type t)
        {
            try
            {
                // Rethrowing after printing makes registration fail visibly instead of leaving a
                // half-registered local server.
                COMHelper.RegasmRegisterLocalServer(t);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                throw;
            }
        }

        /// <summary>
        /// ComUnregisterFunction called when the assembly is unregistered for COM.
        /// </summary>
        /// <param name="t">The type being unregistered</param>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [ComUnregisterFunction]
        public static void Unregister(Type t)
        {
            try
            {
                COMHelper.RegasmUnregisterLocalServer(t);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                throw;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ChromeleonGateway"/> class.
        /// Reads the debug mode and instrument timeout settings and prepares the autosampler formats.
        /// </summary>
        public ChromeleonGateway()
        {
            s_Log.Debug("Starting ChromeleonGateway...");

            // Retrieve the debug mode application parameter 
            bool.TryParse(ConfigurationManager.AppSettings.Get(DEBUG_MODE), out m_DebugMode);
            if (m_DebugMode)
            {
                // Allow saving of sequence, parameter, or result xml in temporary directory for debugging Watson LIMS calls
                m_SaveDirectory = Path.GetTempPath();
            }

            // Gets the instrument timeout from the application configuration settings 
            if (!int.TryParse(ConfigurationManager.AppSettings[INSTR_TIMEOUT], out InstrumentTimeout))
            {
                InstrumentTimeout = INSTR_TIMEOUT_DEFAULT;
            }

            // Check for auto sampler formats file
            string asFilename = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty, DEFAULT_AS_FILE);
            autoSamplerFormatInfo = new AutoSamplerFormat(asFilename);

            // These calls run on every construction; SetCompatibleTextRenderingDefault throws if a
            // window was already created in the process.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ChromeleonGateway"/> class with an existing
        /// Authenticated Chromeleon Service Connection.
        /// </summary>
        /// <param name="helper">Valid connection between Watson and Chromeleon</param>
        internal ChromeleonGateway(ChromeleonSdkHelper helper) : this()
        {
            m_Helper = helper;
            // Set after this() has read the configuration, so it overrides any DebugMode setting
            // for helper-injected instances.
            m_DebugMode = false;  // Never run the gateway in Debug Mode when using this constructor 
        }


        ~ChromeleonGateway()
        {
            // The finalizer disposes the helper even if Dispose already ran; the null-conditional
            // only protects against a helper never created.
            Dispose();
        }

        /// <summary>
        /// Step 1 of Interface Gateway Method process initiated by Watson LIMS
        /// </summary>
        /// <param name="as_XML">Xml document containing user and sample information</param>
        /// <returns></returns>
        public bool RequestSequenceMethodXML(ref string as_XML)
        {
            try
            {
                // Returning here runs the finally block; with no document loaded it hands the
                // caller's XML back unchanged.
                if (!LoadXMLIntoDoc(as_XML)) { return false; }

                if (!ChromeleonSdkHelper.IsLoggedOn)
                {
                    LogErrorMessage(Resources.NotLoggedOn);
                    return false;
                }

                // Instrument user parameters
                List<string> instruments = ChromeleonSdkHelper.GetInstrumentList();
                if (instruments == null || !instruments.Any())
                {
                    LogErrorMessage(Resources.NoInstrumentsToSelect);
                    return false;
                }

                XmlUtilities.XmlAddUserParameters(m_XMLRunElement, Resources.PleaseSelectAnInstrument, string.Empty, "String", "Y", INSTRUMENT_KEY, false, instruments);


                // AutoSampler user parameters
                List<string> asNames = new List<string>();
                // A missing or empty formats file does not fail this step; the autosampler choice
                // is left out and the error is written to the run element.
                if (autoSamplerFormatInfo.GetPlateFormats())
                {
                    for (int i = 0; i < autoSamplerFormatInfo.AutoSamplerPlateFormats.Count; i++)
                    {
                        asNames.Add(autoSamplerFormatInfo.AutoSamplerPlateFormats[i].AutosamplerName);
                    }
                    XmlUtilities.XmlAddUserParameters(m_XMLRunElement, Resources.PleaseSelectAnAutosampler, string.Empty, "String", "Y", AUTOSAMPLER_KEY, false, asNames);
                }
                else
                {
                    LogErrorMessage(autoSamplerFormatInfo.ErrorMsg);
                }

                // The step reports success even when an autosampler error message was recorded, so
                // Watson still shows the instrument choice.
                return true;
            }
            catch (Exception e)
            {
                LogErrorMessage(e.Message);
                return false;
            }
            finally
            {
                // The debug copy is saved before the output string is set; a failed save throws
                // from finally and the caller does not get the updated XML.
                if (m_DebugMode)
                {
                    m_LIMLDocument?.Save(m_SaveDirectory + "CreateSeqStep1.xml");
                }

                // Always return the method xml so that Watson can do it's processing at the end.
                as_XML = m_LIMLDocument?.OuterXml ?? as_XML;
            }
        }

        /// <summary>
        /// Step 2 of Interface Gateway Method process initiated by Watson LIMS
        /// </summary>
        /// <param name="as_XML">Xml document containing user and sample information</param>
        /// <returns></returns>
        public bool RequestSequenceParamXML(ref string as_XML)
        {
            try
            {
                if (!LoadXMLIntoDoc(as_XML)) { return false; }

                // Retrieve the user parameter values from previous step (instrument and/or autosampler)
                XmlNodeList userNodeList = m_LIMLDocument.SelectNodes(USER_PARAMS_KEY);
                string instrument = string.Empty;
                string autoSampler = string.Empty;

                // If a parameter appears more than once, the last occurrence wins.
                foreach (XmlElement userNode in userNodeList)
                {
                    if (userNode.GetAttribute(ITEM_NAME) == INSTRUMENT_KEY)
                    {
                        instrument = userNode.GetAttribute(VALUE);
                    }

                    if (userNode.GetAttribute(ITEM_NAME) == AUTOSAMPLER_KEY)
                    {
                        autoSampler = userNode.GetAttribute(VALUE);
                    }
                }

                // The login check comes after reading the parameters but before any SDK call.
                if (!ChromeleonSdkHelper.IsLoggedOn)
                {
                    LogErrorMessage(Resources.NotLoggedOn);
                    return false;
                }

                if (string.IsNullOrEmpty(instrument))
                {
                    LogErrorMessage(Resources.NoInstrument);
                    return false;
                }

                List<string> eworkflows = ChromeleonSdkHelper.GetEWorkflowList(instrument);
                if (eworkflows == null || !eworkflows.Any())
                {
                    LogErrorMessage(Resources.NoWorkflowsToSelect);
                    return false;
                }

                XmlUtilities.XmlAddUserParameters(m_XMLRunElement, Resources.PleaseSelectAnEworkflow, string.Empty, "String", "Y", EWORKFLOW_KEY, false, eworkflows);


                // The autosampler name from step 1 is only used to choose plate offsets; an empty
                // or unknown name gives no offset choices.
                if(autoSamplerFormatInfo.GetPlateFormats())
                {
                    // This sets the selectedplateFormat to the appropriate format string for specific autoSampler
                    autoSamplerFormatInfo.SelectPlateFormat(autoSampler);

                    // AutoSampler plate offset user parameters
                    IEnumerable<string> availableFormats = autoSamplerFormatInfo.GetUPlateStringFormats();
                    // The plate offset question is added only when the selected autosampler lists
                    // attached plates.
                    if (availableFormats.Any())
                    {
                        XmlUtilities.XmlAddUserParameters(m_XMLRunElement, Resources.PleaseSelectFirstPlate, string.Empty, "String", "Y", PLATE_OFFSET_KEY, false, availableFormats);
                    }
                }

                // inject volume
                XmlUtilities.XmlAddUserParameters(m_XMLRunElement, Resources.PleaseEnterAnInjectionVolume, string.Empty, "String", "Y", INJVOL_KEY, true, null);

                return true;
            }
            catch (Exception e)
            {
                LogErrorMessage(e.Message);
                return false;
            }
            finally
            {
                as_XML = m_LIMLDocument?.OuterXml ?? as_XML;

                if (m_DebugMode)
                {
                    m_LIMLDocument?.Save(m_SaveDirectory + "CreateSeqStep2.xml");
                }
            }
        }

        /// <summary>
        /// Final Step of Interface Gateway Method process initiated by Watson LIMS
        /// </summary>
        /// <param name="as_XML">Xml document containing user and sample information</param>
        /// <returns></returns>
        public bool SubmitSequenceXML(ref string as_XML)
        {
            string eworkflow = string.Empty;
            string instrument = string.Empty;
            List<Sample> samples = new List<Sample>();
            string injectionVol = string.Empty;
            string autoSampler = string.Empty;
            string plateOffset = string.Empty;

            try
            {
                if (!LoadXMLIntoDoc(as_XML)) { return false; }

                // Retrieve the user and sample parameters.
                XmlNodeList userNodeList = m_LIMLDocument.SelectNodes(USER_PARAMS_KEY);
                foreach (XmlElement userNode in userNodeList)
                {
                    switch (userNode.GetAttribute(ITEM_NAME))
                    {
                        case INSTRUMENT_KEY:
                            instrument = userNode.GetAttribute(VALUE);
                            break;
                        case AUTOSAMPLER_KEY:
                            autoSampler = userNode.GetAttribute(VALUE);
                            break;
                        case EWORKFLOW_KEY:
                            eworkflow = userNode.GetAttribute(VALUE);
                            break;
                        case INJVOL_KEY:
                            injectionVol = userNode.GetAttribute(VALUE);
                            break;
                        case PLATE_OFFSET_KEY:
                            plateOffset = userNode.GetAttribute(VALUE);
                            break;
                    }
                }

                if (string.IsNullOrEmpty(instrument))
                {
                    LogErrorMessage(Resources.NoInstrument);
                    return false;
                }

                if (string.IsNullOrEmpty(eworkflow))
                {
                    LogErrorMessage(Resources.NoWorkflow);
                    return false;
                }

                if(autoSamplerFormatInfo.GetPlateFormats())
                {
                    // This sets the selectedplateFormat to the appropriate format string for specific autoSampler, This still 
                    // works to select correct string even if the offset is string.empty
                    autoSamplerFormatInfo.SelectPlateFormat(autoSampler);
                    // An empty offset is valid and means plate numbers are used unshifted when
                    // formatting positions.
                    autoSamplerFormatInfo.PlateOffset = plateOffset;
                }

                // Retrieve the samples
                XmlNodeList sampleNodeList = m_LIMLDocument.SelectNodes(SAMPLE_KEY);
                foreach (XmlElement sampleNode in sampleNodeList)
                {
                    // The shared formatter is passed to every sample, so each sample is formatted
                    // with the autosampler and offset chosen above.
                    samples.Add(new Sample(sampleNode, autoSamplerFormatInfo, injectionVol, out string error));

                    // The first sample with an error stops the whole submission and no sequence is
                    // created.
                    if (!string.IsNullOrEmpty(error))
                    {
                        LogErrorMessage(error);
                        return false;
                    }
                }

                // Retrieve the LIMS StudyName (fixed vocabulary) and unique ID (may be non-unique) attributes
                string studyName = m_XMLRunElement.GetAttribute(STUDY_NAME);
                string id = m_XMLRunElement.GetAttribute(ID);

                // Logon is checked only after all samples are built, so sample errors are reported
                // even without a Chromeleon session.
                if (!ChromeleonSdkHelper.IsLoggedOn)
                {
                    LogErrorMessage(Resources.NotLoggedOn);
                    return false;
                }

                string sequence = ChromeleonSdkHelper.CreateSequence(instrument, eworkflow, studyName, id, samples);

                // A null sequence means that the instrument could not be connected or controlled.
                if (sequence != null)
                {
                    XmlUtilities.XmlCreateElement(m_XMLRunElement, SEQUENCE_FILE).InnerText =
                        string.Format(Resources.CMSequenceDisplayText, sequence);
                }
                else
                {
                    LogErrorMessage(Resources.InstrumentNotAvailable);
                    return false;
                }

                return true;
            }
            catch (Exception e)
            {
                LogErrorMessage(e.Message);
                return false;
            }
            finally
            {
                as_XML = m_LIMLDocument?.OuterXml ?? as_XML;

                if (m_DebugMode)
                {
                    m_LIMLDocument?.Save(m_SaveDirectory + "CreateSeqStep3.xml");
                }
            }
        }

        /// <summary>
        /// First Step of Get Results Gateway Method process initiated by Watson LIMS
        /// </summary>
        /// <param name="as_XML">Xml document containing user and sample information</param>
        /// <returns></returns>
        public bool RequestresultMethodXML(ref string as_XML)
        {
            try
            {
                // No Chromeleon call is made in this step; the validated XML is only echoed back.
                return LoadXMLIntoDoc(as_XML);
            }
            finally
            {
                if (m_DebugMode)
                {
                    // Save Results parameter method for debugging
                    m_LIMLDocument?.Save(m_SaveDirectory + "ReqResultStep1.xml");
                }

                as_XML = m_LIMLDocument?.OuterXml ?? as_XML;
            }
        }

        /// <summary>
        /// Second Step of Get Results Gateway Method process initiated by Watson LIMS
        /// </summary>
        /// <param name="as_XML">Xml document containing user and sample information</param>
        /// <returns>True if was able to create parameter xml document object</returns>
        public bool RequestResultParamXML(ref string as_XML)
        {
            try
            {
                if (!LoadXMLIntoDoc(as_XML)) { return false; }

                string studyName = m_XMLRunElement.GetAttribute(STUDY_NAME);
                string id = m_XMLRunElement.GetAttribute(ID);

                if (!ChromeleonSdkHelper.IsLoggedOn)
                {
                    LogErrorMessage(Resources.NotLoggedOn);
                    return false;
                }

                // Sequences are found by the LIMS study name and ID; since the ID may not be
                // unique, several sequences can be listed.
                List<string> sequences = ChromeleonSdkHelper.GetSequenceList(studyName, id);

                if (sequences == null || !sequences.Any())
                {
                    LogErrorMessage(Resources.NoSequencesToSelect);
                    return false;
                }

                XmlUtilities.XmlAddUserParameters(m_XMLRunElement, Resources.PleaseSelectASequence, string.Empty, "String", "Y", SEQUENCE_KEY, false, sequences);

                return true;
            }
            catch (Exception e)
            {
                LogErrorMessage(e.Message);
                return false;
            }
            finally
            {
                if (m_DebugMode)
                {
                    // Save Results parameter method for debugging
                    m_LIMLDocument?.Save(m_SaveDirectory + "ReqResultStep2.xml");
                }

                as_XML = m_LIMLDocument?.OuterXml ?? as_XML;
            }
        }

        /// <summary>
        /// Final step of Get Results method of Gateway process initiated by Watson LIMS
        /// </summary>
        /// <param name="as_XML">Xml document object with results.</param>
        /// <returns></returns>
        public bool GetResultsXML(ref string as_XML)
        {
            try
            {
                if (!LoadXMLIntoDoc(as_XML)) { return false; }

                string sequenceName = string.Empty;

                // Add Sample Name retrieval type
                XmlUtilities.XmlAddIdTypeElement(m_XMLRunElement, SAMPLENAME_KEY);

                // Retrieve the sequence name of the result we want to retrieve
                foreach (XmlElement userNode in m_LIMLDocument.SelectNodes(USER_PARAMS_KEY))
                {
                    if (userNode.GetAttribute(ITEM_NAME) == SEQUENCE_KEY)
                    {
                        sequenceName = userNode.GetAttribute(VALUE);
                    }
                }

                if (string.IsNullOrEmpty(sequenceName))
                {
                    LogErrorMessage(Resources.NoSequence);
                    return false;
                }

                if (!ChromeleonSdkHelper.IsLoggedOn)
                {
                    LogErrorMessage(Resources.NotLoggedOn);
                    return false;
                }

                // Retrieve result information from Chromeleon
                Uri resultsUri = ChromeleonSdkHelper.GetSequenceUri(sequenceName);
                IEnumerable<SampleResult> resultsInfo = ChromeleonSdkHelper.GetResults(resultsUri);

                // Add sequence name to results element 
                XmlUtilities.XmlCreateElement(m_XMLRunElement, RESULT_FILE).InnerText =
                    string.Format(Resources.CMSequenceDisplayText, resultsUri);

                string ResultValue(double value)
                {
                    // -1 marks a missing peak and is reported with the not-found text instead of a
                    // number.
                    if (value == -1)
                    {
                        return Resources.NoPeakFound;
                    }
                    else
                    {
                        // Invariant culture keeps the decimal point independent of the Windows
                        // regional settings.
                        return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
                    }
                }

                foreach (SampleResult sampleResult in resultsInfo)
                {
                    // Results without a sample name are skipped, since the name identifies the
                    // sample to Watson.
                    if (!string.IsNullOrEmpty(sampleResult.SampleName))
                    {
                        XmlElement resultsElement = XmlUtilities.XmlAddSample(m_XMLRunElement, sampleResult.SampleName, "UNKNOWN", sampleResult.SampleName, string.Empty, string.Empty);

                        foreach (Peak peak in sampleResult.Peaks)
                        {
                            // Watson does not want peaks with 0 value retention time.
                            if (peak.RetentionTime != 0)
                            {
                                XmlUtilities.XmlAddResultElement(resultsElement, peak.PeakName, AREA_KEY, ResultValue(peak.Area), peak.AreaUnits);
                                XmlUtilities.XmlAddResultElement(resultsElement, peak.PeakName, HEIGHT_KEY, ResultValue(peak.Height), peak.HeightUnits);
                                XmlUtilities.XmlAddResultElement(resultsElement, peak.PeakName, RETENTIONTIME_KEY, ResultValue(peak.RetentionTime), peak.RTUnits);
                            }
                        }
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                LogErrorMessage(e.Message);
                return false;
            }
            finally
            {
                // Always set the results, so that error can be returned to LIMS
                as_XML = m_LIMLDocument?.OuterXml ?? as_XML;

                if (m_DebugMode)
                {
                    // Save Results method for debugging
                    m_LIMLDocument?.Save(m_SaveDirectory + "ReqResultStep3.xml");
                }
            }
        }

        /// <summary>
        /// If the ChromeleonSdkHelper exists, return that, otherwise create a new one.
        /// </summary>
        internal ChromeleonSdkHelper ChromeleonSdkHelper => m_Helper ?? (m_Helper = new ChromeleonSdkHelper(false));

        #region Xml Data Loading Helper Methods

        /// <summary>
        /// Load a method's or parameter's XML document into the Xml Document validated against LIML.xsd
        /// </summary>
        ///<param name="as_XML">XML from Watson</param>
        /// <returns>True if XML document object is able to be created</returns>
        internal bool LoadXMLIntoDoc(string as_XML)
        {
            try
            {
                // Look for the LIML.xsd in the same directory as the entry assembly
                XmlSchemaSet schemaSet = new XmlSchemaSet();
                // The entry assembly is preferred; when there is none, the calling assembly's
                // folder is where LIML.xsd must be.
                string directory = Path.GetDirectoryName((Assembly.GetEntryAssembly() ?? Assembly.GetCallingAssembly()).Location);
                schemaSet.Add("", Path.Combine(directory, "LIML.xsd"));

                // Initialize the XMLDocument by reading the XML string with schema validation
                m_LIMLDocument = new XmlDocument { Schemas = schemaSet };
                var settings = new XmlReaderSettings
                {
                    Async = false,
                    Schemas = schemaSet,
                    ValidationType = ValidationType.Schema
                };

                // Create the XmlReader object.
                using (XmlReader reader = XmlReader.Create(new StringReader(as_XML), settings))
                {
                    // Parse the file.
                    m_LIMLDocument.Load(reader);
                }


                // Success also requires a Run element; without it m_XMLRunElement is not usable by
                // LogErrorMessage.
                return XmlUtilities.XmlGetRunElement(m_LIMLDocument, out m_XMLRunElement);
            }
            catch (Exception ex)
            {
                // Load failures are only logged, not written to the run element, because there may
                // be no valid document to write into. The document is dropped, so the steps neither
                // return nor save a partial one, nor one from an earlier call.
                s_Log.Error(ex);
                m_LIMLDocument = null;
                return false;
            }
        }

        #endregion

        #region Wrap up the data set into an XML format to communicate back to the client

        private void LogErrorMessage(string newErrorMsg)
        {
            // Add error message to the error message attribute of the run/Error node.
            m_XMLRunElement.SetAttribute(ERROR_MESSAGE, newErrorMsg);
            s_Log.Error(newErrorMsg);
        }
        #endregion

        public void Dispose()
        {
            // Only a created helper is disposed; a gateway that never made an SDK call has nothing
            // to release.
            m_Helper?.Dispose();
        }

    }
}
