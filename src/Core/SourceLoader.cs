using System.Xml;

namespace DalnoNex.Rule.Core
{
    /// <summary>
    /// Finds fields, functions and actions in a source document: a root "dalnonex", in a
    /// namespace of its own, holding one "source" element. Nodes are looked for in the root's
    /// namespace. A function's or an action's token is its methodName.
    /// </summary>
    internal static class SourceLoader
    {
        /// <summary>
        /// Returns the field element with the property name.
        /// </summary>
        internal static XmlNode GetFieldByPropertyName(XmlDocument source, string name)
        {
            return FindChild(GetSourceNode(source), null, "propertyName", name);
        }

        internal static XmlNode GetFunctionByToken(XmlDocument source, string token)
        {
            return FindChild(GetSourceNode(source), "function", "methodName", token);
        }

        internal static XmlNode GetActionByToken(XmlDocument source, string token)
        {
            return FindChild(GetSourceNode(source), "action", "methodName", token);
        }

        /// <summary>
        /// Returns the token of the source function (isFunction true) or action that a rule's
        /// method node names by its "name" attribute.
        /// </summary>
        internal static string GetTokenByRuleMethodNode(XmlDocument source, XmlNode node, bool isFunction)
        {
            string name = node.Attributes["name"].Value;
            XmlNode method = isFunction ? GetFunctionByToken(source, name) : GetActionByToken(source, name);
            return method.Attributes["methodName"].Value;
        }

        /// <summary>
        /// Returns the "returns" element of a source function.
        /// </summary>
        internal static XmlNode GetReturnNode(XmlNode function)
        {
            return FindChild(function, "returns", null, null);
        }

        /// <summary>
        /// Returns the "parameters" element of a source function or action.
        /// </summary>
        internal static XmlNode GetParamNode(XmlNode method)
        {
            return FindChild(method, "parameters", null, null);
        }

        private static XmlNode GetSourceNode(XmlDocument source)
        {
            return FindChild(source.DocumentElement, "source", null, null);
        }

        /// <summary>
        /// Returns the first child element in the root's namespace with the local name (any name
        /// when null) whose attribute, when one is given, has the value.
        /// </summary>
        private static XmlNode FindChild(XmlNode parent, string name, string attribute, string value)
        {
            string ns = parent.OwnerDocument.DocumentElement.NamespaceURI;
            foreach (XmlNode node in parent.ChildNodes)
            {
                XmlElement el = node as XmlElement;
                if (el != null && el.NamespaceURI == ns && (name == null || el.LocalName == name) &&
                    (attribute == null || (el.HasAttribute(attribute) && el.GetAttribute(attribute) == value)))
                {
                    return el;
                }
            }

            throw new SourceException("s101", new string[] { value ?? name });
        }
    }
}
