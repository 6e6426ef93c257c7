/*
 * Tests the autosampler formats file that ships beside the gateway assembly. It checks how tokens
 * and plate offsets are replaced in its formats, and the message create step 1 gives when the file
 * lists no autosamplers.
 */
using System.IO;
using System.Xml;
using Xunit;

namespace Thermo.Chromeleon.WatsonGateway.Tests
{
    public class AutoSamplerFormatTests
    {
        /// <summary>
        /// Both tests use this one file, and the second test overwrites it, so that test must
        /// restore it.
        /// </summary>
        private static readonly string s_FormatsFile = Path.Combine(Path.GetDirectoryName(typeof(ChromeleonGateway).Assembly.Location), ChromeleonGateway.DEFAULT_AS_FILE);

        [Fact]
        public void FormatForPlateReplacesEachKindOfToken()
        {
            var formats = new AutoSamplerFormat(s_FormatsFile);
            // The formats are read from the file first, and the test stops here if reading them
            // fails.
            Assert.True(formats.GetPlateFormats());

            // Plate, row, column and sequence are 2, 3, 4 and 5 here. Each N token gives the
            // number, and its 2 and 3 forms pad it to two or three digits, so 2 becomes 02 and
            // 002. Each A token gives the letter, so 3 becomes C.
            Assert.Equal("2|02|002|B 3|03|003|C 4|04|004|D 5|05|005|E",
                         formats.FormatForPlate("~NPLATE~|~NPLATE2~|~NPLATE3~|~APLATE~ ~NROW~|~NROW2~|~NROW3~|~AROW~ " +
                                                "~NCOL~|~NCOL2~|~NCOL3~|~ACOL~ ~NSEQ~|~NSEQ2~|~NSEQ3~|~ASEQ~", "2", "3", "4", "5"));

            // The universal carousel's first plate is B, plate number 3: plate 2 is then number 4, Y.
            formats.PlateOffset = "B";
            // Row 1 gives A, and column 5 stays 5 after the plate letter and colon.
            Assert.Equal("Y:A5", formats.FormatForPlate(formats.SelectPlateFormat("Universal Carousel"), "2", "1", "5", "1"));
        }

        [Fact]
        public void AFormatsFileWithoutAutosamplersGivesCreateStep1ItsMessage()
        {
            // The shipped content is kept so the finally block can write it back for later tests.
            string shipped = File.ReadAllText(s_FormatsFile);
            string content = Path.GetTempFileName();
            try
            {
                File.WriteAllText(s_FormatsFile, "<Parameters><AutosamplerList /></Parameters>");
                File.WriteAllText(content, "<CdsServer><Instrument Name='LC1' Server='is1' /></CdsServer>");
                System.Environment.SetEnvironmentVariable("CMSDK_SERVER_FILE", content);
                string xml = GatewayTests.Request("S1", "1");
                // Step 1 still returns true with the error message set, and it still offers the
                // instrument from the content file.
                XmlElement run = GatewayTests.Call(new ChromeleonGateway().RequestSequenceMethodXML, ref xml, true);

                Assert.Equal("Failed reading Autosampler formats from: " + s_FormatsFile, run.GetAttribute("ErrorMessage"));
                Assert.Equal(new[] { GatewayTests.LC1 }, GatewayTests.AnswerValues(run, "INSTRUMENT"));
            }
            finally
            {
                File.WriteAllText(s_FormatsFile, shipped);
                File.Delete(content);
                System.Environment.SetEnvironmentVariable("CMSDK_SERVER_FILE", null);
            }
        }
    }
}
