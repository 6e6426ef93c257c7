// Stand-in for the CDS vendor's .NET SDK, which cannot be had here; the CDS server behind it, which
// commands the instruments, is not rebuilt. It has only the members that the gateway calls, in the
// namespaces that the gateway's using lines name, and serves them from one XML file, the server's
// content, named by the environment variable CMSDK_SERVER_FILE:
//
// <CdsServer>
//   <!-- Positions: sampler positions, space separated; PositionsError: the error that GetSamplerPositions
//        gives instead. Connects="false": ConnectAsync never completes. CanTakeControl="false": control
//        cannot be taken. Both default to true. -->
//   <Instrument Name="LC1" Server="instsrv1" Positions="RA1 RA2" />
//   <DataVaultServer Name="cds1">
//     <DataVault Name="Vault1">                     <!-- Folder, Workflow and Sequence nest in vaults and folders -->
//       <Folder Name="Methods">
//         <!-- Instruments: the names of its instruments; Components: its processing method's components;
//              Channel: the default channel; SequenceFolder: folder path in the vault for new sequences;
//              Blanks: the number of blank injections that its sequences end with (default 0) -->
//         <Workflow Name="Assay" Instruments="LC1,LC2" Components="A,B" Channel="UV_1" SequenceFolder="Data" />
//       </Folder>
//       <Folder Name="Recycle Bin" RecycleBin="true" />
//       <Folder Name="Data">
//         <Sequence Name="Run1" DefaultChannel="UV_1">
//           <CustomField Name="Watson Study" Value="S1" />
//           <Injection Name="Std1" InjectionType="Standard" InjectionVolume="5" DilutionFactor="1"
//                      ConcentrationLevel="L1" Position="RA1" Components="A,B">
//             <Signal Name="UV_1" Unit="mAU">
//               <Peak Component="A" Area="12.5" Height="3.1" RetentionTime="2.4" />
//             </Signal>
//           </Injection>
//         </Sequence>
//       </Folder>
//     </DataVault>
//   </DataVaultServer>
// </CdsServer>
//
// Items have the Url cds://server/vault/folder/.../name. A sequence that a workflow creates inside a
// System.Transactions transaction is written to the file when the transaction commits.
using System;
using System.Xml;
using Thermo.Chromeleon.Sdk.Interfaces.Common;
using Thermo.Chromeleon.Sdk.Interfaces.Data;
using Thermo.Chromeleon.Sdk.Interfaces.Instruments;
using Thermo.Chromeleon.Sdk.Interfaces.Types;

namespace Thermo.Chromeleon.Sdk.Common
{
    /// <summary>
    /// The entry to the SDK: the logon of this process and the factories, all on the content that the
    /// last logon read.
    /// </summary>
    public static class CmSdk
    {
        /// <summary>The environment variable that names the server's content file.</summary>
        public const string SERVER_FILE_VARIABLE = "CMSDK_SERVER_FILE";

        private static readonly LogonState s_Logon = new LogonState();

        public static ILogon Logon => s_Logon;

        public static IInstrumentAccess GetInstrumentAccess() => new InstrumentAccess(s_Logon.Content);

        public static IItemFactory GetItemFactory() => new ItemFactory(s_Logon.Content);

        public static ITypeFactory GetTypeFactory() => new TypeFactory();

        private class LogonState : ILogon
        {
            private XmlDocument m_Content;

            internal XmlDocument Content => m_Content ?? throw new SdkException("Not logged on to the CDS server.");

            public bool IsLoggedOn => m_Content != null;

            public string LoggedOnUserName { get; private set; }

            /// <summary>Reads the server's content and logs on as the current user of the machine.</summary>
            public void DoLogon()
            {
                m_Content = null;
                string file = Environment.GetEnvironmentVariable(SERVER_FILE_VARIABLE);
                if (string.IsNullOrEmpty(file))
                {
                    throw new SdkException(SERVER_FILE_VARIABLE + " names no CDS server.");
                }

                try
                {
                    var content = new XmlDocument();
                    content.Load(file);
                    LoggedOnUserName = Environment.UserName;
                    m_Content = content;
                }
                catch (Exception ex)
                {
                    throw new SdkException("Cannot log on to the CDS server " + file + ": " + ex.Message, ex);
                }
            }
        }
    }

    public class SdkException : Exception
    {
        public SdkException(string message, Exception innerException = null) : base(message, innerException)
        {
        }
    }
}

namespace Thermo.Chromeleon.Sdk.Utilities
{
    /// <summary>
    /// Opens the SDK for the code that runs inside it. The stand-in keeps no state for a scope.
    /// </summary>
    public sealed class CmSdkScope : IDisposable
    {
        public void Dispose()
        {
        }
    }
}
