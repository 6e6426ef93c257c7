// Stand-in for the CDS vendor's .NET SDK: its items, each a view of one element of the server's
// content file (see CmSdk.cs). Two views of one item compare equal.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;
using System.Xml;
using Thermo.Chromeleon.Sdk.Interfaces.Common;
using Thermo.Chromeleon.Sdk.Interfaces.Data;
using Thermo.Chromeleon.Sdk.Interfaces.Evaluation;
using Thermo.Chromeleon.Sdk.Interfaces.Instruments;
using Thermo.Chromeleon.Sdk.Interfaces.Types;
using Thermo.Chromeleon.Sdk.Interfaces.Types.Collections;

namespace Thermo.Chromeleon.Sdk.Common
{
    /// <summary>
    /// Serves the SDK's items as views over elements of the content XmlDocument that logon loaded:
    /// each class keeps one XmlElement and reads or writes its attributes on each access, so two
    /// views of one element see the same data, and items compare equal by Url, instruments by name
    /// and server. Lookups walk child elements by their Name attributes, from the server named by a
    /// Url's host down its path. TryCreateSequence appends a new Sequence element at once and,
    /// through SequenceWriter, saves the document to its own path when the ambient transaction
    /// commits, or straight away when there is none, and removes the element on rollback.
    /// </summary>
    internal static class Content
    {
        internal static IEnumerable<XmlElement> Elements(this XmlNode parent, string name = null)
        {
            return parent.ChildNodes.OfType<XmlElement>().Where(e => name == null || e.LocalName == name);
        }

        internal static IEnumerable<string> List(this XmlElement element, string attribute, char separator)
        {
            return element.GetAttribute(attribute).Split(new[] { separator }, StringSplitOptions.RemoveEmptyEntries);
        }

        internal static XmlElement Ancestor(this XmlElement element, string name)
        {
            while (element.LocalName != name)
            {
                element = (XmlElement)element.ParentNode;
            }

            return element;
        }
    }

    internal class InstrumentAccess : IInstrumentAccess
    {
        private readonly XmlDocument m_Content;

        internal InstrumentAccess(XmlDocument content)
        {
            m_Content = content;
        }

        public IEnumerable<IInstrument> Instruments => m_Content.DocumentElement.Elements("Instrument").Select(e => new Instrument(e)).ToList();
    }

    internal class Instrument : IInstrument, IPositionResult
    {
        private readonly XmlElement m_Element;

        internal Instrument(XmlElement element)
        {
            m_Element = element;
        }

        public string Name => m_Element.GetAttribute("Name");

        public string ServerName => m_Element.GetAttribute("Server");

        public bool UserCanTakeControl => m_Element.GetAttribute("CanTakeControl") != "false";

        public IEnumerable<string> Positions => m_Element.List("Positions", ' ');

        public string ErrorMessage => m_Element.HasAttribute("PositionsError") ? m_Element.GetAttribute("PositionsError") : null;

        /// <summary>Completes at once for an instrument that connects, and never for one that does not.</summary>
        public Task ConnectAsync()
        {
            return m_Element.GetAttribute("Connects") != "false" ? Task.FromResult(true) : new TaskCompletionSource<bool>().Task;
        }

        public void TakeControl()
        {
            if (!UserCanTakeControl)
            {
                throw new SdkException("Control of " + Name + " cannot be taken.");
            }
        }

        public IPositionResult GetSamplerPositions() => this;

        public override bool Equals(object obj) => obj is Instrument other && other.Name == Name && other.ServerName == ServerName;

        public override int GetHashCode() => (Name + "\\" + ServerName).GetHashCode();
    }

    internal class ItemFactory : IItemFactory
    {
        private readonly XmlDocument m_Content;

        internal ItemFactory(XmlDocument content)
        {
            m_Content = content;
        }

        public IEnumerable<IDataVaultServer> DataVaultServers => m_Content.DocumentElement.Elements("DataVaultServer").Select(e => new DataVaultServer(e)).ToList();

        /// <summary>Finds the item whose Url path names it, on the server of the Url's host.</summary>
        public bool TryGetItem<T>(Uri url, out T item) where T : class
        {
            IEnumerable<XmlElement> found = m_Content.DocumentElement.Elements("DataVaultServer")
                .Where(e => e.GetAttribute("Name").Equals(url.Host, StringComparison.OrdinalIgnoreCase));
            foreach (string name in url.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                found = found.SelectMany(e => e.Elements()).Where(e => e.GetAttribute("Name") == Uri.UnescapeDataString(name));
            }

            XmlElement element = found.FirstOrDefault();
            item = element == null ? null : Item.Create(element) as T;
            return item != null;
        }

