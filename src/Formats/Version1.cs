/*
 * Converts between a flat, ordered list of rule Element tokens and the 1.0 XML rule format. GetXml
 * walks the tokens in order and uses parentNode as a cursor: opening tokens append a node and
 * descend into it, closing tokens climb back up, and all other tokens append a leaf. LoadXml
 * reverses this: Extract recurses through the children of dalnonex/rule and emits opening and
 * closing tokens around each container's children. When writing, class, assembly and return
 * details for functions and actions are looked up in a separate source document. When reading,
 * hidden constant and source parameters are kept only on request.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Xml;
using DalnoNex.Rule;
using DalnoNex.Rule.Common;
using DalnoNex.Rule.Models;
using DalnoNex.Rule.Core;
using DalnoNex.Rule.Client;

namespace DalnoNex.Rule.Formats
{

    /// <summary>
    /// Provides access to rules 1.0 format.
    /// </summary>
    internal sealed class Version1
    {
        /// <summary>
        /// All members are static, so instances are never needed.
        /// </summary>
        private Version1() { }

        /// <summary>
        /// Generates xml from rule items.
        /// </summary>
        /// <param name="items">The rule items.</param>
        /// <param name="source">The source code file.</param>
        /// <returns>A 1.0 format string.</returns>
        internal static string GetXml(List<Element> items, XmlDocument source)
        {
            return DoGetXml(items, source);
        }

        /// <summary>
        /// Gets rule items from 1.0 xml format.
        /// </summary>
        /// <param name="rule">The rule.</param>
        /// <param name="includeHiddenParameters">Determines whether to include hidden function paremters or not.</param>
        /// <returns>A list of rule elements.</returns>
        internal static List<Element> LoadXml(XmlDocument rule, bool includeHiddenParameters)
        {
            return DoLoadXml(rule, includeHiddenParameters);
        }

        /// <summary>
        /// Gets rule items from xml.
        /// </summary>
        /// <param name="rule">The rule.</param>
        /// <param name="includeHiddenParameters">Determines whether to include hidden function paremters or not.</param>
        /// <returns>A list of rule elements.</returns>
        private static List<Element> DoLoadXml(XmlDocument rule, bool includeHiddenParameters)
        {
            // Any other failure inside Extract, such as a missing attribute or an unparsable
            // number, also surfaces as InvalidRuleException "i125" carrying the original message.
            // MalformedXmlException passes through unchanged.
            List<Element> items = new List<Element>();
            try
            {
                // Only the children of dalnonex/rule are read. If that node is missing,
                // SelectSingleNode returns null and the null reference is rewrapped below as
                // InvalidRuleException "i125".
                Extract(rule.SelectSingleNode("dalnonex/rule").ChildNodes, items, includeHiddenParameters);
            }
            catch (MalformedXmlException) { throw; }
            catch (Exception ex) { throw new InvalidRuleException("i125", new string[] { ex.Message }); }

            // The list holds the tokens in document order, each container wrapped by its opening
            // and closing tokens.
            return items;
        }

        /// <summary>
        /// Generates xml from rule element.
        /// </summary>
        /// <param name="items">The rule items.</param>
        /// <param name="source">The source code file.</param>
        /// <returns>A 1.0 format string.</returns>
        private static string DoGetXml(List<Element> items, XmlDocument source)
        {
            // rootNode stays detached while the loop builds the whole tree under it, and it is
            // attached to the document element only at the end.
            XmlDocument doc = Xml.GetEmptyRuleDocument(RuleFormatType.FormatVersion1);
            XmlElement currentNode = null;
            XmlElement rootNode = doc.CreateElement("rule");
            // parentNode is the nesting cursor and starts null, so the first item must be a Flow
            // token; any other first token would append to null. Items must also pair every
            // opening token with a closing one, because depth is tracked purely by order.
            XmlElement parentNode = null;

            XmlNode sourceNode = null;

            // Stamps the executing assembly's version into the webrule attribute.
            string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();

            rootNode.SetAttribute("webrule", version);
            // The current time is converted to UTC and written with the culture-dependent default
            // DateTime format.
            rootNode.SetAttribute("utc", System.DateTime.Now.ToUniversalTime().ToString());

            foreach (Element item in items)
            {
                // Element types that match no case add nothing to the output.
                switch (item.Type)
                {
                    case ElementType.Flow:

                        // Flow Value becomes the element name itself, as in "if", "elseIf" or
                        // "else" from Extract, so it must be a valid XML name. Flows always sit
                        // directly under root and reset the cursor, so they have no closing token.
                        currentNode = doc.CreateElement(item.Value);
                        rootNode.AppendChild(currentNode);
                        parentNode = currentNode;

                        break;

                    case ElementType.Function:
                    case ElementType.Action:
                        // FunctionType.Comma tokens, which Extract inserts between visible inputs,
                        // match no case here and are dropped, so commas never reach the XML.
                        switch (item.FuncType)
                        {
                            case FunctionType.Name:

                                // A Name token opens the function or action node, and the cursor
                                // moves into it. Following Param tokens then become its children
                                // until the matching End token.
                                currentNode = doc.CreateElement(item.Type == ElementType.Action ? "action" : "function");

                                currentNode.SetAttribute("methodName", item.Value);

                                // Class and assembly come from the source entry found by Token,
                                // not from the element. Assembly is written only when class
                                // exists.
                                if (item.Type == ElementType.Action) { sourceNode = SourceLoader.GetActionByToken(source, item.Token); }
                                else { sourceNode = SourceLoader.GetFunctionByToken(source, item.Token); }

                                if (sourceNode.Attributes["class"] != null)
                                {
                                    currentNode.SetAttribute("class", sourceNode.Attributes["class"].Value);

                                    if (sourceNode.Attributes["assembly"] != null)
                                    {
                                        currentNode.SetAttribute("assembly", sourceNode.Attributes["assembly"].Value);
                                    }
                                }

                                parentNode.AppendChild(currentNode);
                                parentNode = currentNode;

                                break;

                            // Parameters are leaves under the current function or action and leave
                            // the cursor where it is.
                            case FunctionType.Param:

                                switch (item.ParameterType)
                                {
                                    case ParameterType.Constant:

                                        currentNode = doc.CreateElement("constant");
                                        currentNode.SetAttribute("dataType", Converter.ClientTypeToClientString(item.Oper));
                                        // The constant value is stored sanitized in an attribute,
                                        // and Extract desanitizes it on read.
                                        currentNode.SetAttribute("value", Encoder.Sanitize(item.Value));

                                        parentNode.AppendChild(currentNode);

                                        break;

                                    case ParameterType.Source:

                                        currentNode = doc.CreateElement("source");

                                        parentNode.AppendChild(currentNode);

                                        break;

                                    case ParameterType.Input:

                                        // A field-referencing input carries only propertyName. Any
                                        // other input carries its value as inner text, plus
                                        // constraint attributes chosen by data type.
                                        currentNode = doc.CreateElement("input");
                                        currentNode.SetAttribute("dataType", Converter.ClientTypeToClientString(item.Oper));
                                        currentNode.SetAttribute("type", Converter.InputTypeToString(item.InpType));

                                        if (item.InpType == InputType.Field)
                                        {
                                            currentNode.SetAttribute("propertyName", item.Value);
                                        }
                                        else
                                        {
                                            // Only string inputs are desanitized before being
                                            // written as text; other types are written as stored.
                                            // Extract sanitizes all non-field input text on read.
                                            bool text = false;
                                            switch (item.Oper)
                                            {
                                                case OperatorType.String: text = true;

                                                    currentNode.SetAttribute("maxLength", item.Max.ToString());

                                                    break;

                                                case OperatorType.Numeric:

                                                    currentNode.SetAttribute("min", item.Min.ToString());
                                                    currentNode.SetAttribute("max", item.Max.ToString());
                                                    currentNode.SetAttribute("allowDecimal", item.Dec ? "true" : "false");

                                                    break;

                                                case OperatorType.Date:
                                                case OperatorType.Time:

                                                    currentNode.SetAttribute("format", Encoder.Sanitize(item.Format));

                                                    break;

                                                case OperatorType.Enum:

                                                    // For enum inputs, class and assembly are written
                                                    // only when Class is set; without it, only dataType
                                                    // and type remain.
                                                    if (item.Class != null)
                                                    {
                                                        currentNode.SetAttribute("class", item.Class);
                                                        currentNode.SetAttribute("assembly", item.Assembly);
                                                    }

                                                    break;
                                            }

                                            currentNode.InnerText = text ? Encoder.Desanitize(item.Value) : item.Value;
                                        }

                                        parentNode.AppendChild(currentNode);

                                        break;

                                    // A parameter kind other than constant, source or input is
                                    // rejected with "i124".
                                    default: throw new InvalidRuleException("i124");
                                }

                                break;

                            // Only functions get a returns node; actions have no return value.
                            // Both kinds then close by moving the cursor back up.
                            case FunctionType.End:

                                if (item.Type == ElementType.Function)
                                {
                                    currentNode = doc.CreateElement("returns");

                                    // The return type and its constraints are read from the source
                                    // declaration, not from the End token's own fields.
                                    sourceNode = SourceLoader.GetReturnNode(SourceLoader.GetFunctionByToken(source, item.Token));

                                    currentNode.SetAttribute("type", sourceNode.Attributes["type"].Value);

                                    switch (Converter.ClientStringToClientType(sourceNode.Attributes["type"].Value))
                                    {
                                        case OperatorType.String:

                                            currentNode.SetAttribute("maxLength", sourceNode.Attributes["maxLength"].Value);

                                            break;

                                        case OperatorType.Numeric:

                                            currentNode.SetAttribute("min", sourceNode.Attributes["min"].Value);
                                            currentNode.SetAttribute("max", sourceNode.Attributes["max"].Value);
                                            // Both flags are normalized, so anything other than
                                            // exactly "true", such as "True", is written as
                                            // "false".
                                            currentNode.SetAttribute("allowDecimal", sourceNode.Attributes["allowDecimal"].Value == "true" ? "true" : "false");
                                            currentNode.SetAttribute("allowCalculation", sourceNode.Attributes["allowCalculation"].Value == "true" ? "true" : "false");

                                            break;

                                        case OperatorType.Date:
                                        case OperatorType.Time:

                                            // The format is stored sanitized, and Extract
                                            // desanitizes it when it reads the returns node.
                                            currentNode.SetAttribute("format", Encoder.Sanitize(sourceNode.Attributes["format"].Value));

                                            break;

                                        case OperatorType.Enum:

                                            currentNode.SetAttribute("class", sourceNode.Attributes["class"].Value);
                                            currentNode.SetAttribute("assembly", sourceNode.Attributes["assembly"].Value);

                                            break;
                                    }

                                    parentNode.AppendChild(currentNode);
                                }

                                // Climbs from the function or action node to its container, which
                                // ends the parameter list.
                                parentNode = (XmlElement)parentNode.ParentNode;

                                break;

                        }

                        break;

                    case ElementType.LeftParenthesis:

                        // A group opens a nested level for a parenthesized condition part, and
                        // RightParenthesis climbs back out.
                        currentNode = doc.CreateElement("group");

                        parentNode.AppendChild(currentNode);
                        parentNode = currentNode;

                        break;

                    case ElementType.RightParenthesis:

                        parentNode = (XmlElement)parentNode.ParentNode;

                        break;

                    case ElementType.LeftBracket:

                        // A calculation node opens a nested level for an arithmetic expression,
                        // and RightBracket climbs back out.
                        currentNode = doc.CreateElement("calculation");

                        parentNode.AppendChild(currentNode);
                        parentNode = currentNode;

                        break;

                    case ElementType.RightBracket:

                        parentNode = (XmlElement)parentNode.ParentNode;

                        break;

                    case ElementType.Calculation:

                        // Inside a calculation, parentheses open and close their own nesting
                        // level. Operators, numbers and property references are leaves, and any
                        // other calculation type throws "i108".
                        switch (item.CalType)
                        {
                            case CalculationType.LeftParenthesis:

                                currentNode = doc.CreateElement("parentheses");

                                parentNode.AppendChild(currentNode);
                                parentNode = currentNode;

                                break;

                            case CalculationType.RightParenthesis:

                                parentNode = (XmlElement)parentNode.ParentNode;

                                break;

                            case CalculationType.Addition:

                                currentNode = doc.CreateElement("add");

                                parentNode.AppendChild(currentNode);

                                break;

                            case CalculationType.Division:

                                currentNode = doc.CreateElement("divide");

                                parentNode.AppendChild(currentNode);

                                break;

                            case CalculationType.Multiplication:

                                currentNode = doc.CreateElement("multiply");

                                parentNode.AppendChild(currentNode);

                                break;

                            case CalculationType.Subtraction:

                                currentNode = doc.CreateElement("subtract");

                                parentNode.AppendChild(currentNode);

                                break;

                            case CalculationType.Number:

                                currentNode = doc.CreateElement("number");
                                currentNode.InnerText = item.Value;

                                parentNode.AppendChild(currentNode);

                                break;

                            case CalculationType.Field:

                                currentNode = doc.CreateElement("property");
                                currentNode.SetAttribute("name", item.Value);

                                parentNode.AppendChild(currentNode);

                                break;

                            default: throw new InvalidRuleException("i108");

                        }

                        break;

                    case ElementType.Field:

                        // A field node carries its constraints from the element itself, chosen by
                        // data type.
                        currentNode = doc.CreateElement("field");

                        currentNode.SetAttribute("propertyName", item.Value);
                        currentNode.SetAttribute("dataType", Converter.ClientTypeToClientString(item.Oper));

                         switch (item.Oper)
                         {
                             case OperatorType.String:

                                 currentNode.SetAttribute("maxLength", item.Max.ToString());

                                 sourceNode = SourceLoader.GetFieldByPropertyName(source, item.Value);

                                 break;

                             case OperatorType.Numeric:

                                 currentNode.SetAttribute("min", item.Min.ToString());
                                 currentNode.SetAttribute("max", item.Max.ToString());
                                 currentNode.SetAttribute("allowDecimal", item.Dec ? "true" : "false");
                                 currentNode.SetAttribute("allowCalculation", item.Cal ? "true" : "false");

                                 break;

                             case OperatorType.Date:
                             case OperatorType.Time:

                                 currentNode.SetAttribute("format", Encoder.Sanitize(item.Format));

                                 break;

                             case OperatorType.Enum:

                                 // For enum fields the class comes from the element's En, but the
                                 // assembly is read from the source field with the same property
                                 // name. So when En is set, that source entry must exist and have
                                 // an assembly attribute.
                                 sourceNode = SourceLoader.GetFieldByPropertyName(source, item.Value);

                                 if (item.En != null)
                                 {
                                     currentNode.SetAttribute("class", item.En);
                                     currentNode.SetAttribute("assembly", sourceNode.Attributes["assembly"].Value);
                                 }

                                 break;
                         }

                         parentNode.AppendChild(currentNode);

                        break;

                    case ElementType.Operator:

                        currentNode = doc.CreateElement("operator");

                        // The operator Value is written unchanged. Extract maps the names "is" and
                        // "isNot" to "equal" and "notEqual" only when reading.
                        currentNode.SetAttribute("type", item.Value);
                        currentNode.SetAttribute("dataType", Converter.ClientTypeToClientString(item.Oper));

                        parentNode.AppendChild(currentNode);

                        break;

                    case ElementType.Value:

                        currentNode = doc.CreateElement("value");

                        currentNode.SetAttribute("dataType", Converter.ClientTypeToClientString(item.Oper));

                        // A value that references a field stores propertyName. Otherwise the
                        // desanitized text is stored, and Extract sanitizes it again on read.
                        if (item.InpType == InputType.Field)
                        {
                            currentNode.SetAttribute("propertyName", item.Value);
                        }
                        else
                        {
                            currentNode.InnerText = Encoder.Desanitize(item.Value);
                        }

                        parentNode.AppendChild(currentNode);

                        break;

                    case ElementType.Clause:

                        // Clauses, new lines and tabs are plain leaves and leave the cursor where
                        // it is.
                        currentNode = doc.CreateElement("clause");

                        currentNode.SetAttribute("type", item.Value);

                        parentNode.AppendChild(currentNode);

                        break;

                    case ElementType.NewLine:

                        currentNode = doc.CreateElement("newLine");

                        parentNode.AppendChild(currentNode);

                        break;

                    case ElementType.Tab:

                        currentNode = doc.CreateElement("tab");

                        parentNode.AppendChild(currentNode);

                        break;
                }
            }

            // Attaches the finished rule under the document element of the empty rule document and
            // returns the whole document's markup.
            doc.DocumentElement.AppendChild(rootNode);

            return doc.OuterXml;
        }

        /// <summary>
        /// Extracts rule elements from xml nodes.
        /// </summary>
        /// <param name="nodes">The nodes.</param>
        /// <param name="elements">The collection of elements.</param>
        /// <param name="includeHiddenParameters">Determines whether to include hidden function paremters or not.</param>
        private static void Extract(XmlNodeList nodes, List<Element> elements, bool includeHiddenParameters)
        {
            // A fresh element is created for every node. addElement is cleared when a case has
            // already added its token or produces none; otherwise the token is added after the
            // switch.
            Element element = null;
            Element nameElement = null;

            bool addElement = true;
            XmlNode funcNode = null;

            // oper carries a function's return type from its Name token across the recursion to
            // its End token.
            OperatorType oper = OperatorType.None; //used by function return action to save operator information

            foreach (XmlNode node in nodes)
            {
                element = new Element();
                addElement = true;

                switch (node.Name)
                {
                    case "if": case "elseIf": case "else":

                        // The flow token is added before its children, so the token order matches
                        // the document order. No closing token is emitted for flows.
                        element.Type = ElementType.Flow;
                        element.Value = node.Name;

                        elements.Add(element);

                        if (node.ChildNodes.Count > 0)
                        {
                            Extract(node.ChildNodes, elements, includeHiddenParameters);
                        }

                        addElement = false;

                        break;


                    case "function":

                        element.Type = ElementType.Function;
                        element.FuncType = FunctionType.Name;
                        // Token and Value both hold methodName, and GetXml later uses Token to
                        // find the source entry.
                        element.Token = element.Value = node.Attributes["methodName"].Value;

                        if (node.Attributes["class"] != null)
                        {
                            element.Class = node.Attributes["class"].Value;

                            if (node.Attributes["assembly"] != null)
                            {
                                element.Assembly = node.Attributes["assembly"].Value;
                            }
                        }

                        elements.Add(element);

                        // A returns child, if present, sets Oper on the most recent Name token,
                        // which is this element. Copying Oper after the recursion gives the End
                        // token the same return type; without returns it stays None.
                        Extract(node.ChildNodes, elements, includeHiddenParameters);

                        oper = element.Oper;

                        // The End token is added after the children by the common add at the end
                        // of the loop.
                        element = new Element();
                        element.Type = ElementType.Function;
                        element.FuncType = FunctionType.End;
                        element.Oper = oper; oper = OperatorType.None;
                        element.Token = element.Value = node.Attributes["methodName"].Value;

                        break;

                    case "action":

                        element.Type = ElementType.Action;
                        element.FuncType = FunctionType.Name;
                        element.Token = element.Value = node.Attributes["methodName"].Value;

                        if (node.Attributes["class"] != null)
                        {
                            element.Class = node.Attributes["class"].Value;

                            if (node.Attributes["assembly"] != null)
                            {
                                element.Assembly = node.Attributes["assembly"].Value;
                            }
                        }

                        elements.Add(element);

                        // Actions carry no return type, so their End token keeps its default Oper.
                        if (node.ChildNodes.Count > 0)
                        {
                            Extract(node.ChildNodes, elements, includeHiddenParameters);
                        }

                        element = new Element();
                        element.Type = ElementType.Action;
                        element.FuncType = FunctionType.End;
                        element.Token = element.Value = node.Attributes["methodName"].Value;

                        break;

                    case "constant":

                        if(includeHiddenParameters)
                        {
                            // The element type comes from the parent node's name, so a parameter
                            // must sit directly inside a function or action node; otherwise m226
                            // is thrown.
                            element.Type = FunctionNameToElementType(node.ParentNode.Name);
                            element.ParameterType = ParameterType.Constant;
                            element.FuncType = FunctionType.Param;
                            element.Oper = Converter.ClientStringToClientType(node.Attributes["dataType"].Value);
                            element.Value = Encoder.Desanitize(node.Attributes["value"].Value);

                            // With isParam true and a constant parameter, SetElementValues skips
                            // the string, numeric and date constraints and reads only enum class
                            // and assembly.
                            SetElementValues(element, node, true);
                        }
                        else { addElement = false; }

                        break;

                    case "source":

                        if(includeHiddenParameters)
                        {
                            element.Type = FunctionNameToElementType(node.ParentNode.Name);
                            element.ParameterType = ParameterType.Source;
                            element.FuncType = FunctionType.Param;
                        }
                        else { addElement = false; }

                        break;

                    case "input":

                        element.Type = FunctionNameToElementType(node.ParentNode.Name);
                        element.ParameterType = ParameterType.Input;
                        element.FuncType = FunctionType.Param;
                        element.Oper = Converter.ClientStringToClientType(node.Attributes["dataType"].Value);
                        element.InpType = Converter.StringToInputType(node.Attributes["type"].Value);

                        if (element.InpType == InputType.Field)
                        {
                            element.Value = node.Attributes["propertyName"].Value;
                        }
                        else
                        {
                            // Non-field input text is sanitized, and its constraints are read
                            // because its ParameterType is Input.
                            element.Value = Encoder.Sanitize(node.InnerText);

                            SetElementValues(element, node, true);
                        }

                        // Without hidden parameters, a Comma token follows an input only if some
                        // later sibling is also an input, so constants, source and returns in
                        // between are skipped. For example, children input, constant, input,
                        // returns give input, Comma, input. Inside the loop the input is added at
                        // once and element becomes the Comma; if no later input exists, the input
                        // itself is added after the switch.
                        if(!includeHiddenParameters)
                        {
                            //write a comma right after this input is written before adding the next input
                            funcNode = node;
                            while(funcNode.NextSibling != null)
                            {
                                if (funcNode.NextSibling.Name == "input")
                                {
                                    elements.Add(element);

                                    element = new Element();
                                    element.Type = FunctionNameToElementType(node.ParentNode.Name);
                                    element.FuncType = FunctionType.Comma;

                                    break;
                                }
                                else { funcNode = funcNode.NextSibling; }
                            }
                        }
                        break;

                    case "returns":

                        // Returns produces no token. It writes the return type and constraints
                        // onto the nearest earlier Name token and throws "i101" if there is none.
                        nameElement = GetPreviousElementByFunctionType(elements, FunctionType.Name);

                        nameElement.Oper = Converter.ClientStringToClientType(node.Attributes["type"].Value);

                        switch (nameElement.Oper)
                        {
                            case OperatorType.String:

                                // Numbers are parsed with the current culture, and a bad value
                                // throws. DoLoadXml then rewraps that as "i125".
                                nameElement.Max = int.Parse(node.Attributes["maxLength"].Value);

                                break;

                            case OperatorType.Numeric:

                                nameElement.Dec = node.Attributes["allowDecimal"].Value == "true";
                                nameElement.Min = decimal.Parse(node.Attributes["min"].Value);
                                nameElement.Max = decimal.Parse(node.Attributes["max"].Value);
                                nameElement.Cal = node.Attributes["allowCalculation"].Value == "true";

                                break;

                            case OperatorType.Date: case OperatorType.Time:

                                nameElement.Format = Encoder.Desanitize(node.Attributes["format"].Value);

                                break;

                            case OperatorType.Enum:

                                // An enum return type requires both class and assembly, rejected
                                // with "m213" and "m101" respectively.
                                if (node.Attributes["class"] == null) { throw new MalformedXmlException("m213"); }
                                if (node.Attributes["assembly"] == null) { throw new MalformedXmlException("m101"); }

                                nameElement.ReturnEnumClass = node.Attributes["class"].Value;
                                nameElement.ReturnEnumAssembly = node.Attributes["assembly"].Value;

                                break;
                        }

                        addElement = false;

                        break;

                    case "group":

                        // Emits LeftParenthesis, then the children, then a RightParenthesis that
                        // is added after the switch. The calculation and parentheses cases follow
                        // the same pattern with their own bracket tokens.
                        element.Type = ElementType.LeftParenthesis;
                        elements.Add(element);

                        if (node.ChildNodes.Count > 0)
                        {
                            Extract(node.ChildNodes, elements, includeHiddenParameters);
                        }

                        element = new Element();
                        element.Type = ElementType.RightParenthesis;

                        break;

                    case "calculation":

                        element.Type = ElementType.LeftBracket;
                        elements.Add(element);

                        if (node.ChildNodes.Count > 0)
                        {
                            Extract(node.ChildNodes, elements, includeHiddenParameters);
                        }

                        element = new Element();
                        element.Type = ElementType.RightBracket;

                        break;

                    case "parentheses":

                        element.Type = ElementType.Calculation;
                        element.CalType = CalculationType.LeftParenthesis;
                        elements.Add(element);//add and process children for paranthesis only

                        if (node.ChildNodes.Count > 0)
                        {
                            Extract(node.ChildNodes, elements, includeHiddenParameters);
                        }

                        element = new Element();
                        element.Type = ElementType.Calculation;
                        element.CalType = CalculationType.RightParenthesis;

                        break;

                    case "add":

                        // Arithmetic operators are plain calculation tokens with no value.
                        element.Type = ElementType.Calculation;
                        element.CalType = CalculationType.Addition;

                        break;

                    case "divide":

                        element.Type = ElementType.Calculation;
                        element.CalType = CalculationType.Division;

                        break;

                    case "multiply":

                        element.Type = ElementType.Calculation;
                        element.CalType = CalculationType.Multiplication;

                        break;

                    case "subtract":

                        element.Type = ElementType.Calculation;
                        element.CalType = CalculationType.Subtraction;

                        break;

                    case "property":

                        element.Type = ElementType.Calculation;
                        element.CalType = CalculationType.Field;
                        element.Value = node.Attributes["name"].Value;

                        break;

                    case "number":

                        element.Type = ElementType.Calculation;
                        element.CalType = CalculationType.Number;
                        // Only the node's inner text is read, and its children are not visited.
                        element.Value = node.InnerText;

                        break;

                    case "field":

                        element.Type = ElementType.Field;
                        element.Value = node.Attributes["propertyName"].Value;
                        element.Oper = Converter.ClientStringToClientType(node.Attributes["dataType"].Value);

                        // isParam false makes SetElementValues read every constraint for the type,
                        // including allowCalculation for numbers.
                        SetElementValues(element, node, false);

                        break;

                    case "operator":

                        element.Type = ElementType.Operator;

                        // The names "is" and "isNot" are mapped to "equal" and "notEqual"; every
                        // other operator name is kept as it is.
                        switch (node.Attributes["type"].Value)
                        {
                            case "is": element.Value = "equal"; break;
                            case "isNot": element.Value = "notEqual"; break;
                            default: element.Value = node.Attributes["type"].Value; break;
                        }

                        element.Oper = Converter.ClientStringToClientType(node.Attributes["dataType"].Value);

                        break;

                    case "value":

                        element.Type = ElementType.Value;
                        element.Oper = Converter.ClientStringToClientType(node.Attributes["dataType"].Value);

                        // The presence of propertyName decides whether the value references a
                        // field. Otherwise the text is sanitized, and InpType keeps its default.
                        if (node.Attributes["propertyName"] != null)
                        {
                            element.InpType = InputType.Field;
                            element.Value = node.Attributes["propertyName"].Value;
                        }
                        else { element.Value = Encoder.Sanitize(node.InnerText); }

                        break;

                    case "clause":

                        element.Type = ElementType.Clause;
                        element.Value = node.Attributes["type"].Value;

                        break;

                    case "newLine":

                        element.Type = ElementType.NewLine;

                        break;

                    case "tab":

                        element.Type = ElementType.Tab;

                        break;

                    // Any other node name, including comment or text nodes such as #comment or
                    // #text, throws "m103" with the name. DoLoadXml passes this through unchanged.
                    default: throw new MalformedXmlException("m103", new string[] { node.Name });
                }

                if (addElement) { elements.Add(element); }
            }
        }

        /// <summary>
        /// Sets element's specific rules. Like max, min, calculate, nullable, etc
        /// </summary>
        /// <param name="el">The element to get values for.</param>
        /// <param name="node">The node.</param>
        /// <param name="isParam">if set to <c>true</c> [is param].</param>
        private static void SetElementValues(Element el, XmlNode node, bool isParam)
        {
            // Reads the data-type constraint attributes from the node. For parameters, the string,
            // numeric and date constraints apply only to inputs, and allowCalculation is read only
            // for fields.
            switch (el.Oper)
            {
                case OperatorType.String:

                    if (isParam && el.ParameterType != ParameterType.Input) { break; }

                    el.Max = int.Parse(node.Attributes["maxLength"].Value);

                    break;

                case OperatorType.Numeric:

                    if (!isParam || el.ParameterType == ParameterType.Input)
                    {
                        el.Dec = node.Attributes["allowDecimal"].Value == "true";
                        el.Min = decimal.Parse(node.Attributes["min"].Value);
                        el.Max = decimal.Parse(node.Attributes["max"].Value);
                    }

                    if (!isParam) { el.Cal = node.Attributes["allowCalculation"].Value == "true"; }

                    break;

                case OperatorType.Date: case OperatorType.Time:

                    if (isParam && el.ParameterType != ParameterType.Input) { break; }

                    el.Format = Encoder.Desanitize(node.Attributes["format"].Value);

                    break;

                case OperatorType.Enum:

                    // Class is optional, as GetXml writes none for a constant or for an input
                    // without one, but assembly becomes required once class is present. The class
                    // is stored in both En and Class, because GetXml writes fields from En and
                    // inputs from Class.
                    if (node.Attributes["class"] != null)
                    {
                        if (node.Attributes["assembly"] == null) { throw new MalformedXmlException("m101"); }

                        el.En = el.Class = node.Attributes["class"].Value;
                        el.Assembly = node.Attributes["assembly"].Value;
                    }

                    break;
            }
        }

        /// <summary>
        /// Gets the previous element by function type.
        /// </summary>
        /// <param name="items">The items.</param>
        /// <param name="type">The type.</param>
        /// <returns></returns>
        private static Element GetPreviousElementByFunctionType(List<Element> items, FunctionType type)
        {
            // Scans backward, so the most recently added token of that type is returned, and
            // "i101" is thrown when none exists.
            for (int i = items.Count - 1; i > -1; i--)
            {
                if (items[i].FuncType == type) { return items[i]; }
            }

            throw new InvalidRuleException("i101");
        }

        /// <summary>
        /// Gets the element type by function node name.
        /// </summary>
        /// <param name="val">The value.</param>
        /// <returns></returns>
        private static ElementType FunctionNameToElementType(string val)
        {
            // The match ignores case, so "Function" also maps. Any other name throws "m226" with
            // the name.
            switch (val.ToLower())
            {
                case "function": return ElementType.Function;
                case "action": return ElementType.Action;
            }

            throw new MalformedXmlException("m226", new string[] { val });
        }
    }
}
