using System.Xml;
using DalnoNex.Rule.Models;

namespace DalnoNex.Rule.Core
{
    /// <summary>
    /// Namespaces and empty documents of stored rules.
    /// </summary>
    internal static class Xml
    {
        /// <summary>
        /// Namespace of a format-2.0 rule.
        /// </summary>
        internal const string RuleNamespace = "urn:dalnonex:rule:2.0";

        /// <summary>
        /// Namespace of the ui attributes ("block") of a format-2.0 rule.
        /// </summary>
        internal const string UiNamespace = "urn:dalnonex:rule:ui:2.0";

        /// <summary>
        /// Returns a document holding only the root element "dalnonex": in RuleNamespace for
        /// format 2.0, in no namespace for format 1.0.
        /// </summary>
        internal static XmlDocument GetEmptyRuleDocument(RuleFormatType type)
        {
            XmlDocument doc = new XmlDocument();
            doc.AppendChild(type == RuleFormatType.FormatVersion2 ?
                doc.CreateElement("dalnonex", RuleNamespace) : doc.CreateElement("dalnonex"));
            return doc;
        }

        /// <summary>
        /// Returns the ui namespace that goes with a rule namespace.
        /// </summary>
        internal static string GetUiNamespaceByRuleNamespace(string ruleNamespace)
        {
            if (ruleNamespace == RuleNamespace) { return UiNamespace; }

            throw new MalformedXmlException("m102", new string[] { ruleNamespace });
        }
    }
}