        public ISequenceCreationContext CreateWorkflowRunContext() => new SequenceCreationContext();

        public IEvaluationContext CreateEvaluationContext(string channel, string component) => new EvaluationContext { Channel = channel, Component = component };
    }

    internal class DataVaultServer : IDataVaultServer
    {
        private readonly XmlElement m_Element;

        internal DataVaultServer(XmlElement element)
        {
            m_Element = element;
        }

        public string Name => m_Element.GetAttribute("Name");

        public IEnumerable<IDataVault> DataVaults => m_Element.Elements("DataVault").Select(e => new DataVault(e)).ToList();
    }

    internal class DataVault : IDataVault
    {
        private readonly XmlElement m_Element;

        internal DataVault(XmlElement element)
        {
            m_Element = element;
        }

        public string Name => m_Element.GetAttribute("Name");

        public IDataVaultServer Server => new DataVaultServer((XmlElement)m_Element.ParentNode);

        public IEnumerable<IDataItem> Children => Item.ChildrenOf(m_Element);

        /// <summary>The workflows anywhere in the vault that are associated with one of the instruments.</summary>
        public IEnumerable<IWorkflow> GetWorkflows(IEnumerable<IInstrument> instruments)
        {
            return m_Element.GetElementsByTagName("Workflow").Cast<XmlElement>().Select(e => new Workflow(e))
                .Where(w => w.AssociatedInstruments.Intersect(instruments).Any()).ToList();
        }
    }

    internal class Item : IDataItem
    {
        protected readonly XmlElement m_Element;

        protected Item(XmlElement element)
        {
            m_Element = element;
        }

        internal static IDataItem Create(XmlElement element)
        {
            switch (element.LocalName)
            {
                case "Folder":
                    return new Folder(element);
                case "Workflow":
                    return new Workflow(element);
                case "Sequence":
                    return new Sequence(element);
                default:
                    return null;
            }
        }

        internal static IEnumerable<IDataItem> ChildrenOf(XmlElement parent) => parent.Elements().Select(Create).Where(i => i != null).ToList();

        public string Name => m_Element.GetAttribute("Name");

        /// <summary>cds://server/vault/folder/.../name</summary>
        public Uri Url
        {
            get
            {
                var names = new List<string>();
                for (XmlElement e = m_Element; e.LocalName != "DataVaultServer"; e = (XmlElement)e.ParentNode)
                {
                    names.Insert(0, Uri.EscapeDataString(e.GetAttribute("Name")));
                }

                return new Uri("cds://" + m_Element.Ancestor("DataVaultServer").GetAttribute("Name") + "/" + string.Join("/", names));
            }
        }

        public IDataVault DataVault => new DataVault(m_Element.Ancestor("DataVault"));

        public override bool Equals(object obj) => obj is Item other && other.Url == Url;

        public override int GetHashCode() => Url.GetHashCode();
    }

    internal class Folder : Item, IFolder
    {
        internal Folder(XmlElement element) : base(element)
        {
        }

        public IEnumerable<IDataItem> Children => ChildrenOf(m_Element);

        public bool IsRecycleBin() => m_Element.GetAttribute("RecycleBin") == "true";
    }

    internal class Workflow : Item, IWorkflow
    {
        internal Workflow(XmlElement element) : base(element)
        {
        }

        public IEnumerable<IInstrument> AssociatedInstruments
        {
            get
            {
                IEnumerable<string> names = m_Element.List("Instruments", ',');
                return m_Element.OwnerDocument.DocumentElement.Elements("Instrument")
                    .Where(e => names.Contains(e.GetAttribute("Name"))).Select(e => new Instrument(e)).ToList();
            }
        }

