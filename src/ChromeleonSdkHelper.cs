/*
 * Wraps a Chromeleon SDK session: the constructor opens an SDK scope and logs on, and Dispose
 * releases that scope. GetInstrumentList fills m_Instruments, and GetEWorkflowList uses an
 * instrument from that map to fill m_Workflows from the configured data vaults. CreateSequence
 * reads both maps, so it only works with names returned by those two calls. GetSequenceList finds
 * sequences carrying the study and run custom fields that CreateSequence writes and fills
 * m_Sequences for GetSequenceUri, whose URI GetResults then reads peak values from. Each listing
 * call clears its map first, so the maps only hold the latest listing.
 */
namespace Thermo.Chromeleon.WatsonGateway
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Linq;
    using System.Transactions;

    using log4net;

    using Thermo.Chromeleon.Sdk.Common;
    using Thermo.Chromeleon.Sdk.Interfaces.Common;
    using Thermo.Chromeleon.Sdk.Interfaces.Data;
    using Thermo.Chromeleon.Sdk.Interfaces.Evaluation;
    using Thermo.Chromeleon.Sdk.Interfaces.Instruments;
    using Thermo.Chromeleon.Sdk.Interfaces.Types;
    using Thermo.Chromeleon.Sdk.Interfaces.Types.Collections;
    using Thermo.Chromeleon.Sdk.Utilities;
    using Thermo.Chromeleon.WatsonGateway.Properties;

    /// <summary>
    /// This class handles interactions with the Chromeleon 7 Server using the Chromeleon SDK.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("StyleCop.CSharp.DocumentationRules", "SA1649:FileHeaderFileNameDocumentationMustMatchTypeName", Justification = "Class just needs Chromeleon SDK wrapper")]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    internal class ChromeleonSdkHelper : IDisposable
    {
        /// <summary>
        /// One logger shared by all instances.
        /// </summary>
        private static readonly ILog s_Log = LogManager.GetLogger(typeof(ChromeleonSdkHelper));

        /// <summary>
        /// Stays null when skipSdk is true, or when the scope constructor itself throws; Dispose
        /// and the catch block both use a null-conditional call.
        /// </summary>
        private readonly CmSdkScope m_SdkScope;
        /// <summary>
        /// Keyed by the display name built from Resources.InstrumentFormat with the instrument and
        /// server name; an unknown key throws KeyNotFoundException in every reader, caught only in
        /// GetEWorkflowList and GetFirstSamplerPosition.
        /// </summary>
        protected readonly Dictionary<string, IInstrument> m_Instruments = new Dictionary<string, IInstrument>();
        /// <summary>
        /// Key is the upper-cased server name, vault and workflow joined by backslashes, e.g.
        /// server "lab1", vault "Data", workflow "Assay" gives "LAB1\Data\Assay"; the value is the
        /// workflow URL.
        /// </summary>
        protected readonly Dictionary<string, Uri> m_Workflows = new Dictionary<string, Uri>();
        /// <summary>
        /// Key is the upper-cased server name followed by the sequence URL path with slashes turned
        /// into backslashes.
        /// </summary>
        protected readonly Dictionary<string, Uri> m_Sequences = new Dictionary<string, Uri>();

        /// <summary>
        /// These field names are written onto new sequences by CreateSequence and matched by
        /// SearchForSequences, so both sides must keep the same names for earlier sequences to be
        /// found.
        /// </summary>
        private const string WATSON_RUN = "Watson Run";
        private const string WATSON_STUDY = "Watson Study";
        private const string WATSON_STUDY_DESC = "Watson Study ID";
        private const string WATSON_ID_DESC = "Watson Run ID";

        /// <summary>
        /// Initializes a new instance of the <see cref="ChromeleonSdkHelper"/> class.
        /// <param name="skipSdk">Whether or not to skip the SDK. This should only be used during testing on machines without chromeleon.</param>
        /// </summary>
        public ChromeleonSdkHelper(bool skipSdk = false)
        {
            // With skipSdk no scope or logon exists, yet the other members still call CmSdk
            // directly.
            if (skipSdk)
            {
                return;
            }

            // Every exception is logged and swallowed, so construction always succeeds; callers
            // learn the logon state only from IsLoggedOn.
            try
            {
                s_Log.Debug("Initializing SDK helper...");
                // The scope is opened before the logon call so the logon runs inside it.
                m_SdkScope = new CmSdkScope();
                CmSdk.Logon.DoLogon();
                s_Log.InfoFormat("Logging on as {0} (user mode)", CmSdk.Logon.LoggedOnUserName);
            }
            catch (SdkException ex)
            {
                s_Log.Error("SdkException", ex);
            }
            catch (Exception ex)
            {
                // Only adds a log entry; control then falls through to the general error log.
                if (ex.InnerException is SdkException)
                {
                    s_Log.Error("Inner SDK Exception", ex);
                }

                s_Log.Error("Exiting after exception", ex);
                // Only this branch disposes the scope; after an SdkException it stays open until
                // Dispose.
                m_SdkScope?.Dispose();
            }
        }

        /// <summary>
        /// Read from the SDK on each access, not cached.
        /// </summary>
        internal virtual bool IsLoggedOn => CmSdk.Logon.IsLoggedOn;

        /// <summary>
        /// Gets the list of local instrument names as defined in the Chromeleon server.
        /// We check information that may be stored locally in Chromeleon and only query other instrument servers
        /// if there are no instruments defined locally. The full instrument information could be
        /// queried from the associated Instrument Server, but the local instrument name is
        /// expected to be easier for the end user to work with.
        /// </summary>
        /// <returns>The list of instruments</returns>
        internal virtual List<string> GetInstrumentList()
        {
            // Add throws ArgumentException if two instruments format to the same key, leaving the
            // map partly filled.
            m_Instruments.Clear();
            foreach (IInstrument instrument in CmSdk.GetInstrumentAccess().Instruments)
            {
                m_Instruments.Add(string.Format(Resources.InstrumentFormat, instrument.Name, instrument.ServerName), instrument);
            }

            return m_Instruments.Keys.ToList();
        }

        /// <summary>
        /// Gets a list of all eWorkflows available for the given instrument.
        /// </summary>
        /// <param name="instrName">The locally stored instrument name</param>
        /// <returns>The list of workflow names</returns>
        internal virtual List<string> GetEWorkflowList(string instrName)
        {
            m_Workflows.Clear();

            // Only vaults allowed by the configuration filter in GetDataVaults are searched.
            foreach (IDataVault vault in GetDataVaults())
            {
                try
                {
                    // A name missing from m_Instruments throws here, and the catch below turns
                    // that into an empty result for every vault.
                    var instrumentList = new List<IInstrument> { m_Instruments[instrName] };

                    // A duplicate key makes Add throw, which skips the rest of this vault's
                    // workflows but not the other vaults.
                    foreach (IWorkflow workflow in vault.GetWorkflows(instrumentList))
                    {
                        m_Workflows.Add(vault.Server.Name.ToUpper() + "\\" + vault.Name + "\\" + workflow.Name, workflow.Url);
                    }
                }
                catch (Exception ex)
                {
                    // Failures are logged per vault at debug level only, so one failing vault does
                    // not stop the others.
                    s_Log.Debug(ex);
                }
            }

            return m_Workflows.Keys.ToList();
        }

        /// <summary>
        /// Gets the first sampler position for the given instrument.
        /// </summary>
        /// <param name="instrName">The instrument name</param>
        /// <returns>The sampler vial position</returns>
        internal virtual string GetFirstSamplerPosition(string instrName)
        {
            try
            {
                // An unknown name throws here and the catch returns an empty string.
                IInstrument instrument = m_Instruments[instrName];
                // Wait returns false when the connection does not finish within the timeout, which
                // gives an empty string.
                if ((instrument != null) && instrument.ConnectAsync().Wait(ChromeleonGateway.InstrumentTimeout))
                {
                    IPositionResult positionResult = instrument.GetSamplerPositions();
                    if (positionResult != null)
                    {
                        if (positionResult.ErrorMessage == null)
                        {
                            // The first reported position as text, or empty when the sampler
                            // reports none.
                            return positionResult.Positions.FirstOrDefault()?.ToString() ?? string.Empty;
                        }

                        s_Log.DebugFormat("Error getting sampler positions: " + positionResult.ErrorMessage);
                    }
                }

                // Reached when the connection failed, the result was null or it carried an error
                // message.
                return string.Empty;
            }
            catch (Exception ex)
            {
                s_Log.Debug(ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// Create the actual run sequence after takeControl of the Instrument using the given workflow.
        /// </summary>
        /// <param name="instrName">The instrument for the run</param>
        /// <param name="eWorkflow">The eWorkflow to use for the run</param>
        /// <param name="studyName">The name of the run/study/experiment</param>
        /// <param name="runNumber">The run number of the study</param>
        /// <param name="sampleList">The list of samples in the sequence</param>
        /// <returns>The name of the sequence used when running</returns>
        internal virtual string CreateSequence(string instrName, string eWorkflow, string studyName, string runNumber, List<Sample> sampleList)
        {
            // Only null is rejected here; an empty or unknown name fails later at the dictionary
            // lookup.
            if (instrName == null)
            {
                throw new ArgumentException(Resources.Instrument_value_missing, nameof(instrName));
            }

            if (eWorkflow == null)
            {
                throw new ArgumentException(Resources.Workflow_value_missing, nameof(eWorkflow));
            }

            // The name must come from the latest GetEWorkflowList call, since only that fills
            // m_Workflows.
            if (!m_Workflows.ContainsKey(eWorkflow))
            {
                throw new Exception(Resources.NoWorkflow);
            }

            // Throws NoWorkflow when the stored URL no longer resolves to a workflow.
            IWorkflow workflow = GetWorkflow(m_Workflows[eWorkflow]);

            IInstrument instrument = m_Instruments[instrName];

            // The instrument must be one the workflow is associated with; the null check only
            // covers null values stored in the map.
            if (instrument == null || !workflow.AssociatedInstruments.Contains(instrument))
            {
                throw new Exception(Resources.InstrumentNotAssociatedWithWorkflow);
            }

            ISequenceCreationContext seqCreationContext = CmSdk.GetItemFactory().CreateWorkflowRunContext();

            seqCreationContext.Instrument = instrument;
            // The injection loop below gives the samples, by position, to the first injections;
            // any further ones that the workflow adds (standards or blanks) keep its values.
            seqCreationContext.NumberOfSamples = sampleList.Count;

            // When the connection times out or the user cannot take control, the method returns
            // null instead of throwing.
            if (seqCreationContext.Instrument.ConnectAsync().Wait(ChromeleonGateway.InstrumentTimeout)
                && seqCreationContext.Instrument != null
                && seqCreationContext.Instrument.UserCanTakeControl)
            {
                seqCreationContext.Instrument.TakeControl();

                // This connects again and yields an empty string when no position is found.
                seqCreationContext.StartPosition = GetFirstSamplerPosition(instrName);

                s_Log.InfoFormat("Creating sequence");

                // We are wrapping the sequence creation in a transaction scope to ensure that the dispose method is called, as described by the SDK documentation,
                // otherwise, if the gateway times out, the sequence will not be properly saved leading to needing to clean up the sequence manually.
                using (TransactionScope scope = new TransactionScope(TransactionScopeOption.RequiresNew, TimeSpan.MaxValue))
                {
                    // The out sequence is only used when Successful is true.
                    ISequenceCreationResult creationResult = workflow.TryCreateSequence(seqCreationContext, out ISequence sequence);
                    if (creationResult.Successful)
                    {
                        // One 255-character string type serves both custom fields.
                        ITypeString stringType = CmSdk.GetTypeFactory().CreateStringType(255, string.Empty);
                        sequence.CustomFields.Add(WATSON_STUDY, WATSON_STUDY_DESC, stringType, studyName);
                        sequence.CustomFields.Add(WATSON_RUN, WATSON_ID_DESC, stringType, runNumber);

                        int i = 0;
                        // Injection and sample are paired by index; if the workflow makes fewer
                        // injections than samples, e.g. 2 injections for 3 samples, the third
                        // sample is never written.
                        foreach (IInjection inj in sequence.Injections.Take(sampleList.Count))
                        {
                            // The order matters: SetSampleType runs before SetSampleLevel, which
                            // reads InjectionType; only SetSampleName rethrows, so a rename
                            // failure leaves the scope uncompleted, while the other setters only
                            // log.
                            SetSampleName(inj, sampleList[i]);
                            SetSampleType(inj, sampleList[i]);
                            SetSampleVolume(inj, sampleList[i]);
                            SetSampleDilutionFactor(inj, sampleList[i]);
                            SetSampleLevel(inj, sampleList[i]);
                            SetSamplePosition(inj, sampleList[i]);
                            i++;
                        }

                        s_Log.InfoFormat("Finished creating sequence {0}", sequence.Name);
                    }
                    else
                    {
                        foreach (ILogItem msg in creationResult.CreationInfo)
                        {
                            s_Log.ErrorFormat("Error creating sequence: {0}", msg.Message);
                        }

                        // All creation messages are logged first, then the first one becomes the
                        // exception text, leaving the scope uncompleted.
                        throw new Exception(creationResult.CreationInfo.FirstOrDefault().Message);
                    }

                    // Reached only after every injection has been assigned, so a thrown exception
                    // skips completion of the scope.
                    scope.Complete();

                    return sequence.Name;
                }
            }

            // Returned when the instrument could not be connected or controlled; no sequence is
            // created.
            return null;
        }

        internal virtual List<string> GetSequenceList(string studyName, string runNumber)
        {
            // Cleared so GetSequenceUri only sees sequences from this search.
            m_Sequences.Clear();

            foreach (IDataVault vault in GetDataVaults())
            {
                try
                {
                    // Walks the vault's folders recursively; an exception here only skips this
                    // vault.
                    SearchForSequences(vault, studyName, runNumber);
                }
                catch (Exception ex)
                {
                    s_Log.Debug(ex);
                }
            }

            // Also thrown when every vault failed, since their errors were only logged.
            if (m_Sequences.Count == 0)
            {
                throw new Exception(Resources.NoSequencesToSelect);
            }

            return m_Sequences.Keys.ToList();
        }

        internal virtual Uri GetSequenceUri(string seqName)
        {
            // The name must come from the latest GetSequenceList call; null or unknown names are
            // logged and give null.
            if (seqName != null && m_Sequences.ContainsKey(seqName))
            {
                return m_Sequences[seqName];
            }

            s_Log.ErrorFormat("Sequence {0} not found", seqName);
            return null;
        }

        internal virtual IEnumerable<SampleResult> GetResults(Uri seqUri)
        {
            IItemFactory itemFactory = CmSdk.GetItemFactory();

            // Keyed by injection name, so a later injection with the same name replaces an earlier
            // one, e.g. two injections named "S1" leave only the second one's peaks.
            Dictionary<string, SampleResult> sampleMap = new Dictionary<string, SampleResult>();

            // An unresolvable URI gives an empty collection rather than an error.
            if (itemFactory.TryGetItem<ISequence>(seqUri, out ISequence seq))
            {
                foreach (IInjection inj in seq.Injections)
                {
                    SampleResult sample = new SampleResult
                    {
                        SampleName = inj.Name,
                        Peaks = new List<Peak>(),
                    };

                    try
                    {
                        foreach (var comp in inj.ProcessingMethod.Components.ToList().Select(c => c.Name))
                        {
                            try
                            {
                                // Get Peak Info
                                var peak = new Peak();

                                // Uses the sequence's default channel, else the first signal; an
                                // injection without signals throws here, which skips only that
                                // component.
                                string channel = seq.DefaultChannel ?? inj.Signals.First().Name;
                                IEvaluationContext evalContext = itemFactory.CreateEvaluationContext(channel, comp.Value);
                                // Peak values come from the injection's formula evaluation with
                                // the channel and component as context; a missing or empty peak
                                // name selects the fallback branch.
                                IReportValue value = ((ISupportFormulaEvaluation)inj).Evaluate("peak.name", evalContext);
                                if (!value.IsError && !string.IsNullOrEmpty(value.StringValue))
                                {
                                    peak.PeakName = value.StringValue;
                                    value = ((ISupportFormulaEvaluation)inj).Evaluate("peak.area", evalContext);
                                    // -1 marks a value that could not be evaluated.
                                    peak.Area = !value.IsError ? value.NumericValue : -1;
                                    value = ((ISupportFormulaEvaluation)inj).Evaluate("peak.height", evalContext);
                                    peak.Height = !value.IsError ? value.NumericValue : -1;
                                    value = ((ISupportFormulaEvaluation)inj).Evaluate("peak.retention_time", evalContext);
                                    peak.RetentionTime = !value.IsError ? value.NumericValue : -1;

                                    // The peak is added before its units are set; since the list
                                    // holds this same object, the units still appear in the
                                    // result.
                                    sample.Peaks.Add(peak);

                                    // When the unit evaluates, e.g. "mAU", height is in "mAU",
                                    // area in "mAU*min" and retention time in "min"; on error all
                                    // three units stay unset.
                                    value = ((ISupportFormulaEvaluation)inj).Evaluate("chm.signalUnit", evalContext);
                                    if (!value.IsError)
                                    {
                                        peak.HeightUnits = value.StringValue;
                                        peak.AreaUnits = value.StringValue + "*min";
                                        peak.RTUnits = "min";
                                    }
                                }
                                else
                                {
                                    // Name Not Found
                                    peak.PeakName = comp.Value;
                                    // A component without a found peak is still reported, under
                                    // its component name with -1 in every value.
                                    peak.Area = -1;
                                    peak.Height = -1;
                                    peak.RetentionTime = -1;

                                    sample.Peaks.Add(peak);
                                }

                            }
                            catch (Exception ex)
                            {
                                // A failure skips only this component; the sample keeps the peaks
                                // gathered so far.
                                s_Log.Error("Exception when processing peak " + comp.Value, ex);
                            }
                        }

                        // The finally block still runs, so the sample is stored both here and when
                        // reading the processing method fails, then with no peaks.
                        continue;
                    }
                    catch (Exception ex)
                    {
                        s_Log.Error(ex);
                        continue;
                    }
                    finally
                    {
                        // Removing first lets the last injection with a given name win instead of
                        // Add throwing.
                        if (sampleMap.ContainsKey(sample.SampleName))
                        {
                            sampleMap.Remove(sample.SampleName);
                        }

                        sampleMap.Add(sample.SampleName, sample);
                    }
                }
            }

            return sampleMap.Values;
        }

        /// <summary>
        /// Overridable so the vault servers can be supplied without the SDK item factory.
        /// </summary>
        protected virtual IEnumerable<IDataVaultServer> DataVaultServers => CmSdk.GetItemFactory().DataVaultServers;

        protected virtual IWorkflow GetWorkflow(Uri workflowUri)
        {
            // Throws NoWorkflow when the URI does not resolve to a workflow.
            if (!CmSdk.GetItemFactory().TryGetItem(workflowUri, out IWorkflow workflow))
            {
                throw new Exception(Resources.NoWorkflow);
            }

            return workflow;
        }

        private IEnumerable<IDataVault> GetDataVaults()
        {
            // Both settings are comma-separated lists compared without case; entries are not
            // trimmed, so "A, B" holds " B", which matches no name.
            string dataVaultServers = ConfigurationManager.AppSettings.Get("DataVaultServers");
            List<string> dataVaultServersList = new List<string>();
            if (!string.IsNullOrEmpty(dataVaultServers))
            {
                dataVaultServersList = dataVaultServers.Split(',').ToList();
            }

            string dataVaults = ConfigurationManager.AppSettings.Get("DataVaults");
            List<string> dataVaultList = new List<string>();
            if (!string.IsNullOrEmpty(dataVaults))
            {
                dataVaultList = dataVaults.Split(',').ToList();
            }

            var dataVaultCollection = new List<IDataVault>();
            foreach (IDataVaultServer dataVaultServer in DataVaultServers)
            {
                // An empty or missing server list means every server is used.
                if (dataVaultServersList.Count == 0 || dataVaultServersList.Contains(dataVaultServer.Name, StringComparer.OrdinalIgnoreCase))
                {
                    // An empty vault list takes every vault of each chosen server, e.g.
                    // DataVaultServers "SRV1" with no DataVaults gives all vaults on SRV1.
                    if (dataVaultList.Count == 0)
                    {
                        dataVaultCollection.AddRange(dataVaultServer.DataVaults);
                    }
                    else
                    {
                        dataVaultCollection.AddRange(dataVaultServer.DataVaults.Where(dataVault => dataVaultList.Contains(dataVault.Name, StringComparer.OrdinalIgnoreCase)));
                    }
                }
            }

            return dataVaultCollection;
        }

        private void SetSampleName(IInjection inj, Sample sample)
        {
            try
            {
                // Logs the name the injection had before the rename.
                s_Log.DebugFormat("Assigned name {0} to injection", inj.Name);
                inj.Name = sample.SampleName;
            }
            catch (Exception ex)
            {
                s_Log.Error("Exception when renaming sample", ex);
                // Rethrown, unlike the other setters, so a naming failure aborts CreateSequence.
                throw;
            }
        }

        private void SetSampleType(IInjection inj, Sample sample)
        {
            try
            {
                s_Log.DebugFormat("Assigning type: {0}", sample.InjectionType);
                inj.InjectionType = sample.InjectionType;
            }
            catch (Exception ex)
            {
                s_Log.Error("Exception replacing sample type", ex);
            }
        }

        private void SetSampleVolume(IInjection inj, Sample sample)
        {
            try
            {
                s_Log.DebugFormat("Assigning Inj Volume: {0}", sample.InjectionVolume);
                inj.InjectionVolume.Value = sample.InjectionVolume;
            }
            catch (Exception ex)
            {
                s_Log.Error("Exception replacing injection volume", ex);
            }
        }

        private void SetSampleLevel(IInjection inj, Sample sample)
        {
            try
            {
                // Blank and Wash injections keep their level; this reads the type that
                // SetSampleType set just before.
                if (inj.InjectionType != InjectionType.Blank && inj.InjectionType != InjectionType.Wash)
                {
                    s_Log.DebugFormat("Assigning Level: {0}", sample.Level);
                    inj.ConcentrationLevel.Value = sample.Level;
                }
            }
            catch (Exception ex)
            {
                s_Log.Error("Exception replacing concentration level", ex);
            }
        }

        private void SetSamplePosition(IInjection inj, Sample sample)
        {
            try
            {
                s_Log.DebugFormat("Assigning Position: {0}", sample.Position);
                inj.Position.Value = sample.Position;
            }
            catch (Exception ex)
            {
                s_Log.Error("Exception replacing position", ex);
            }
        }

        private void SetSampleDilutionFactor(IInjection inj, Sample sample)
        {
            try
            {
                s_Log.DebugFormat("Assigning dilution factor: {0}", sample.DilutionFactor);
                inj.DilutionFactor.Value = sample.DilutionFactor;
            }
            catch (Exception ex)
            {
                s_Log.Error("Exception replacing vial position", ex);
            }
        }

        private void SearchForSequences(IParentItem parent, string studyName, string runNumber)
        {
            // A recycle bin and everything inside it is skipped.
            if ((parent is IFolder folder) && folder.IsRecycleBin())
            {
                return;
            }

            foreach (IDataItem child in parent.Children)
            {
                try
                {
                    if (child is ISequence seq)
                    {
                        // Both fields must exist as string fields, and their values must match
                        // study and run exactly, with case.
                        if (seq.CustomFields.Contains(WATSON_STUDY) && seq.CustomFields.Contains(WATSON_RUN))
                        {
                            if (seq.CustomFields[WATSON_STUDY] is IStringCustomField wStudy && seq.CustomFields[WATSON_RUN] is IStringCustomField wRun)
                            {
                                if (wStudy.Value.Equals(studyName) && wRun.Value.Equals(runNumber))
                                {
                                    // E.g. server "lab1" and URL path "/Data/Run1" give
                                    // "LAB1\Data\Run1"; a duplicate key makes Add throw, which the
                                    // catch below logs.
                                    m_Sequences.Add(child.DataVault.Server.Name.ToUpper() + child.Url.AbsolutePath.Replace("/", "\\"), child.Url);
                                }
                            }
                        }
                    }

                    // Subfolders are searched after the child itself has been checked as a
                    // sequence.
                    if (child is IFolder subFolder)
                    {
                        SearchForSequences(subFolder, studyName, runNumber);
                    }
                }
                catch (Exception ex)
                {
                    // A failing child is logged and skipped, and the loop carries on with its
                    // siblings.
                    s_Log.Debug(ex);
                }
            }
        }

        public void Dispose()
        {
            // Releases the SDK scope when one was created.
            m_SdkScope?.Dispose();
        }
    }
}
