/*
 * Runs each of the six LIMS steps on ChromeleonGateway instances, against server content written
 * to a temporary file for each test. It checks the LIML XML each step gives back and, for sequence
 * creation, the content file itself. The constructor points CMSDK_SERVER_FILE at the file, and
 * Dispose deletes the file and clears the variable. Request builds a Run request, Answer fills in
 * UserParameters values, Call runs a step and parses the Run element it leaves, and AnswerValues
 * reads the choices a step offers. The other test classes share these helpers. WithSettings runs
 * code in a separate application domain with changed appSettings.
 */
using System;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using Xunit;

namespace Thermo.Chromeleon.WatsonGateway.Tests
{
    /// <summary>
    /// The six steps of the LIMS, each on a gateway as the program creates it, against a CDS server
    /// content file that the test writes.
    /// </summary>
    public class GatewayTests : IDisposable
    {
        /// <summary>
        /// Matches the signature of every gateway step: the step rewrites the XML in place and
        /// returns whether it succeeded.
        /// </summary>
        internal delegate bool Step(ref string as_XML);

        /// <summary>
        /// The tests below rely on each of these details. LC2 cannot take control, and LC3 is in no
        /// workflow. Done, the recycle bin's Deleted and DV2's Copy all carry study S1 run 7, while
        /// Other is run 8.
        /// </summary>
        private const string Content = @"<CdsServer>
  <Instrument Name='LC1' Server='is1' Positions='RA1 RA2' />
  <Instrument Name='LC2' Server='is1' CanTakeControl='false' />
  <Instrument Name='LC3' Server='is2' />
  <DataVaultServer Name='cds1'>
    <DataVault Name='DV1'>
      <Workflow Name='Assay' Instruments='LC1,LC2' Components='Caffeine,Theobromine' Channel='UV' SequenceFolder='Data' Blanks='1' />
      <Folder Name='Data'>
        <Sequence Name='Done' DefaultChannel='UV'>
          <CustomField Name='Watson Study' Value='S1' /><CustomField Name='Watson Run' Value='7' />
          <Injection Name='STD-1' Components='Caffeine,Theobromine'>
            <Signal Name='UV' Unit='mAU'><Peak Component='Caffeine' Area='12.5' Height='3.25' RetentionTime='2.4' /></Signal>
          </Injection>
        </Sequence>
        <Sequence Name='Other'><CustomField Name='Watson Study' Value='S1' /><CustomField Name='Watson Run' Value='8' /></Sequence>
      </Folder>
      <Folder Name='Bin' RecycleBin='true'>
        <Sequence Name='Deleted'><CustomField Name='Watson Study' Value='S1' /><CustomField Name='Watson Run' Value='7' /></Sequence>
      </Folder>
    </DataVault>
    <DataVault Name='DV2'>
      <Workflow Name='Screen' Instruments='LC1' Components='X' Channel='UV' />
      <Sequence Name='Copy'><CustomField Name='Watson Study' Value='S1' /><CustomField Name='Watson Run' Value='7' /></Sequence>
    </DataVault>
  </DataVaultServer>
</CdsServer>";

        /// <summary>
        /// With plate offset G, plate 1 is shown as G and plate 2 as B. BLK-1 has neither Dilution
        /// nor Level. QC-1's Dilution is the only 0.5 in this text, which the refusal test relies
        /// on.
        /// </summary>
        private const string Samples =
            "<Sample ItemName='1' SampleType='STANDARD' LimsName='STD-1'><Plate PlateNumber='1' RowNumber='2' ColNumber='3' OrderNumber='1' /><Dilution>2</Dilution><Level>L1</Level></Sample>" +
            "<Sample ItemName='2' SampleType='QC' LimsName='QC-1'><Plate PlateNumber='2' RowNumber='1' ColNumber='1' OrderNumber='2' /><Dilution>0.5</Dilution><Level>L2</Level></Sample>" +
            "<Sample ItemName='3' SampleType='CONTROL' LimsName='BLK-1'><Plate PlateNumber='1' RowNumber='1' ColNumber='4' OrderNumber='3' /></Sample>";

        /// <summary>
        /// The form in which steps offer an instrument; tests send the same text back as the
        /// INSTRUMENT answer.
        /// </summary>
        internal const string LC1 = "Instrument LC1 on is1";

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets a fresh file and never sees
        /// sequences another test created.
        /// </summary>
        private readonly string m_ContentFile = Path.GetTempFileName();

