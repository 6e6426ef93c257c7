// Stand-in for the CDS vendor's .NET SDK: the interfaces that the gateway calls, and only those.
// CmSdk.cs says what the stand-in is and how it reads the CDS server's content.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Thermo.Chromeleon.Sdk.Interfaces.Common;
using Thermo.Chromeleon.Sdk.Interfaces.Data;
using Thermo.Chromeleon.Sdk.Interfaces.Evaluation;
using Thermo.Chromeleon.Sdk.Interfaces.Instruments;
using Thermo.Chromeleon.Sdk.Interfaces.Types;
using Thermo.Chromeleon.Sdk.Interfaces.Types.Collections;

namespace Thermo.Chromeleon.Sdk.Interfaces.Common
{
    /// <summary>The logon of this process to the CDS server.</summary>
    public interface ILogon
    {
        void DoLogon();
        bool IsLoggedOn { get; }
        string LoggedOnUserName { get; }
    }

    /// <summary>One message of an SDK operation.</summary>
    public interface ILogItem
    {
        string Message { get; }
    }
}

namespace Thermo.Chromeleon.Sdk.Interfaces.Types
{
    /// <summary>A value of an item that can be read and, where the item allows it, written.</summary>
    public interface IValue<T>
    {
        T Value { get; set; }
    }

    /// <summary>A string type for custom fields.</summary>
    public interface ITypeString
    {
        int MaxLength { get; }
        string DefaultValue { get; }
    }

    public interface ITypeFactory
    {
        ITypeString CreateStringType(int maxLength, string defaultValue);
    }
}

namespace Thermo.Chromeleon.Sdk.Interfaces.Types.Collections
{
    /// <summary>The custom fields of a sequence, by name.</summary>
    public interface ICustomFieldCollection
    {
        void Add(string name, string description, ITypeString type, string value);
        bool Contains(string name);
        ICustomField this[string name] { get; }
    }
}

namespace Thermo.Chromeleon.Sdk.Interfaces.Instruments
{
    public interface IInstrumentAccess
    {
        IEnumerable<IInstrument> Instruments { get; }
    }

    public interface IInstrument
    {
        string Name { get; }
        string ServerName { get; }
        Task ConnectAsync();
        bool UserCanTakeControl { get; }
        void TakeControl();
        IPositionResult GetSamplerPositions();
    }

    /// <summary>The sampler positions of an instrument, or the error that kept them from being read.</summary>
    public interface IPositionResult
    {
        IEnumerable<string> Positions { get; }
        string ErrorMessage { get; }
    }
}

namespace Thermo.Chromeleon.Sdk.Interfaces.Evaluation
{
    /// <summary>The channel and component that a formula is evaluated for.</summary>
    public interface IEvaluationContext
    {
        string Channel { get; }
        string Component { get; }
    }

    public interface IReportValue
    {
        bool IsError { get; }
        string StringValue { get; }
        double NumericValue { get; }
    }

    public interface ISupportFormulaEvaluation
    {
        IReportValue Evaluate(string formula, IEvaluationContext context);
    }
}

namespace Thermo.Chromeleon.Sdk.Interfaces.Data
{
    /// <summary>Unknown comes first, so that a type that is not set stays Unknown.</summary>
    public enum InjectionType
    {
        Unknown,
        Standard,
        QualityControl,
        Blank,
        Wash
    }

    public interface IItemFactory
    {
        IEnumerable<IDataVaultServer> DataVaultServers { get; }
        bool TryGetItem<T>(Uri url, out T item) where T : class;
        ISequenceCreationContext CreateWorkflowRunContext();
        IEvaluationContext CreateEvaluationContext(string channel, string component);
    }

    public interface IDataVaultServer
    {
        string Name { get; }
        IEnumerable<IDataVault> DataVaults { get; }
    }

    public interface IParentItem
    {
        IEnumerable<IDataItem> Children { get; }
    }

    public interface IDataVault : IParentItem
    {
        string Name { get; }
        IDataVaultServer Server { get; }
        IEnumerable<IWorkflow> GetWorkflows(IEnumerable<IInstrument> instruments);
    }

    public interface IDataItem
    {
        string Name { get; }
        Uri Url { get; }
        IDataVault DataVault { get; }
    }

    public interface IFolder : IDataItem, IParentItem
    {
        bool IsRecycleBin();
    }

    public interface IWorkflow : IDataItem
    {
        IEnumerable<IInstrument> AssociatedInstruments { get; }
        ISequenceCreationResult TryCreateSequence(ISequenceCreationContext context, out ISequence sequence);
    }

    public interface ISequenceCreationContext
    {
        IInstrument Instrument { get; set; }
        int NumberOfSamples { get; set; }
        string StartPosition { get; set; }
    }

    public interface ISequenceCreationResult
    {
        bool Successful { get; }
        IEnumerable<ILogItem> CreationInfo { get; }
    }

    public interface ISequence : IDataItem
    {
        string DefaultChannel { get; }
        IEnumerable<IInjection> Injections { get; }
        ICustomFieldCollection CustomFields { get; }
    }

    public interface ICustomField
    {
        string Name { get; }
    }

    public interface IStringCustomField : ICustomField
    {
        string Value { get; set; }
    }

    public interface IInjection
    {
        string Name { get; set; }
        InjectionType InjectionType { get; set; }
        IValue<double> InjectionVolume { get; }
        IValue<double> DilutionFactor { get; }
        IValue<string> ConcentrationLevel { get; }
        IValue<string> Position { get; }
        IProcessingMethod ProcessingMethod { get; }
        IEnumerable<ISignal> Signals { get; }
    }

    public interface IProcessingMethod
    {
        IEnumerable<IComponent> Components { get; }
    }

    public interface IComponent
    {
        IValue<string> Name { get; }
    }

    public interface ISignal
    {
        string Name { get; }
    }
}