        /// <summary>
        /// Makes a sequence with a unique name in the workflow's folder for new sequences, with one
        /// injection a sample, then the workflow's blanks, and its components and channel. It is written
        /// to the content file when the ambient transaction commits, else at once, and dropped when it
        /// rolls back.
        /// </summary>
        public ISequenceCreationResult TryCreateSequence(ISequenceCreationContext context, out ISequence sequence)
        {
            sequence = null;
            if (context.Instrument == null || !AssociatedInstruments.Contains(context.Instrument))
            {
                return new SequenceCreationResult("The instrument is not associated with the workflow " + Name + ".");
            }

            if (context.NumberOfSamples < 1)
            {
                return new SequenceCreationResult("A sequence needs at least one sample.");
            }

            XmlElement folder = m_Element.Ancestor("DataVault");
            foreach (string name in m_Element.List("SequenceFolder", '/'))
            {
                folder = folder?.Elements("Folder").FirstOrDefault(e => e.GetAttribute("Name") == name);
            }

            if (folder == null)
            {
                return new SequenceCreationResult("The workflow " + Name + " has no folder for new sequences.");
            }

            int number = 1;
            while (folder.Elements().Any(e => e.GetAttribute("Name") == Name + "_" + number))
            {
                number++;
            }

            XmlElement created = m_Element.OwnerDocument.CreateElement("Sequence");
            created.SetAttribute("Name", Name + "_" + number);
            created.SetAttribute("DefaultChannel", m_Element.GetAttribute("Channel"));
            int.TryParse(m_Element.GetAttribute("Blanks"), out int blanks);
            for (int i = 1; i <= context.NumberOfSamples + blanks; i++)
            {
                XmlElement injection = (XmlElement)created.AppendChild(m_Element.OwnerDocument.CreateElement("Injection"));
                injection.SetAttribute("Name", "Injection " + i);
                injection.SetAttribute("Components", m_Element.GetAttribute("Components"));
                if (i > context.NumberOfSamples)
                {
                    injection.SetAttribute("InjectionType", "Blank");
                }
            }

            folder.AppendChild(created);
            var writer = new SequenceWriter(created);
            if (Transaction.Current != null)
            {
                Transaction.Current.EnlistVolatile(writer, EnlistmentOptions.None);
            }
            else
            {
                writer.Write();
            }

            sequence = new Sequence(created);
            return new SequenceCreationResult(null);
        }
    }

    /// <summary>Writes a created sequence to the content file on commit, and drops it on rollback.</summary>
    internal class SequenceWriter : IEnlistmentNotification
    {
        private readonly XmlElement m_Sequence;

        internal SequenceWriter(XmlElement sequence)
        {
            m_Sequence = sequence;
        }

        internal void Write() => m_Sequence.OwnerDocument.Save(new Uri(m_Sequence.OwnerDocument.BaseURI).LocalPath);

        public void Prepare(PreparingEnlistment preparingEnlistment) => preparingEnlistment.Prepared();

        public void Commit(Enlistment enlistment)
        {
            Write();
            enlistment.Done();
        }

        public void Rollback(Enlistment enlistment)
        {
            m_Sequence.ParentNode.RemoveChild(m_Sequence);
            enlistment.Done();
        }

        public void InDoubt(Enlistment enlistment) => Rollback(enlistment);
    }

    internal class SequenceCreationContext : ISequenceCreationContext
    {
        public IInstrument Instrument { get; set; }

        public int NumberOfSamples { get; set; }

        public string StartPosition { get; set; }
    }

    internal class SequenceCreationResult : ISequenceCreationResult, ILogItem
    {
        /// <param name="error">Why the sequence was not made, or null when it was.</param>
        internal SequenceCreationResult(string error)
        {
            Message = error;
        }

        public bool Successful => Message == null;

        public string Message { get; }

        public IEnumerable<ILogItem> CreationInfo => Successful ? new ILogItem[0] : new ILogItem[] { this };
    }

    internal class Sequence : Item, ISequence, ICustomFieldCollection
    {
        internal Sequence(XmlElement element) : base(element)
        {
        }

        public string DefaultChannel => m_Element.HasAttribute("DefaultChannel") ? m_Element.GetAttribute("DefaultChannel") : null;

        public IEnumerable<IInjection> Injections => m_Element.Elements("Injection").Select(e => new Injection(e)).ToList();

        public ICustomFieldCollection CustomFields => this;

        public ICustomField this[string name] => new StringCustomField(Field(name) ?? throw new KeyNotFoundException(name));

        private XmlElement Field(string name) => m_Element.Elements("CustomField").FirstOrDefault(e => e.GetAttribute("Name") == name);

        public bool Contains(string name) => Field(name) != null;

        public void Add(string name, string description, ITypeString type, string value)
        {
            value = value ?? type.DefaultValue;
            if (Contains(name) || value.Length > type.MaxLength)
            {
                throw new SdkException("Cannot add the custom field " + name + ".");
            }

            XmlElement field = (XmlElement)m_Element.PrependChild(m_Element.OwnerDocument.CreateElement("CustomField"));
            field.SetAttribute("Name", name);
            field.SetAttribute("Description", description);
            field.SetAttribute("Value", value);
        }
    }

    internal class StringCustomField : IStringCustomField
    {
        private readonly XmlElement m_Element;