        public GatewayTests()
        {
            File.WriteAllText(m_ContentFile, Content);
            // The gateway reads its server from the file this variable names; without it, the CDS
            // steps report that they are not logged in.
            Environment.SetEnvironmentVariable("CMSDK_SERVER_FILE", m_ContentFile);
        }

        public void Dispose()
        {
            File.Delete(m_ContentFile);
            // Cleared so that tests in other classes do not reach this deleted file.
            Environment.SetEnvironmentVariable("CMSDK_SERVER_FILE", null);
        }

        /// <summary>
        /// Runs the callback in an application domain whose configuration sets the named appSettings,
        /// and gives back the XML that it left in the domain's data.
        /// </summary>
        private static string WithSettings(CrossAppDomainDelegate callback, params string[] settings)
        {
            string file = Path.GetTempFileName();
            var configuration = new XmlDocument();
            configuration.Load(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
            // Settings come in key and value pairs. Each key must already have an add element in
            // the configuration, or the cast gives null and SetAttribute throws.
            for (int i = 0; i < settings.Length; i += 2)
            {
                ((XmlElement)configuration.SelectSingleNode("/configuration/appSettings/add[@key='" + settings[i] + "']")).SetAttribute("value", settings[i + 1]);
            }

            configuration.Save(file);
            // A new domain is needed because a domain takes its configuration file when it is
            // created. The same base directory lets the test and gateway assemblies load there.
            AppDomain domain = AppDomain.CreateDomain("settings", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = file });
            try
            {
                // The callback runs in the new domain and hands its XML back through the domain's
                // data under the key xml, since its locals cannot cross domains.
                domain.DoCallBack(callback);
                return (string)domain.GetData("xml");
            }
            finally
            {
                // Unloading the domain drops the changed settings, so they never reach other
                // tests.
                AppDomain.Unload(domain);
                File.Delete(file);
            }
        }

        /// <summary>
        /// Runs results step 2 for study S1, run 7, inside the domain that WithSettings made.
        /// </summary>
        private static void FindSequences()
        {
            string xml = Request("S1", "7");
            new ChromeleonGateway().RequestResultParamXML(ref xml);
            AppDomain.CurrentDomain.SetData("xml", xml);
        }

        /// <summary>
        /// Runs all six steps on one gateway and ignores their results; the caller checks only the
        /// files that debug mode writes.
        /// </summary>
        private static void RunAllSteps()
        {
            var gateway = new ChromeleonGateway();
            string xml = CreateUpToStep3(gateway);
            gateway.SubmitSequenceXML(ref xml);
            xml = Request("S1", "7");
            gateway.RequestresultMethodXML(ref xml);
            gateway.RequestResultParamXML(ref xml);
            gateway.GetResultsXML(ref xml);
        }

        internal static string Request(string study, string id, string body = "")
        {
            // The body, such as Samples or UserParameters elements, goes inside the Run element.
            return "<LIML><Run StudyName='" + study + "' ID='" + id + "'>" + body + "</Run></LIML>";
        }

        /// <summary>Runs a step on the XML, after answering the named UserParameters.</summary>
        internal static XmlElement Call(Step step, ref string xml, bool expected, params string[] answers)
        {
            // Answers go in before the step runs. The step's rewritten XML stays in the caller's
            // variable, so later steps can chain on it.
            xml = Answer(xml, answers);
            Assert.Equal(expected, step(ref xml));
            var document = new XmlDocument();
            document.LoadXml(xml);
            return (XmlElement)document.SelectSingleNode("/LIML/Run");
        }

        internal static string[] AnswerValues(XmlElement run, string itemName)
        {
            // Gives the offered answers of the named parameter in document order, or an empty
            // array when the step offered none.
            return run.SelectNodes("UserParameters[@ItemName='" + itemName + "']/AnswerValue").Cast<XmlElement>().Select(e => e.InnerText).ToArray();
        }

        /// <summary>Runs create steps 1 and 2 with LC1, the universal carousel and its plate G.</summary>
        private static string CreateUpToStep3(ChromeleonGateway gateway, string injectionVolume = "2.5")
        {
            string xml = Request("S2", "3", Samples);
            Call(gateway.RequestSequenceMethodXML, ref xml, true);
            Call(gateway.RequestSequenceParamXML, ref xml, true, "INSTRUMENT", LC1, "AUTOSAMPLER", "Universal Carousel");
            // Step 2's answers are filled in, but step 3 is left to the caller, which may change
            // them first.
            return Answer(xml, "EWORKFLOW", @"CDS1\DV1\Assay", "PLATEOFFSET", "G", "INJVOL", injectionVolume);
        }

        internal static string Answer(string xml, params string[] answers)
        {
            var document = new XmlDocument();
            document.LoadXml(xml);
            for (int i = 0; i < answers.Length; i += 2)
            {
                ((XmlElement)document.SelectSingleNode("//UserParameters[@ItemName='" + answers[i] + "']")).SetAttribute("Value", answers[i + 1]);
            }

            // OuterXml writes attributes with double quotes, which is why tests match text such as
            // StudyName="S1".
            return document.OuterXml;
        }

        [Fact]
        public void CreateStep1OffersInstrumentsAndAutosamplers()
        {
            string xml = Request("S2", "3", Samples);
            XmlElement run = Call(new ChromeleonGateway().RequestSequenceMethodXML, ref xml, true);

            // Instruments are offered in the content's order as Instrument name on server. A
            // missing ErrorMessage attribute reads as an empty string.
            Assert.Equal(new[] { LC1, "Instrument LC2 on is1", "Instrument LC3 on is2" }, AnswerValues(run, "INSTRUMENT"));
            Assert.Equal(new[] { "Lettered Plate", "Numbered Plate", "Universal Carousel" }, AnswerValues(run, "AUTOSAMPLER"));
            Assert.Equal(string.Empty, run.GetAttribute("ErrorMessage"));
        }

        [Fact]
        public void CreateStep2OffersWorkflowsPlateOffsetsAndInjectionVolume()
        {
            var gateway = new ChromeleonGateway();
            string xml = Request("S2", "3", Samples);
            Call(gateway.RequestSequenceMethodXML, ref xml, true);
            XmlElement run = Call(gateway.RequestSequenceParamXML, ref xml, true, "INSTRUMENT", "Instrument LC2 on is1", "AUTOSAMPLER", "Universal Carousel");

            // Only Assay is offered, because DV2's Screen workflow lists LC1 but not LC2. The
            // server cds1 comes back as CDS1.
            Assert.Equal(new[] { @"CDS1\DV1\Assay" }, AnswerValues(run, "EWORKFLOW"));
            Assert.Equal(new[] { "R", "G", "B", "Y" }, AnswerValues(run, "PLATEOFFSET"));
            // The injection volume is typed rather than picked, so its parameter permits text
            // entry.
            Assert.Equal("Y", ((XmlElement)run.SelectSingleNode("UserParameters[@ItemName='INJVOL']")).GetAttribute("PermitTextEntry"));
        }

        [Fact]
        public void CreateStep3MakesTheSequenceOnTheServer()
        {
            // The user types the injection volume in their culture; the dilutions are XML data.
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            XmlElement run;
            try
            {
                var gateway = new ChromeleonGateway();
                // In de-DE, 2,5 is two and a half, and the content stores it as 2.5.
                string xml = CreateUpToStep3(gateway, "2,5");
                run = Call(gateway.SubmitSequenceXML, ref xml, true);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }

            // The sequence is named after the workflow with _1 added, and it goes into the
            // workflow's SequenceFolder, Data.
            Assert.Equal("Sequence Assay_1", run.SelectSingleNode("SequenceFile").InnerText);
            var content = new XmlDocument();
            content.Load(m_ContentFile);
            var sequence = (XmlElement)content.SelectSingleNode("//Folder[@Name='Data']/Sequence[@Name='Assay_1']");
            Assert.Equal("S2", sequence.SelectSingleNode("CustomField[@Name='Watson Study']/@Value").Value);
            Assert.Equal("3", sequence.SelectSingleNode("CustomField[@Name='Watson Run']/@Value").Value);
            string[] injections = sequence.SelectNodes("Injection").Cast<XmlElement>()
                .Select(i => string.Join("|", new[] { "Name", "InjectionType", "InjectionVolume", "DilutionFactor", "ConcentrationLevel", "Position" }.Select(i.GetAttribute)))
                .ToArray();
            // For STD-1, offset G makes plate 1 G, row 2 is B and column 3 stays 3, giving G:B3;
            // QC-1 is on plate 2, which gets B. CONTROL becomes Blank, and BLK-1's missing
            // dilution and level give 0 and an empty value. The last injection is a blank with no
            // volume or position, one for the workflow's Blanks='1'.
            Assert.Equal(new[] { "STD-1|Standard|2.5|2|L1|G:B3", "QC-1|QualityControl|2.5|0.5|L2|B:A1", "BLK-1|Blank|2.5|0||G:A4", "Injection 4|Blank||||" }, injections);
        }