        internal StringCustomField(XmlElement element)
        {
            m_Element = element;
        }

        public string Name => m_Element.GetAttribute("Name");

        public string Value
        {
            get => m_Element.GetAttribute("Value");
            set => m_Element.SetAttribute("Value", value);
        }
    }

    internal class TypeFactory : ITypeFactory
    {
        public ITypeString CreateStringType(int maxLength, string defaultValue) => new TypeString { MaxLength = maxLength, DefaultValue = defaultValue };

        private class TypeString : ITypeString
        {
            public int MaxLength { get; set; }

            public string DefaultValue { get; set; }
        }
    }

    /// <summary>A value kept in an attribute of the content file, in the invariant culture.</summary>
    internal class AttributeValue<T> : IValue<T>
    {
        private readonly XmlElement m_Element;
        private readonly string m_Attribute;

        internal AttributeValue(XmlElement element, string attribute)
        {
            m_Element = element;
            m_Attribute = attribute;
        }

        public T Value
        {
            get => m_Element.HasAttribute(m_Attribute) ? (T)Convert.ChangeType(m_Element.GetAttribute(m_Attribute), typeof(T), CultureInfo.InvariantCulture) : default(T);
            set => m_Element.SetAttribute(m_Attribute, Convert.ToString(value, CultureInfo.InvariantCulture));
        }
    }

    internal class Injection : IInjection, IProcessingMethod, ISupportFormulaEvaluation
    {
        private readonly XmlElement m_Element;

        internal Injection(XmlElement element)
        {
            m_Element = element;
        }

        public string Name
        {
            get => m_Element.GetAttribute("Name");
            set => m_Element.SetAttribute("Name", value);
        }

        public InjectionType InjectionType
        {
            get => Enum.TryParse(m_Element.GetAttribute("InjectionType"), out InjectionType type) ? type : InjectionType.Unknown;
            set => m_Element.SetAttribute("InjectionType", value.ToString());
        }

        public IValue<double> InjectionVolume => new AttributeValue<double>(m_Element, "InjectionVolume");

        public IValue<double> DilutionFactor => new AttributeValue<double>(m_Element, "DilutionFactor");

        public IValue<string> ConcentrationLevel => new AttributeValue<string>(m_Element, "ConcentrationLevel");

        public IValue<string> Position => new AttributeValue<string>(m_Element, "Position");

        public IProcessingMethod ProcessingMethod => this;

        public IEnumerable<IComponent> Components => m_Element.List("Components", ',').Select(name => new Component { Name = new Constant { Value = name } }).ToList();

        public IEnumerable<ISignal> Signals => m_Element.Elements("Signal").Select(e => new Signal { Name = e.GetAttribute("Name") }).ToList();

        /// <summary>
        /// The peak of the context's component in the context's channel: "peak.name", "peak.area",
        /// "peak.height" and "peak.retention_time"; "chm.signalUnit", the channel's unit. Anything
        /// that is not there gives an error value.
        /// </summary>
        public IReportValue Evaluate(string formula, IEvaluationContext context)
        {
            XmlElement signal = m_Element.Elements("Signal").FirstOrDefault(e => e.GetAttribute("Name") == context.Channel);
            if (signal != null && formula == "chm.signalUnit")
            {
                return new ReportValue(signal.GetAttribute("Unit"));
            }

            XmlElement peak = signal?.Elements("Peak").FirstOrDefault(e => e.GetAttribute("Component") == context.Component);
            string attribute = formula == "peak.name" ? "Component"
                : formula == "peak.area" ? "Area"
                : formula == "peak.height" ? "Height"
                : formula == "peak.retention_time" ? "RetentionTime" : null;
            return peak == null || attribute == null ? new ReportValue(null) : new ReportValue(peak.GetAttribute(attribute));
        }

        private class Component : IComponent
        {
            public IValue<string> Name { get; set; }
        }

        private class Constant : IValue<string>
        {
            public string Value { get; set; }
        }

        private class Signal : ISignal
        {
            public string Name { get; set; }
        }
    }

    internal class EvaluationContext : IEvaluationContext
    {
        public string Channel { get; set; }

        public string Component { get; set; }
    }

    /// <summary>A formula's value; no text is an error.</summary>
    internal class ReportValue : IReportValue
    {
        internal ReportValue(string text)
        {
            StringValue = text;
        }

        public bool IsError => StringValue == null;

        public string StringValue { get; }

        public double NumericValue => double.TryParse(StringValue, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : double.NaN;
    }
}