        [Theory]
        [InlineData(" LimsName=\"BLK-1\"", "2.5", LC1, "Sample is missing name element")]
        [InlineData(null, "", LC1, "Please enter a positive number")]
        [InlineData(null, "0", LC1, "Please enter a positive number")]
        [InlineData(null, "2.5", "Instrument LC3 on is2", "Please select an instrument that is associated with the Workflow.")]
        [InlineData("0.5", "2.5", LC1, "Sample dilution is not a number")]
        [InlineData(null, "2.5", "Instrument LC2 on is1", "The instrument could not be connected or controlled.")]
        public void CreateStep3RefusesWhatCannotBeMade(string dropped, string injectionVolume, string instrument, string error)
        {
            var gateway = new ChromeleonGateway();
            string xml = CreateUpToStep3(gateway, injectionVolume);
            // The dropped text is cut out of the serialized request. The LimsName case uses double
            // quotes because Answer has rewritten the XML. Cutting 0.5 empties QC-1's Dilution.
            xml = dropped == null ? xml : xml.Replace(dropped, string.Empty);
            // Answering INSTRUMENT again replaces LC1 from step 2: LC3 is not in the Assay
            // workflow, and LC2 cannot take control.
            XmlElement run = Call(gateway.SubmitSequenceXML, ref xml, false, "INSTRUMENT", instrument);

            Assert.Equal(error, run.GetAttribute("ErrorMessage"));
            // A refused step 3 leaves no sequence behind in the content.
            Assert.DoesNotContain("Assay_1", File.ReadAllText(m_ContentFile));
        }

        [Fact]
        public void ResultsStep1AcceptsOnlyValidLiml()
        {
            var gateway = new ChromeleonGateway();
            string xml = Request("S1", "7");
            Call(gateway.RequestresultMethodXML, ref xml, true);
            // A valid request comes back rewritten, with double-quoted attributes.
            Assert.Contains("StudyName=\"S1\"", xml);

            // XML that the schema refuses, or a missing schema, gives the caller's XML back.
            xml = "<LIML><Run Study='S1' /></LIML>";
            Assert.False(gateway.RequestresultMethodXML(ref xml));
            Assert.Equal("<LIML><Run Study='S1' /></LIML>", xml);

            string schema = Path.Combine(Path.GetDirectoryName(typeof(ChromeleonGateway).Assembly.Location), "LIML.xsd");
            // Moving the schema out from beside the assembly leaves a new gateway without it; the
            // finally block puts it back for other tests.
            File.Move(schema, schema + ".moved");
            try
            {
                xml = Request("S1", "7");
                Assert.False(new ChromeleonGateway().RequestresultMethodXML(ref xml));
                Assert.Equal(Request("S1", "7"), xml);
            }
            finally
            {
                File.Move(schema + ".moved", schema);
            }
        }

        [Fact]
        public void ResultsStep2OffersTheRunsSequencesOutsideTheRecycleBin()
        {
            string xml = Request("S1", "7");
            XmlElement run = Call(new ChromeleonGateway().RequestResultParamXML, ref xml, true);
            // Done and Copy match S1 run 7, while Deleted is in the recycle bin and Other is run
            // 8. Each path gives server, vault, folders and sequence, with the server name in
            // capitals.
            Assert.Equal(new[] { @"CDS1\DV1\Data\Done", @"CDS1\DV2\Copy" }, AnswerValues(run, "SEQUENCE"));

            xml = Request("S1", "9");
            // A run that matches no sequence fails with this message.
            run = Call(new ChromeleonGateway().RequestResultParamXML, ref xml, false);
            Assert.Equal("No Sequences to select", run.GetAttribute("ErrorMessage"));
        }

        [Fact]
        public void ResultsStep3ReturnsThePeaksOfEachSample()
        {
            var gateway = new ChromeleonGateway();
            string xml = Request("S1", "7");
            Call(gateway.RequestResultParamXML, ref xml, true);
            // SEQUENCE is answered with one of the paths step 2 offered.
            XmlElement run = Call(gateway.GetResultsXML, ref xml, true, "SEQUENCE", @"CDS1\DV1\Data\Done");

            // The result file is named by a cds URL made of server, vault, folder and sequence.
            Assert.Equal("Sequence cds://cds1/DV1/Data/Done", run.SelectSingleNode("ResultFile").InnerText);
            string[] results = run.SelectNodes("Sample[@LimsName='STD-1']/Result").Cast<XmlElement>()
                .Select(r => string.Join("|", new[] { "Analyte", "ResultType", "Value", "Units" }.Select(r.GetAttribute)))
                .ToArray();
            const string noPeak = "No Peak report item it found in the current sample.";
            // Each component of the injection gives AREA, HEIGHT and RETENTIONTIME. Caffeine's
            // area unit is the signal unit times min. Theobromine has no peak, so each of its
            // values is this message and has no unit.
            Assert.Equal(new[]
            {
                "Caffeine|AREA|12.5|mAU*min", "Caffeine|HEIGHT|3.25|mAU", "Caffeine|RETENTIONTIME|2.4|min",
                "Theobromine|AREA|" + noPeak + "|", "Theobromine|HEIGHT|" + noPeak + "|", "Theobromine|RETENTIONTIME|" + noPeak + "|",
            }, results);
        }

        [Fact]
        public void WithoutTheServerEachCdsStepSaysItIsNotLoggedOn()
        {
            // Without the content file, the gateway has no server.
            Environment.SetEnvironmentVariable("CMSDK_SERVER_FILE", null);
            // Results step 1 is left out, since it needs no server.
            var steps = new Func<ChromeleonGateway, Step>[]
            {
                g => g.RequestSequenceMethodXML, g => g.RequestSequenceParamXML, g => g.SubmitSequenceXML,
                g => g.RequestResultParamXML, g => g.GetResultsXML,
            };
            // Every parameter any of these steps reads is answered, so the only failure left is
            // the missing server.
            string request = Answer(Request("S1", "7", Samples + "<UserParameters ItemName='INSTRUMENT' /><UserParameters ItemName='EWORKFLOW' />" +
                                                   "<UserParameters ItemName='INJVOL' /><UserParameters ItemName='SEQUENCE' />"),
                                    "INSTRUMENT", LC1, "EWORKFLOW", @"CDS1\DV1\Assay", "INJVOL", "1", "SEQUENCE", @"CDS1\DV1\Data\Done");
            foreach (Func<ChromeleonGateway, Step> step in steps)
            {
                string xml = request;
                // Each step gets a new gateway, so none relies on the state of an earlier step.
                XmlElement run = Call(step(new ChromeleonGateway()), ref xml, false);
                Assert.Equal("Chromeleon Watson COM is not logged in to the Chromeleon Server", run.GetAttribute("ErrorMessage"));
            }
        }

        [Fact]
        public void DebugModeSavesACopyOfEachStep()
        {
            string[] files = { "CreateSeqStep1.xml", "CreateSeqStep2.xml", "CreateSeqStep3.xml", "ReqResultStep1.xml", "ReqResultStep2.xml", "ReqResultStep3.xml" };
            files = files.Select(f => Path.Combine(Path.GetTempPath(), f)).ToArray();
            // Old copies are deleted first, so their presence afterwards shows that this run wrote
            // them.
            Array.ForEach(files, File.Delete);
            // DebugMode is read from appSettings, so it is turned on in a separate domain.
            WithSettings(RunAllSteps, "DebugMode", "true");

            Assert.All(files, f => Assert.True(File.Exists(f), f));
        }

        [Fact]
        public void DataVaultSettingsNarrowTheVaultsSearched()
        {
            var document = new XmlDocument();
            // The vault filter dv2 matches DV2, so only Copy is found.
            document.LoadXml(WithSettings(FindSequences, "DataVaults", "dv2"));
            Assert.Equal(new[] { @"CDS1\DV2\Copy" }, AnswerValues((XmlElement)document.SelectSingleNode("/LIML/Run"), "SEQUENCE"));

            // No server is named cds2, so nothing is found.
            document.LoadXml(WithSettings(FindSequences, "DataVaultServers", "cds2"));
            Assert.Equal("No Sequences to select", document.SelectSingleNode("/LIML/Run/@ErrorMessage").Value);
        }
    }
}
