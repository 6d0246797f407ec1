/*
 * Converts a rule between a flat list of editor Element tokens and the version 2 rule XML, in both
 * directions. Saving records newline and tab positions in a format section. It then inserts
 * synthetic parentheses so that multiplication and division group before addition and subtraction.
 * Finally it walks the list with one shared ref index to build nested and/or groups, condition
 * nodes, expression trees and if/then/else blocks. Loading flattens the definition tree back into
 * tokens recursively, then reinserts newlines and tabs at their stored positions. Both directions
 * read the types and limits of properties, functions and actions from the source document.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using System.Reflection;
using DalnoNex.Rule.Client;
using DalnoNex.Rule.Common;
using DalnoNex.Rule.Core;
using DalnoNex.Rule.Models;

namespace DalnoNex.Rule.Formats
{
    /// <summary>
    /// Holds only static members; the private constructor keeps callers from creating instances.
    /// </summary>
    internal sealed class Version2
    {
        private Version2()
        {
        }

        /// <summary>
        /// These prefixes are used only in XPath strings built here. Each one is bound to the real
        /// namespace URI through an XmlNamespaceManager before a query runs, so the prefix text
        /// never has to match the stored documents.
        /// </summary>
        private static string RuleNamespaceTag
        {
            get { return "x"; }
        }
        private static string UiNamespaceTag
        {
            get { return "y"; }
        }
        private static string SourceNamespaceTag
        {
            get { return "s"; }
        }

        /// <summary>
        /// Serializes the editor list to a rule XML string. When isEval is true the rule is written
        /// as evaluation only, even if the list contains actions.
        /// </summary>
        internal static string GetXml(List<Element> items, XmlDocument source, string ruleID, string ruleName, string ruleDescription, bool isEval)
        {
            return DoGetXml(items, ruleID, ruleName, ruleDescription, source, isEval);
        }
        /// <summary>
        /// Parses stored rule XML back into the editor list. The source document supplies the types
        /// and limits of the properties, functions and actions the rule references.
        /// </summary>
        internal static List<Element> LoadXml(XmlDocument rule, XmlDocument source)
        {
            return DoLoadXml(rule, source);
        }

        /// <summary>
        /// Rebuilds the editor element list from stored rule XML. Both layouts are accepted:
        /// definition under /dalnonex/rule or directly under /rule. Any unexpected error is wrapped
        /// as an illegal structure error, while the rule library's own exceptions pass through
        /// unchanged.
        /// </summary>
        private static List<Element> DoLoadXml(XmlDocument rule, XmlDocument source)
        {
            try
            {
                // Elements are appended in reading order; the newline and tab elements are
                // inserted afterwards at their stored positions.
                List<Element> list = new List<Element>();

                // The UI namespace carries the block attribute that marks parentheses typed by the
                // user, so it is derived from the rule document's own namespace.
                string uiNamespace = Xml.GetUiNamespaceByRuleNamespace(rule.DocumentElement.NamespaceURI);

                XmlNamespaceManager nsMgr = new XmlNamespaceManager(rule.NameTable);
                nsMgr.AddNamespace(RuleNamespaceTag, rule.DocumentElement.NamespaceURI);
                nsMgr.AddNamespace(UiNamespaceTag, uiNamespace);

                // Tries the wrapped layout first and falls back to a bare rule root.
                // isNewDefinition remembers which one matched, so the format lookup below uses the
                // same root path.
                XmlNode definitionParentNode = rule.SelectSingleNode(String.Format("/{0}:dalnonex/{0}:{1}/{0}:{2}", RuleNamespaceTag, "rule", "definition"), nsMgr);
                bool isNewDefinition = false;
                if (definitionParentNode == null)
                {
                    isNewDefinition = true;
                    definitionParentNode = rule.SelectSingleNode(String.Format("/{0}:{1}/{0}:{2}", RuleNamespaceTag, "rule", "definition"), nsMgr);
                }
                // A definition with no if child is evaluation only. The editor still shows a
                // leading if flow element, and the conditions follow it directly. With an if
                // child, FillExecutionElements emits its own if element instead.
                if (definitionParentNode.SelectSingleNode(String.Format("{0}:{1}", RuleNamespaceTag, "if"), nsMgr) == null)
                {
                    Element ifEl = new Element();
                    ifEl.Type = ElementType.Flow;
                    ifEl.Value = "if";
                    list.Add(ifEl);
                    FillEvaluationElements(list, source, definitionParentNode, uiNamespace);
                }
                else
                {
                    FillExecutionElements(list, source, definitionParentNode, uiNamespace);
                }

                // Each line node holds an index into the finished list and a tab count. Nodes are
                // read in stored order, and each saved index already counts every newline and tab
                // before it. Inserting them in that order therefore puts each one back where it
                // was.
                XmlNode formatNode = rule.SelectSingleNode(String.Format(isNewDefinition ? "/{0}:{1}/{0}:{2}/{0}:{3}" : "/{0}:dalnonex/{0}:{1}/{0}:{2}/{0}:{3}", RuleNamespaceTag, "rule", "format", "lines"), nsMgr);
                foreach (XmlNode n in formatNode.ChildNodes)
                {
                    Element lineEl = new Element();
                    lineEl.Type = ElementType.NewLine;
                    // A missing attribute, non-numeric text or an index past the end of the list
                    // throws here. It leaves through the generic catch below as an illegal
                    // structure error.
                    int index = int.Parse(n.Attributes["index"].Value);
                    list.Insert(index, lineEl);
                    int tabs = int.Parse(n.Attributes["tabs"].Value);
                    if (tabs > 0)
                    {
                        // Tabs go right after their newline. Example: index 3 with tabs 2 puts the
                        // newline at 3 and the tabs at 4 and 5, moving every later element three
                        // places.
                        index++;
                        for (int i = 0; i < tabs; i++)
                        {
                            lineEl = new Element();
                            lineEl.Type = ElementType.Tab;
                            list.Insert(index, lineEl);
                            index++;
                        }
                    }
                }

                return list;
            }
            catch (SourceException) { throw; }
            catch (MalformedXmlException) { throw; }
            catch (InvalidRuleException) { throw; }
            catch (RuleException) { throw; }
            catch (Exception ex)
            {
                // Null references, parse failures and XPath misses in the code above all arrive
                // here; the original message is passed along as the error argument.
                throw new InvalidRuleException("i125", new string[] { ex.Message });   //Illegal rule structure.
            }
        }

        /// <summary>
        /// Handles one definition or else level, which must have exactly one child. That child is
        /// either an if node or a bare method that forms the final else branch. An else node that
        /// holds another if recurses here with the else node as parent, and that produces an
        /// elseIf.
        /// </summary>
        private static void FillExecutionElements(List<Element> list, XmlDocument source, XmlNode parent, string uiNamespace)
        {
            if (parent.ChildNodes.Count != 1)
            {
                throw new MalformedXmlException("i101");  //Malformed rule xml.
            }

            XmlNode node = parent.ChildNodes[0];
            switch (node.Name)
            {
                case "if":

                    // An if node holds a clause and a then, plus an optional else, so it has two
                    // or three children. The children are emitted in document order.
                    if (node.ChildNodes.Count < 2 || node.ChildNodes.Count > 3)
                    {
                        throw new MalformedXmlException("i101");  //Malformed rule xml.
                    }

                    Element ifEl = new Element();
                    ifEl.Type = ElementType.Flow;
                    // Only the top if sits directly under definition; an if nested inside an else
                    // becomes an elseIf in the editor.
                    ifEl.Value = parent.Name == "definition" ? "if" : "elseIf";
                    list.Add(ifEl);

                    foreach (XmlNode n in node.ChildNodes)
                    {
                        switch (n.Name)
                        {
                            case "clause":
                                FillEvaluationElements(list, source, n, uiNamespace);
                                break;
                            case "else":
                                FillExecutionElements(list, source, n, uiNamespace);
                                break;
                            case "then":
                                // A then branch holds exactly one action method. The then Clause
                                // element separates the conditions from that action in the list.
                                if (n.ChildNodes.Count != 1)
                                {
                                    throw new MalformedXmlException("i101");  //Malformed rule xml.
                                }
                                Element thenEl = new Element();
                                thenEl.Type = ElementType.Clause;
                                thenEl.Value = "then";
                                list.Add(thenEl);
                                AppendActionElement(list, source, n.ChildNodes[0]);
                                break;
                            default:
                                throw new MalformedXmlException("i101");  //Malformed rule xml.
                        }
                    }
                    break;
                // A method child standing alone is shown as the else flow element followed by its
                // action.
                case "method":
                    Element elseEl = new Element();
                    elseEl.Type = ElementType.Flow;
                    elseEl.Value = "else";
                    list.Add(elseEl);
                    AppendActionElement(list, source, node);
                    break;
                default:
                    throw new MalformedXmlException("i101");  //Malformed rule xml.
            }
        }

        /// <summary>
        /// Rebuilds infix order from the and/or tree: between sibling operands, the parent's name
        /// is emitted as a Clause element. Example: an or node holding conditions A and B yields A,
        /// or, B. Children of a definition or clause node get no connective, because those parents
        /// hold the single root group.
        /// </summary>
        private static void FillEvaluationElements(List<Element> list, XmlDocument source, XmlNode parent, string uiNamespace)
        {
            foreach (XmlNode n in parent.ChildNodes)
            {
                switch (n.Name)
                {
                    case "and":
                    case "or":
                        // Only groups flagged block="true" in the UI namespace get their
                        // parentheses back. Other groups were never typed as parentheses and stay
                        // flat.
                        bool isOrgBlock = n.Attributes["block", uiNamespace] != null && n.Attributes["block", uiNamespace].Value == "true";
                        if (isOrgBlock)
                        {
                            AppendClauseElement(list, ElementType.LeftParenthesis, null);
                        }

                        FillEvaluationElements(list, source, n, uiNamespace);

                        if (isOrgBlock)
                        {
                            AppendClauseElement(list, ElementType.RightParenthesis, null);
                        }
                        // A connective follows a group only when another sibling comes after it,
                        // so none trails the last operand.
                        if (n.NextSibling != null && parent.Name != "definition" && parent.Name != "clause")
                        {
                            AppendClauseElement(list, ElementType.Clause, parent.Name);
                        }
                        break;
                    case "condition":
                        // A condition needs exactly two children: the left side and the right
                        // side.
                        if (n.ChildNodes.Count != 2)
                        {
                            throw new MalformedXmlException("i126");  //condition child nodes missing
                        }
                        Element operEl = new Element();
                        operEl.Type = ElementType.Operator;
                        // The operator keeps the raw type attribute. AppendConditionElements then
                        // sets its Oper from the left side, and may replace its value for null
                        // comparisons.
                        operEl.Value = n.Attributes["type"].Value;
                        AppendConditionElements(list, source, operEl, n.ChildNodes[0], n.ChildNodes[1], uiNamespace);
                        if (n.NextSibling != null && parent.Name != "definition" && parent.Name != "clause")
                        {
                            AppendClauseElement(list, ElementType.Clause, parent.Name);
                        }
                        break;
                    default:
                        throw new MalformedXmlException("i101");  //Malformed rule xml.
                }
            }
        }
        /// <summary>
        /// Value is set only when one is given, so parenthesis elements keep whatever default
        /// Element has.
        /// </summary>
        private static void AppendClauseElement(List<Element> list, ElementType type, string value)
        {
            Element el = new Element();
            el.Type = type;
            if (value != null)
            {
                el.Value = value;
            }
            list.Add(el);
        }

        /// <summary>
        /// Emits an action as a Name element, its visible parameters separated by Comma elements,
        /// and an End element carrying the same token. If resolving the action throws
        /// SourceException, both ends are flagged NotFound and no parameters are emitted. The rule
        /// still loads, with the missing action shown.
        /// </summary>
        private static void AppendActionElement(List<Element> list, XmlDocument source, XmlNode node)
        {
            List<Element> parameters = null;
            var el = new Element();
            el.Type = ElementType.Action;
            el.FuncType = FunctionType.Name;
            XmlNode sourceMethod = null;
            string token = null;

            try 
            {
                // The token is resolved before the source lookup. If resolving fails first, Value
                // has not been set yet, so the catch falls back to the name attribute.
                token = SourceLoader.GetTokenByRuleMethodNode(source, node, false);
                el.Token = el.Value = token;
                // The type attribute holds a class name, optionally followed by assembly parts;
                // SetElementType splits it into Class, En and Assembly.
                if (node.Attributes["type"] != null)
                {
                    SetElementType(el, node.Attributes["type"].Value);
                }
                sourceMethod = SourceLoader.GetActionByToken(source, el.Token);
            }
            catch (SourceException) //There is no action in source code.
            {
                el.NotFound = true;
                if (String.IsNullOrWhiteSpace(el.Value)) { token = el.Token = el.Value = node.Attributes["name"].Value; }
            }
            list.Add(el);

            
            if (!el.NotFound)
            {
                // Action Parameters
                if (sourceMethod.ChildNodes.Count > 0)
                {
                    var sourceActionParams = sourceMethod.ChildNodes[0];
                    // The counts compare every child, constant and source ones included. This is
                    // because index i addresses the rule node's children and the source parameters
                    // in parallel.
                    if (node.ChildNodes.Count != sourceActionParams.ChildNodes.Count)
                    {
                        throw new MalformedXmlException("e102", new string[] { node.Attributes["name"].Value });   //Invalid number of action method parameters.
                    }
                    parameters = new List<Element>();
                    for (int i = 0; i < sourceActionParams.ChildNodes.Count; i++)
                    {
                        XmlNode sourceParameter = sourceActionParams.ChildNodes[i];
                        // Constant and source parameters are not shown in the editor.
                        // FillFormatNodes drops them too, so stored line indexes stay aligned.
                        if (sourceParameter.Name == "constant" || sourceParameter.Name == "source") continue;
                        var paramEl = new Element();
                        paramEl.Type = ElementType.Action;
                        paramEl.FuncType = FunctionType.Param;
                        paramEl.ParameterType = ParameterType.Input;
                        paramEl.Oper = Converter.ClientStringToClientType(sourceParameter.Attributes["type"].Value);
                        // A property child references a field by name. Any other child is literal
                        // input: it is sanitized and given the length, range or format limits of
                        // the source parameter.
                        paramEl.InpType = node.ChildNodes[i].Name == "property" ? InputType.Field : InputType.Input;
                        if (paramEl.InpType == InputType.Field)
                        {
                            paramEl.Value = node.ChildNodes[i].Attributes["name"].Value;
                        }
                        else
                        {
                            paramEl.Value = Encoder.Sanitize(node.ChildNodes[i].InnerText);
                            SetElementValues(paramEl, sourceParameter, true);
                        }
                        parameters.Add(paramEl);
                    }
                }
            }
            else
            {
                parameters = null;
            }

            // Commas go only between parameters. Example: three parameters give p1, comma, p2,
            // comma, p3.
            if (parameters != null && parameters.Count > 0)
            {
                for (int i = 0; i < parameters.Count; i++)
                {
                    if (i > 0)
                    {
                        Element commaEl = new Element();
                        commaEl.Type = ElementType.Action;
                        commaEl.FuncType = FunctionType.Comma;
                        list.Add(commaEl);
                    }
                    list.Add(parameters[i]);
                }
            }

            // A fresh End element is built. It shares the token and NotFound flag with the Name
            // element, but not its type or class data.
            bool isNotFound = el.NotFound;
            el = new Element();
            el.NotFound = isNotFound;
            el.Type = ElementType.Action;
            el.FuncType = FunctionType.End;
            el.Token = el.Value = token;
            list.Add(el);
        }

        /// <summary>
        /// Builds the left side first, then the right side, and only then adds anything to the
        /// list. Editor order is: the left side with any method parameters and End, then the
        /// operator, then a value or a bracketed expression. A failure while reading either side
        /// therefore adds nothing for this condition.
        /// </summary>
        private static void AppendConditionElements(List<Element> list, XmlDocument source, Element oper, XmlNode fieldNode, XmlNode valueNode, string uiNamespace)
        {
            Element fieldEl = null;
            Element methodEndEl = null;
            Element valueEl = null;
            Element leftBracketEl = null;
            Element rightBracketEl = null;
            List<Element> fieldParams = null;
            List<Element> calcElements = null;

            switch (fieldNode.Name)
            {
                // This is a reference to another rule by id; both the field and the operator take
                // the Rule type.
                case "rule":
                    fieldEl = new Element();
                    fieldEl.IsRule = true;
                    fieldEl.Type = ElementType.Field;
                    fieldEl.Value = fieldNode.Attributes["id"].Value;
                    fieldEl.Oper = oper.Oper = OperatorType.Rule;
                    break;

                // A property missing from the source is tolerated: it is flagged NotFound and
                // treated as a string, so the rule still loads.
                case "property":
                    fieldEl = new Element();
                    XmlNode sourceField = null;
                    try
                    {
                        sourceField = SourceLoader.GetFieldByPropertyName(source, fieldNode.Attributes["name"].Value);
                    }
                    catch (SourceException) //There is no property in source code, ok.
                    {
                        fieldEl.NotFound = true;
                    }                 
                    fieldEl.Type = ElementType.Field;
                    fieldEl.Value = fieldNode.Attributes["name"].Value;
                    // The source node's element name encodes the field's type, which the converter
                    // maps to an OperatorType.
                    fieldEl.Oper = fieldEl.NotFound ? OperatorType.String : Converter.ClientStringToClientType(sourceField.Name);
                    if (!fieldEl.NotFound) SetElementValues(fieldEl, sourceField, false);
                    oper.Oper = fieldEl.Oper;
                    break;

                // A method on the left side becomes Function elements (Name, parameters and End),
                // mirroring the action layout.
                case "method":              // Conditional statement which returns true or false.
                    fieldEl = new Element();
                    fieldEl.Type = ElementType.Function;
                    fieldEl.FuncType = FunctionType.Name;
                    XmlNode sourceFunction = null;

                    try
                    {
                        // As with actions, the name attribute is used only when no token could be
                        // resolved before the exception.
                        fieldEl.Token = fieldEl.Value = SourceLoader.GetTokenByRuleMethodNode(source, fieldNode, true);
                        if (fieldNode.Attributes["type"] != null)
                        {
                            SetElementType(fieldEl, fieldNode.Attributes["type"].Value);
                        }

                        sourceFunction = SourceLoader.GetFunctionByToken(source, fieldEl.Token);
                    }
                    catch (SourceException) //There is no method in source code.
                    {
                        fieldEl.NotFound = true;
                        if (String.IsNullOrWhiteSpace(fieldEl.Value)) { fieldEl.Token = fieldEl.Value = fieldNode.Attributes["name"].Value; }
                    }
                    if (!fieldEl.NotFound)
                    {
                        // A source function must hold exactly a parameters node and a return node,
                        // in that order.
                        if (sourceFunction.ChildNodes.Count != 2)
                        {
                            throw new SourceException("s127");  //Malformed signature.
                        }

                        #region Method Parameters

                        XmlNode sourceMethodParams = sourceFunction.ChildNodes[0];
                        // The counts include constant and source parameters, so that index i lines
                        // up the rule children with the source parameters.
                        if (sourceMethodParams.ChildNodes.Count != fieldNode.ChildNodes.Count)
                        {
                            throw new MalformedXmlException("e102", new string[] { fieldNode.Attributes["name"].Value });   //Invalid number of field method parameters.
                        }

                        if (sourceMethodParams.ChildNodes.Count > 0)
                        {
                            fieldParams = new List<Element>();
                            for (int i = 0; i < sourceMethodParams.ChildNodes.Count; i++)
                            {
                                XmlNode sourceParameter = sourceMethodParams.ChildNodes[i];
                                if (sourceParameter.Name == "constant" || sourceParameter.Name == "source") continue;
                                var paramEl = new Element();
                                paramEl.Type = ElementType.Function;
                                paramEl.FuncType = FunctionType.Param;
                                paramEl.ParameterType = ParameterType.Input;
                                paramEl.Oper = Converter.ClientStringToClientType(sourceParameter.Attributes["type"].Value);
                                paramEl.InpType = fieldNode.ChildNodes[i].Name == "property" ? InputType.Field : InputType.Input;
                                if (paramEl.InpType == InputType.Field)
                                {
                                    paramEl.Value = fieldNode.ChildNodes[i].Attributes["name"].Value;
                                }
                                else
                                {
                                    paramEl.Value = Encoder.Sanitize(fieldNode.ChildNodes[i].InnerText);
                                    SetElementValues(paramEl, sourceParameter, true);
                                }
                                fieldParams.Add(paramEl);
                            }
                        }
                        #endregion

                        // The return node decides the method's type and limits. It reads the same
                        // attributes as SetElementValues, but an enum return goes to
                        // ReturnEnumClass and ReturnEnumAssembly so that Class keeps the method's
                        // own type.
                        XmlNode sourceReturn = sourceFunction.ChildNodes[1];
                        fieldEl.Oper = Converter.ClientStringToClientType(sourceReturn.Attributes["type"].Value);

                        switch (fieldEl.Oper)
                        {
                            case OperatorType.String:
                                fieldEl.Max = Int32.Parse(sourceReturn.Attributes["maxLength"].Value);
                                break;
                            case OperatorType.Numeric:
                                fieldEl.Dec = sourceReturn.Attributes["allowDecimal"].Value == "true";
                                fieldEl.Min = Decimal.Parse(sourceReturn.Attributes["min"].Value);
                                fieldEl.Max = Decimal.Parse(sourceReturn.Attributes["max"].Value);
                                fieldEl.Cal = sourceReturn.Attributes["allowCalculation"].Value == "true";
                                break;
                            case OperatorType.Date:
                            case OperatorType.Time:
                                fieldEl.Format = sourceReturn.Attributes["format"].Value;
                                break;
                            case OperatorType.Enum:
                                // An enum return without a class attribute cannot be typed and is
                                // rejected.
                                if (sourceReturn.Attributes["class"] == null)
                                {
                                    throw new MalformedXmlException("m213");  //Class attribute is missing.
                                }
                                SetElementType(fieldEl, sourceReturn.Attributes["class"].Value, true);
                                break;
                        }
                    }
                    else
                    {
                        // An unresolved method is treated as a string with no parameters.
                        fieldEl.Oper = OperatorType.String;
                        fieldParams = null;
                    }
                    
                    // The End element copies the token, NotFound flag and type of the Name
                    // element, and the operator takes the same type.
                    methodEndEl = new Element();
                    methodEndEl.Type = ElementType.Function;
                    methodEndEl.FuncType = FunctionType.End;
                    methodEndEl.NotFound = fieldEl.NotFound;
                    methodEndEl.Value = methodEndEl.Token = fieldEl.Token;
                    methodEndEl.Oper = oper.Oper = fieldEl.Oper;
                    break;

                default:
                    throw new MalformedXmlException("i127");  //Malformed condition xml.
            }

            switch (valueNode.Name)
            {
                // An expression on the right side becomes LeftBracket, the flattened calculation
                // elements, then RightBracket.
                case "expression":
                    leftBracketEl = new Element();
                    leftBracketEl.Type = ElementType.LeftBracket;
                    rightBracketEl = new Element();
                    rightBracketEl.Type = ElementType.RightBracket;

                    calcElements = new List<Element>();

                    AppendExpressionElements(calcElements, valueNode, uiNamespace);

                    break;
                // The condition compares against another property, so the value takes the left
                // side's type.
                case "property":
                    valueEl = new Element();
                    valueEl.Type = ElementType.Value;
                    valueEl.InpType = InputType.Field;
                    valueEl.Value = valueNode.Attributes["name"].Value;
                    valueEl.Oper = fieldEl.Oper;
                    break;
                case "value":
                    // An empty value element means a null comparison. No value element is emitted;
                    // instead the operator becomes the nullable operator for the left side's type,
                    // keeping whether the original was negative. AppendConditionNode reverses this
                    // when saving.
                    if (((XmlElement)valueNode).IsEmpty)
                    {
                        oper.Value = RuleValidator.GetNullableOperatorByOperType(fieldEl.Oper, RuleValidator.IsNegativeOperator(oper.Value));
                    }
                    else
                    {
                        valueEl = new Element();
                        valueEl.Type = ElementType.Value;
                        valueEl.InpType = InputType.Input;
                        valueEl.Oper = fieldEl.Oper;
                        // Only string values pass through Encoder.Sanitize; other types keep their
                        // raw text.
                        valueEl.Value = valueEl.Oper == OperatorType.String ? Encoder.Sanitize(valueNode.InnerText) : valueNode.InnerText;
                    }
                    break;
                default:
                    throw new MalformedXmlException("i127");  //Malformed condition xml.
            }

            list.Add(fieldEl);
            // Parameters use the same comma layout as action parameters.
            if (fieldParams != null && fieldParams.Count > 0)
            {
                for (int i = 0; i < fieldParams.Count; i++)
                {
                    if (i > 0)
                    {
                        Element el = new Element();
                        el.Type = ElementType.Function;
                        el.FuncType = FunctionType.Comma;
                        list.Add(el);
                    }
                    list.Add(fieldParams[i]);
                }
            }

            if (methodEndEl != null)
            {
                list.Add(methodEndEl);
            }

            list.Add(oper);

            if (valueEl != null)
            {
                list.Add(valueEl);
            }

            // leftBracketEl is set only in the expression case, so calcElements is filled whenever
            // this branch runs.
            if (leftBracketEl != null)
            {
                list.Add(leftBracketEl);
                foreach (Element e in calcElements)
                {
                    list.Add(e);
                }
                list.Add(rightBracketEl);
            }
        }
        
        /// <summary>
        /// Rebuilds infix order for a calculation tree the same way FillEvaluationElements does for
        /// conditions. The parent node's name becomes the operator between siblings, and the top
        /// expression node contributes none. Example: an add node holding value 1 and a multiply of
        /// property a and value 2 yields 1, addition, a, multiplication, 2. Child names other than
        /// those listed are skipped.
        /// </summary>
        private static void AppendExpressionElements(List<Element> list, XmlNode parent, string uiNamespace)
        {
            foreach (XmlNode n in parent.ChildNodes)
            {
                switch (n.Name)
                {
                    case "divide":
                    case "add":
                    case "multiply":
                    case "subtract":
                        // As with and/or groups, only parentheses the user typed are restored.
                        bool isOrgBlock = n.Attributes["block", uiNamespace] != null && n.Attributes["block", uiNamespace].Value == "true";
                        if (isOrgBlock)
                        {
                            AppendExpressionElement(list, CalculationType.LeftParenthesis, null);
                        }

                        AppendExpressionElements(list, n, uiNamespace);

                        if (isOrgBlock)
                        {
                            AppendExpressionElement(list, CalculationType.RightParenthesis, null);
                        }
                        if (n.NextSibling != null && parent.Name != "expression")
                        {
                            // The parent's node name is converted to the matching CalculationType.
                            AppendExpressionElement(list, Converter.StringToCalculationType(parent.Name), null);
                        }
                        break;
                    case "property":
                        AppendExpressionElement(list, CalculationType.Field, n.Attributes["name"].Value);
                        if (n.NextSibling != null && parent.Name != "expression")
                        {
                            AppendExpressionElement(list, Converter.StringToCalculationType(parent.Name), null);
                        }
                        break;
                    case "value":
                        AppendExpressionElement(list, CalculationType.Number, n.InnerText);
                        if (n.NextSibling != null && parent.Name != "expression")
                        {
                            AppendExpressionElement(list, Converter.StringToCalculationType(parent.Name), null);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Every element created here is typed Numeric, operators and parentheses included.
        /// </summary>
        private static void AppendExpressionElement(List<Element> list, CalculationType type, string value)
        {
            Element el = new Element();
            el.Type = ElementType.Calculation;
            el.CalType = type;
            el.Oper = OperatorType.Numeric;
            if (value != null)
            {
                el.Value = value;
            }
            list.Add(el);
        }

        private static void SetElementType(Element el, string typeAttribute)
        {
            SetElementType(el, typeAttribute, false);
        }
        /// <summary>
        /// Splits a comma-separated type string into a class name and assembly parts. Example:
        /// "Ns.Color, Lib, Culture=neutral" gives class Ns.Color and assembly
        /// "Lib,Culture=neutral": the parts are trimmed and rejoined without spaces. With
        /// setReturnProperties the results go to the return enum properties; otherwise they go to
        /// Class, En and Assembly.
        /// </summary>
        private static void SetElementType(Element el, string typeAttribute, bool setReturnProperties)
        {
            // RemoveEmptyEntries drops the empty pieces left by doubled or trailing commas.
            string[] s = typeAttribute.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries);
            if (setReturnProperties)
            {
                el.ReturnEnumClass = s[0].Trim();
            }
            else
            {
                el.Class = el.En = s[0].Trim();
            }
            if (s.Length > 1)
            {
                for (int i = 1; i < s.Length; i++)
                {
                    if (setReturnProperties)
                    {
                        // Each part is appended to whatever the property already holds, with a
                        // trailing comma that is trimmed after the loop.
                        el.ReturnEnumAssembly = el.ReturnEnumAssembly + s[i].Trim() + ",";
                    }
                    else
                    {
                        el.Assembly = el.Assembly +  s[i].Trim() + ",";
                    }
                }
                if (setReturnProperties)
                {
                    el.ReturnEnumAssembly = el.ReturnEnumAssembly.TrimEnd(new[] { ',' });
                }
                else
                {
                    el.Assembly = el.Assembly.TrimEnd(new[] { ',' });
                }
            }
        }

        /// <summary>
        /// Copies limits from a source field or parameter node, according to el.Oper. For
        /// parameters, limits apply only to Input parameters, and allowCalculation is read only for
        /// fields. An enum field reads its class only when the attribute exists, while an enum
        /// parameter reads it unconditionally.
        /// </summary>
        private static void SetElementValues(Element el, XmlNode node, bool isParam)
        {
            switch (el.Oper)
            {
                case OperatorType.String:
                    if (!isParam || (el.ParameterType == ParameterType.Input))
                    {
                        el.Max = Int32.Parse(node.Attributes["maxLength"].Value);
                    }
                    break;
                case OperatorType.Numeric:
                    if (!isParam || (el.ParameterType == ParameterType.Input))
                    {
                        el.Dec = node.Attributes["allowDecimal"].Value == "true";
                        el.Min = Decimal.Parse(node.Attributes["min"].Value);
                        el.Max = Decimal.Parse(node.Attributes["max"].Value);
                    }
                    if (!isParam)
                    {
                        el.Cal = node.Attributes["allowCalculation"].Value == "true";
                    }
                    break;
                case OperatorType.Date:
                case OperatorType.Time:
                    if (!isParam || (el.ParameterType == ParameterType.Input))
                    {
                        el.Format = node.Attributes["format"].Value;
                    }
                    break;
                case OperatorType.Enum:
                    if (isParam || node.Attributes["class"] != null)
                    {
                        SetElementType(el, node.Attributes["class"].Value);
                    }
                    break;
            }
        }

        /// <summary>
        /// Writes the rule header, the name and description, an empty definition and the format
        /// section, then fills the definition from the list. The caller's list is modified along
        /// the way: EnsureCalcOperatorPriorities inserts synthetic parentheses into it.
        /// </summary>
        private static string DoGetXml(List<Element> items, string ruleID, string ruleName, 
                                              string ruleDescription, XmlDocument source, bool isEval)
        {

            XmlNamespaceManager nsMgr = new XmlNamespaceManager(source.NameTable);
            // Only the source document's prefix is registered; the rule document is built through
            // Xml.GetEmptyRuleDocument and written without XPath.
            nsMgr.AddNamespace(SourceNamespaceTag, source.DocumentElement.NamespaceURI);

            XmlDocument doc = Xml.GetEmptyRuleDocument(RuleFormatType.FormatVersion2);
            XmlElement rule = doc.CreateElement("rule", Xml.RuleNamespace);
            rule.SetAttribute("id", ruleID);
            // Records the executing assembly's version and a UTC timestamp with four fractional
            // digits and no zone suffix.
            rule.SetAttribute("webrule", Assembly.GetExecutingAssembly().GetName().Version.ToString());
            rule.SetAttribute("utc", DateTime.Now.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.ffff"));
            XmlNode sourceNode = source.SelectSingleNode(String.Format("/{0}:dalnonex/{0}:source", SourceNamespaceTag), nsMgr);
            // The source type is written unless the source node carries a persisted attribute with
            // a value other than true.
            if (sourceNode.Attributes["persisted"] == null || sourceNode.Attributes["persisted"].Value == "true")
            {
                rule.SetAttribute("type", sourceNode.Attributes["type"].Value);
            }
            // The rule is executable, written as eval="false", only when isEval is false and
            // RuleValidator.HasActions finds actions in the list.
            bool isExecute = !isEval && RuleValidator.HasActions(items, null);
            rule.SetAttribute("eval", isExecute ? "false" : "true");

            // A description is written only alongside a non-empty name.
            if (!String.IsNullOrEmpty(ruleName))
            {
                XmlElement nameEl = doc.CreateElement("name", Xml.RuleNamespace);
                nameEl.InnerText = Encoder.ClearXml(ruleName);
                rule.AppendChild(nameEl);
                if (!String.IsNullOrEmpty(ruleDescription))
                {
                    XmlElement descriptionEl = doc.CreateElement("description", Xml.RuleNamespace);
                    descriptionEl.InnerText = Encoder.ClearXml(ruleDescription);
                    rule.AppendChild(descriptionEl);
                }
            }

            XmlElement definition = doc.CreateElement("definition", Xml.RuleNamespace);
            rule.AppendChild(definition);

            XmlElement format = doc.CreateElement("format", Xml.RuleNamespace);
            XmlElement lines = doc.CreateElement("lines", Xml.RuleNamespace);
            format.AppendChild(lines);
            rule.AppendChild(format);
            
            doc.DocumentElement.AppendChild(rule);

            // Format lines are computed before EnsureCalcOperatorPriorities inserts parentheses.
            // Stored indexes therefore describe the list as the editor holds it, and LoadXml can
            // reinsert newlines at the same places.
            FillFormatNodes(doc, lines, items);

            EnsureCalcOperatorPriorities(items);
            
            // One index is shared through ref by every Fill method, so each call resumes exactly
            // where the previous one stopped.
            int index = 0;
            if (isExecute)
            {
                FillExecutionNodes(doc, definition, items, source, ref index);
            }
            else
            {
                FillEvaluationNodes(doc, definition, items, source, ref index);
            }

            return doc.OuterXml;
        }

        /// <summary>
        /// Writes an if node whose clause receives the conditions up to the then Clause, then walks
        /// the rest of the list collecting actions. Example: "if A then X elseIf B then Y else Z"
        /// becomes an if holding clause A, then X, and an else. That else holds a nested if with
        /// clause B, then Y and else Z, which is the shape FillExecutionElements reads back.
        /// </summary>
        private static void FillExecutionNodes(XmlDocument doc, XmlElement parent, List<Element> items, XmlDocument source, ref int index)
        {
            XmlElement nodeParent;
            XmlElement ifElement = doc.CreateElement("if", Xml.RuleNamespace);
            XmlElement ifClause = doc.CreateElement("clause", Xml.RuleNamespace);
            ifElement.AppendChild(ifClause);
            parent.AppendChild(ifElement);

            FillEvaluationNodes(doc, ifClause, items, source, ref index);
            
            RuleAction action = null;
            bool isThen = true;

            // FillEvaluationNodes returns with index on the then Clause; Clause elements fall
            // through this switch and are skipped.
            while (index < items.Count)
            {
                Element el = items[index];

                switch (el.Type)
                {
                    case ElementType.Flow:
                        if (el.Value == "elseIf")
                        {
                            nodeParent = doc.CreateElement("else", Xml.RuleNamespace);
                            ifElement.AppendChild(nodeParent);

                            // The nested call runs to the end of the list. When it returns, index
                            // is already at the end, so this loop stops after its increment.
                            FillExecutionNodes(doc, nodeParent, items, source, ref index);
                            isThen = true;
                        }
                        else
                        {
                            // An else flow element sends the next action into an else node instead
                            // of a then node.
                            isThen = false;
                        }
                        break;
                    case ElementType.Action:
                        switch (el.FuncType)
                        {
                            case FunctionType.Name:
                                action = new RuleAction();
                                action.Action = el;
                                break;
                            case FunctionType.Param:
                                // Parameters that arrive before any Name element are dropped.
                                if (action == null) break;
                                action.Parameters.Add(el);
                                break;
                            // The End element closes the action. Its then or else wrapper and
                            // method node are written only now, once all parameters have been
                            // collected.
                            case FunctionType.End:
                                nodeParent = doc.CreateElement(isThen ? "then" : "else", Xml.RuleNamespace);
                                ifElement.AppendChild(nodeParent);

                                XmlElement methodElement = doc.CreateElement("method", Xml.RuleNamespace);
                                
                                FillMethodNode(doc, methodElement, action.Action, action.Parameters, false, null, source);

                                nodeParent.AppendChild(methodElement);
                                break;
                        }
                        break;
                }
                index++;
            }
        }

        /// <summary>
        /// Builds one nesting level of conditions; the first connective at this level, found by
        /// PeekLevelClause, names the group. A then Clause counts as no connective. A group is
        /// created when index is past the start or a connective exists, so a lone condition at the
        /// very start goes straight under the parent. The method returns with index on the then
        /// Clause or on this level's closing parenthesis.
        /// </summary>
        private static void FillEvaluationNodes(XmlDocument doc, XmlElement parent, List<Element> items, XmlDocument source, ref int index)
        {
            Element clause = PeekLevelClause(items, index);

            if (clause != null && clause.Value == "then")
            {
                clause = null;
            }

            XmlElement nodeParent;
            XmlElement groupElement = null;
            if ((index > 0) || (clause != null))
            {
                // No connective, or an and, gives an and group; any other connective gives an or
                // group.
                groupElement = doc.CreateElement(clause == null ? "and" : clause.Value == "and" ? "and" : "or", Xml.RuleNamespace);
            }

            if (groupElement != null && index > 0)
            {
                Element prevEl = items[index - 1];
                // Only user-typed parentheses are flagged block, matching what
                // FillEvaluationElements restores.
                if (prevEl.Type == ElementType.LeftParenthesis && prevEl.IsOrganicParenthesis)
                {
                    groupElement.SetAttribute("block", Xml.UiNamespace, "true");
                }
            }
                
            if (groupElement != null)
            {
                parent.AppendChild(groupElement);
            }

            RuleCondition cond = null;
            
            while (index < items.Count)
            {
                Element el = items[index];

                switch (el.Type)
                {
                    case ElementType.Clause:
                        // Other Clause elements are skipped, because the connective was already
                        // taken from the look-ahead.
                        if (el.Value == "then") return;
                        break;
                    // The caller's increment steps past this closing parenthesis.
                    case ElementType.RightParenthesis:
                        return;

                    case ElementType.LeftParenthesis:
                        // Steps past the opening parenthesis. The nested level goes under this
                        // level's group when there is one.
                        index++;
                        FillEvaluationNodes(doc, groupElement == null ? parent : groupElement, items, source, ref index);
                        break;

                    case ElementType.LeftBracket:
                        // FillCalculationNode stops on the RightBracket, and the increment at the
                        // bottom of the loop then steps past it.
                        index++;
                        nodeParent = doc.CreateElement("expression", Xml.RuleNamespace);
                        FillCalculationNode(doc, nodeParent, items, source, ref index);
                        // cond is created by whichever part of a condition arrives first.
                        if (cond == null) cond = new RuleCondition();
                        cond.Calculation = nodeParent;
                        break;
                    case ElementType.Field:
                        if (cond == null) cond = new RuleCondition();
                        cond.Field = el;
                        break;
                    case ElementType.Function:
                        if (cond == null) cond = new RuleCondition();
                        switch (el.FuncType)
                        {
                            case FunctionType.Name:
                                cond.Field = el;
                                break;
                            case FunctionType.Param:
                                cond.Parameters.Add(el);
                                break;
                        }
                        break;
                    case ElementType.Operator:
                        if (cond == null) cond = new RuleCondition();
                        cond.Operator = el;
                        break;
                    case ElementType.Value:
                        if (cond == null) cond = new RuleCondition();
                        cond.Value = el;
                        break;
                }
                // Parts accumulate in cond until RuleCondition reports Valid. The condition is
                // then written and a new one starts with the next part.
                if (cond != null && cond.Valid)
                {
                    AppendConditionNode(doc, groupElement == null ? parent : groupElement, cond, source);
                    cond = null;
                }
                index++;
            }
        }

        /// <summary>
        /// Builds one nesting level of a calculation; the first operator at this level names the
        /// node, and with no operator the operands go straight under parent. It requires index to
        /// be greater than zero, because the element before it (the bracket or parenthesis that
        /// opened this level) decides the block attribute. It returns with index on the closing
        /// parenthesis or bracket.
        /// </summary>
        private static void FillCalculationNode(XmlDocument doc, XmlElement parent, List<Element> items, XmlDocument source, ref int index)
        {
            Element operEl = PeekLevelMathOperator(items, index);
            
            XmlElement el = null;
            if (operEl != null)
            {
                el = doc.CreateElement(GetCalculationNodeName(operEl), Xml.RuleNamespace);
                Element prevEl = items[index-1];
                // Synthetic parentheses have IsOrganicParenthesis set to false and get no block
                // attribute, so loading restores only the user's parentheses.
                if (prevEl.CalType == CalculationType.LeftParenthesis && prevEl.IsOrganicParenthesis)
                {
                    el.SetAttribute("block", Xml.UiNamespace, "true");
                }
                parent.AppendChild(el);
            }
            while (index < items.Count)
            {
                Element calEl = items[index];
                switch (calEl.Type)
                {
                    case ElementType.Calculation:
                        switch (calEl.CalType)
                        {
                            case CalculationType.Field:
                                XmlElement propertyNode = doc.CreateElement("property", Xml.RuleNamespace);
                                propertyNode.SetAttribute("name", calEl.Value);
                                if (el == null)
                                {
                                    parent.AppendChild(propertyNode);
                                }
                                else
                                {
                                    el.AppendChild(propertyNode);
                                }
                                break;
                            case CalculationType.Number:
                                XmlElement valueNode = doc.CreateElement("value", Xml.RuleNamespace);
                                valueNode.SetAttribute("type", "numeric");
                                valueNode.InnerText = calEl.Value;
                                if (el == null)
                                {
                                    parent.AppendChild(valueNode);
                                }
                                else
                                {
                                    el.AppendChild(valueNode);
                                }
                                break;
                            case CalculationType.LeftParenthesis:
                                // Steps past the parenthesis and builds the nested level under
                                // this node, or under parent when this level has no operator.
                                index++;
                                FillCalculationNode(doc, el == null ? parent : el, items, source, ref index);
                                break;
                            case CalculationType.RightParenthesis:
                                return;
                        }
                        break;
                    case ElementType.RightBracket:
                        return;
                }
                index++;
            }
        }

        /// <summary>
        /// Turns NewLine and Tab elements into line records that hold an index and a tab count. A
        /// NewLine opens a record at the current position, following tabs add to it, and the next
        /// element of any other kind writes the record out.
        /// </summary>
        private static void FillFormatNodes(XmlDocument doc, XmlElement parent, List<Element> items)
        {
            List<Element> lItems = new List<Element>();
            foreach (Element item in items)
            {
                // Source and constant parameters are dropped because LoadXml never recreates them;
                // counting them would shift every later index.
                if (item.FuncType == FunctionType.Param && (item.ParameterType == ParameterType.Source || item.ParameterType == ParameterType.Constant))
                {
                    continue;
                }
                lItems.Add(item.Clone());
            }

            RuleLine ruleLine = null;
            Element el;
            // res is the index the reader will see. Each NewLine, unlike tabs, counts once, and a
            // function or action parameter followed by another parameter counts twice to cover the
            // comma between them, unless the list holds that Comma element itself. Example: name,
            // p1, p2, end, newline gives the newline index 5 (p1 plus comma).
            for (int i = 0, res = 0; i < lItems.Count; i++, res++)
            {
                el = lItems[i];
                switch (el.Type)
                {
                    case ElementType.Function:
                    case ElementType.Action:
                        // Function and Action elements end any open line record, just as the
                        // default case does.
                        if (ruleLine != null)
                        {
                            AppendLineNode(doc, parent, ruleLine);
                        }
                        ruleLine = null;
                        if (el.FuncType == FunctionType.Param && lItems[i + 1].FuncType != FunctionType.End && lItems[i + 1].FuncType != FunctionType.Comma)
                        {
                            res++;
                        }
                        break;
                    case ElementType.NewLine:
                        if (ruleLine != null)
                        {
                            AppendLineNode(doc, parent, ruleLine);
                        }
                        ruleLine = new RuleLine(res);
                        break;
                    case ElementType.Tab:
                        // A tab with no open record is ignored, though the loop increment still
                        // advances res.
                        if (ruleLine == null) continue;
                        ruleLine.Tabs++;
                        break;
                    default:
                        if (ruleLine != null)
                        {
                            AppendLineNode(doc, parent, ruleLine);
                        }
                        ruleLine = null;
                        break;
                }
            }
        }

        /// <summary>
        /// Writes a method node: the name, a type attribute made of class plus assembly, and one
        /// child per parameter. With isFirstParamMethod, the first parameter is itself written as a
        /// nested method node using firstParamParams. Input parameters become property or value
        /// nodes, constants become value nodes and source parameters become self nodes; any other
        /// kind writes nothing.
        /// </summary>
        private static void FillMethodNode(XmlDocument doc, XmlElement el, Element method, List<Element> parameters, bool isFirstParamMethod, List<Element> firstParamParams, XmlDocument source)
        {
            el.SetAttribute("name", method.Value);
            if (!String.IsNullOrEmpty(method.Class))
            {
                string type = method.Class;
                if (!String.IsNullOrEmpty(method.Assembly))
                {
                    // Example: class Ns.Tools with assembly Lib gives the type "Ns.Tools, Lib".
                    type = type + ", " + method.Assembly;
                }
                el.SetAttribute("type", type);
            }
            if (parameters != null && parameters.Count > 0)
            {
                for (int i = 0; i < parameters.Count; i++)
                {
                    Element param = parameters[i];
                    XmlElement parElement = null;
                    if (isFirstParamMethod && i == 0)
                    {
                        parElement = doc.CreateElement("method", Xml.RuleNamespace);
                        if (param.IsInstance) parElement.SetAttribute("instance", "true");
                        FillMethodNode(doc, parElement, param, firstParamParams, false, null, source);
                    }
                    else switch (param.ParameterType)
                    {
                        case ParameterType.Input:
                            if (param.InpType == InputType.Field)
                            {
                                parElement = doc.CreateElement("property", Xml.RuleNamespace);
                                parElement.SetAttribute("name", param.Value);
                            }
                            else
                            {
                                parElement = doc.CreateElement("value", Xml.RuleNamespace);
                                // The position i is used to find this parameter's class in the
                                // source signature.
                                SetParamType(param, parElement, method, source, i);
                                FillNodeUiAttributes(parElement, param);
                                // Only string values pass through Encoder.ClearXml; other values
                                // are written as they are.
                                parElement.InnerText = param.Oper == OperatorType.String ? Encoder.ClearXml(param.Value) : param.Value;
                            }
                            break;
                        case ParameterType.Constant:
                            parElement = doc.CreateElement("value", Xml.RuleNamespace);
                            SetParamType(param, parElement, method, source, i);
                            FillNodeUiAttributes(parElement, param);
                            parElement.InnerText = param.Oper == OperatorType.String ? Encoder.ClearXml(param.Value) : param.Value;
                            break;
                        case ParameterType.Source:
                            parElement = doc.CreateElement("self", Xml.RuleNamespace);
                            break;
                    }
                    if (parElement != null) el.AppendChild(parElement);
                }
            }
        }

        /// <summary>
        /// Strings get no type attribute; other types take the class of the parameter at index from
        /// the source signature.
        /// </summary>
        private static void SetParamType(Element parameter, XmlElement valueElement, Element method, XmlDocument source, int index)
        {
            if (parameter.Oper != OperatorType.String)
            {
                valueElement.SetAttribute("type", GetParamType(method, source, index));
            }
        }

        /// <summary>
        /// Writes a type attribute only for enums. For a function's Name or End element, Class and
        /// En hold the method's own type, so the return enum class is used instead. Example: enum
        /// Ns.Level in assembly Lib gives "Ns.Level, Lib"; without an assembly, only the class is
        /// written.
        /// </summary>
        private static void FillNodeUiAttributes(XmlElement el, Element field)
        {
            string enumType;
            string enumAssembly;
            switch (field.Oper)
            {
                case OperatorType.Enum:
                    if (field.Type == ElementType.Function && (field.FuncType == FunctionType.Name || field.FuncType == FunctionType.End))
                    {
                        enumType = field.ReturnEnumClass;
                        enumAssembly = field.ReturnEnumAssembly;
                    }
                    else
                    {
                        enumType = field.En;
                        enumAssembly = field.Assembly;
                    }
                    if (!String.IsNullOrWhiteSpace(enumAssembly))
                    {
                        enumType = enumType + ", " + enumAssembly;
                    }
                    el.SetAttribute("type", enumType);
                    break;
            }
        }

        /// <summary>
        /// Writes one condition: the operator, an optional string comparison and the left side as a
        /// rule, property or method node. The right side follows as an empty value, an expression,
        /// a property or a literal value.
        /// </summary>
        private static void AppendConditionNode(XmlDocument doc, XmlElement parent, RuleCondition condition, XmlDocument source)
        {
            XmlElement element;
            XmlElement conditionElement = doc.CreateElement("condition", Xml.RuleNamespace);

            string conditionOper = null;
            // A nullable operator is stored as the equality operator for the field's type, keeping
            // whether it was negative, together with an empty value node. LoadXml maps that empty
            // value back to the nullable operator.
            if (RuleValidator.IsNullableOperator(condition.Operator.Value))
            {
                conditionOper = RuleValidator.GetEquationOperatorByOperType(condition.Field.Oper,
                    RuleValidator.IsNegativeNullableOperator(condition.Operator.Value));
            }
            else conditionOper = condition.Operator.Value;
            conditionElement.SetAttribute("type", conditionOper);

            if (condition.Operator.Oper == OperatorType.String && condition.Value != null)
            {
                // For literal or unset values, the field's own comparison is merged with itself;
                // for a property value, the other property's comparison is merged in.
                StringComparison valueComparison = condition.Value.InpType == InputType.Input || condition.Value.InpType == InputType.None ?
                    condition.Field.StringComparison : condition.Value.StringComparison;
                valueComparison = GetComparison(condition.Field.StringComparison, valueComparison);
                // OrdinalIgnoreCase is left unwritten; any other result gets a stringComparison
                // attribute.
                if (valueComparison != StringComparison.OrdinalIgnoreCase)
                {
                    conditionElement.SetAttribute("stringComparison", valueComparison.ToString());
                }
            }

            switch (condition.Field.Type)
            {
                case ElementType.Field:
                    if (condition.Field.IsRule)
                    {
                        element = doc.CreateElement("rule", Xml.RuleNamespace);
                        element.SetAttribute("id", condition.Field.Value);

                        conditionElement.AppendChild(element);
                    }
                    else
                    {
                        element = doc.CreateElement("property", Xml.RuleNamespace);
                        element.SetAttribute("name", condition.Field.Value);

                        conditionElement.AppendChild(element);
                    }
                    break;
                case ElementType.Function:
                    element = doc.CreateElement("method", Xml.RuleNamespace);
                    if (condition.Field.IsInstance)
                    {
                        element.SetAttribute("instance", "true");
                    }

                    FillMethodNode(doc, element, condition.Field, condition.Parameters, 
                                                            condition.IsFirstParamMethod, condition.MethodParameters, source);

                    conditionElement.AppendChild(element);
                    break;
                default:
                    throw new InvalidRuleException("i105");  //Missing condition field,
            }

            // Because && binds tighter than ||, an empty value is written in two cases: when there
            // is neither a value nor a calculation, or whenever the operator is nullable, in which
            // case any value is ignored.
            if (condition.Value == null && condition.Calculation == null || RuleValidator.IsNullableOperator(condition.Operator.Value))
            {
                element = doc.CreateElement("value", Xml.RuleNamespace);
                if (condition.Operator.Oper != OperatorType.String)
                {
                    // A non-string left side records its type class, so that the empty value can
                    // be typed.
                    element.SetAttribute("type", GetTypeByFieldName(source, condition));
                }
                conditionElement.AppendChild(element);
            }
            else if (condition.Calculation != null)
            {
                conditionElement.AppendChild(condition.Calculation);
            }
            else
            {
                if (condition.Value.InpType == InputType.Field)
                {
                    element = doc.CreateElement("property", Xml.RuleNamespace);
                    element.SetAttribute("name", condition.Value.Value);

                    conditionElement.AppendChild(element);
                }
                else
                {
                    element = doc.CreateElement("value", Xml.RuleNamespace);
                    if (condition.Value.Oper != OperatorType.String)
                    {
                        // Numeric operators write "numeric"; other non-string types take the class
                        // of the left side from the source.
                        element.SetAttribute("type", condition.Operator.Oper == OperatorType.Numeric ? "numeric" :
                            GetTypeByFieldName(source, condition));
                    }
                    FillNodeUiAttributes(element, condition.Field);
                    // Whether the text is cleared depends on the left side's type, not the
                    // value's.
                    element.InnerText = condition.Field.Oper == OperatorType.String ? Encoder.ClearXml(condition.Value.Value) : condition.Value.Value;

                    conditionElement.AppendChild(element);
                }
            }

            parent.AppendChild(conditionElement);
        }

        private static void AppendLineNode(XmlDocument doc, XmlElement format, RuleLine line)
        {
            XmlElement lineEl = doc.CreateElement("line", Xml.RuleNamespace);
            // DoLoadXml reads both attributes back with int.Parse.
            lineEl.SetAttribute("index", line.Index.ToString());
            lineEl.SetAttribute("tabs", line.Tabs.ToString());
            format.AppendChild(lineEl);
        }

        /// <summary>
        /// Looks up the class of the parameter at index, in the action or function signature chosen
        /// by the element's type.
        /// </summary>
        private static string GetParamType(Element method, XmlDocument source, int index)
        {
            if (method.Type == ElementType.Action)
            {
                return SourceLoader.GetParamNode(SourceLoader.GetActionByToken(source, method.Token)).ChildNodes[index].Attributes["class"].Value;
            }
            return SourceLoader.GetParamNode(SourceLoader.GetFunctionByToken(source, method.Token)).ChildNodes[index].Attributes["class"].Value;
        }

        /// <summary>
        /// Resolves the class name for a value's type attribute. Rule references compare as
        /// System.Boolean, functions use their return class, and properties use their field's
        /// class.
        /// </summary>
        private static string GetTypeByFieldName(XmlDocument source, RuleCondition condition)
        {
            if (condition.Field.IsRule)
            {
                return typeof(bool).FullName;
            }
            if (condition.Field.Type == ElementType.Function)
            {
                return SourceLoader.GetReturnNode(SourceLoader.GetFunctionByToken(source, condition.Field.Token)).Attributes["class"].Value;
            }
            return SourceLoader.GetFieldByPropertyName(source, condition.Field.Value).Attributes["class"].Value;
        }
        
        /// <summary>
        /// Scans forward, tracking parenthesis depth, and returns the first Clause at depth zero.
        /// It returns null when this level's closing parenthesis or the end of the list comes
        /// first. Example: starting at A in "A, and, (, B, or, C, )" it returns and; starting at B
        /// it returns or.
        /// </summary>
        private static Element PeekLevelClause(List<Element> items, int index)
        {
            int level = 0;
            for (int i = index; i < items.Count; i++)
            {
                Element item = items[i];
                if (item.Type == ElementType.LeftParenthesis)
                {
                    level++;
                } else if (item.Type == ElementType.RightParenthesis && level > 0)
                {
                    level--;
                } else if (item.Type == ElementType.RightParenthesis && level == 0)
                {
                    return null;
                } else if (item.Type == ElementType.Clause && level == 0)
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Uses the same depth scan for calculations. It returns the first operator at depth zero,
        /// or null at this level's closing parenthesis, at the RightBracket or at the end of the
        /// list.
        /// </summary>
        private static Element PeekLevelMathOperator(List<Element> items, int index)
        {
            int level = 0;
            for (int i = index; i < items.Count; i++)
            {
                Element item = items[i];
                if (item.Type == ElementType.RightBracket)
                {
                    return null;
                }
                if (item.Type == ElementType.Calculation)
                {
                    if (item.CalType == CalculationType.LeftParenthesis)
                    {
                        level++;
                    } else if (item.CalType == CalculationType.RightParenthesis && level > 0)
                    {
                        level--;
                    } else if (item.CalType == CalculationType.RightParenthesis && level == 0)
                    {
                        return null;
                    } else if (((item.CalType == CalculationType.Addition) || (item.CalType == CalculationType.Division) ||
                                (item.CalType == CalculationType.Multiplication) || (item.CalType == CalculationType.Subtraction)) && level == 0)
                    {
                        return item;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Maps an operator element to its node name; only the four operators that
        /// PeekLevelMathOperator returns reach this method.
        /// </summary>
        private static string GetCalculationNodeName(Element el)
        {
            switch (el.CalType)
            {
                case CalculationType.Addition:
                    return "add";
                case CalculationType.Division:
                    return "divide";
                case CalculationType.Multiplication:
                    return "multiply";
                case CalculationType.Subtraction:
                    return "subtract";
            }
            throw new MalformedXmlException("i101");  //Malformed rule xml.
        }
        
        /// <summary>
        /// Rewrites the calculation elements in place so that precedence and left-to-right grouping
        /// are expressed as nesting. FillCalculationNode needs this, because it names each level
        /// after the first operator it finds there. The first pass wraps the operands of
        /// multiplication and division, the second groups left-associative chains, and the third
        /// wraps each bracket's content. The loops read items.Count on every step, so inserted
        /// elements are visited too.
        /// </summary>
        private static void EnsureCalcOperatorPriorities(List<Element> items)
        {
            for (int i = 0; i < items.Count; i++)
            {
                switch (items[i].CalType)
                {
                    case CalculationType.Multiplication:
                    case CalculationType.Division:
                        // Example: [ a + b * c ] becomes [ a + ( b * c ) ]. When the loop reaches
                        // the shifted * again, the inserted parenthesis stops a second wrap.
                        EnsureCalcParentheses(items, i);
                        break;
                }
            }
            // isPrevLeft marks that no operand has been seen since the bracket opened; isPrevNum
            // marks that the last thing seen was an opening parenthesis.
            bool isPrevLeft = true;
            bool isPrevNum = false;
            Element el = null;
            for (int i = 0; i < items.Count; i++)
            {
                el = items[i];
                if (el.Type == ElementType.RightBracket)
                {
                    isPrevLeft = true;
                    continue;
                }
                switch (el.CalType)
                {
                    case CalculationType.LeftParenthesis:
                        isPrevNum = true;
                        break;
                    case CalculationType.Number:
                    case CalculationType.Field:
                        // An operand that is neither first in its bracket nor right after an
                        // opening parenthesis ends a chain, and unless a closing parenthesis
                        // already follows, the chain so far is wrapped. Example: [ a + b - c ]
                        // becomes [ ( ( a + b ) - c ) ].
                        if (!isPrevLeft && !isPrevNum)
                        {
                            if (!RightParenthesisExists(items, i+1))
                            {
                                // The right parenthesis goes in first, at i + 1, because inserting
                                // the left one earlier in the list would shift that position.
                                InsertParenthesis(items, i + 1, CalculationType.RightParenthesis);
                                InsertParenthesis(items, GetIndexForLeftParenthesis(items, i - 1), CalculationType.LeftParenthesis);
                            }
                        }
                        else
                        {
                            isPrevLeft = false;
                        }
                        isPrevNum = false;
                        break;
                }
            }
            for (int i = 0; i < items.Count; i++)
            {
                switch (items[i].Type)
                {
                    case ElementType.LeftBracket:
                        InsertParenthesis(items, i + 1, CalculationType.LeftParenthesis);
                        break;
                    case ElementType.RightBracket:
                        // Inserting before index i shifts the RightBracket to i + 1. The extra
                        // increment moves onto it, so the loop's own increment steps past it and
                        // it is not handled twice.
                        InsertParenthesis(items, i - 1, CalculationType.RightParenthesis);
                        i++;
                        break;
                }
            }
        }

        /// <summary>
        /// Wraps the operands around the operator at index when both neighbours are an operator or
        /// a bracket. If either neighbour is a parenthesis, nothing is inserted.
        /// </summary>
        private static void EnsureCalcParentheses(List<Element> items, int index)
        {
            int? left = GetPrevCalcOperator(items, index - 1);
            int? right = GetNextCalcOperator(items, index + 1);

            if (left != null && right != null)
            {
                InsertParenthesis(items, (int)left + 1, CalculationType.LeftParenthesis);
                // right + 1 compensates for the left parenthesis that was just inserted before it.
                InsertParenthesis(items, (int)right + 1, CalculationType.RightParenthesis);
            }
        }

        /// <summary>
        /// Returns the nearest operator or LeftBracket at or before index. It returns null when a
        /// parenthesis or the start of the list comes first.
        /// </summary>
        private static int? GetPrevCalcOperator(List<Element> items, int index)
        {
            Element el;
            for (int i = index; i > -1; i--)
            {
                el = items[i];
                if (el.Type == ElementType.LeftBracket) return i;
                switch (el.CalType)
                {
                    case CalculationType.Multiplication:
                    case CalculationType.Division:
                    case CalculationType.Addition:
                    case CalculationType.Subtraction:
                        return i;
                    case CalculationType.LeftParenthesis:
                    case CalculationType.RightParenthesis:
                        return null;
                }
            }
            return null;   //Formula has at least 1 operator
        }

        /// <summary>
        /// Returns the nearest operator or RightBracket at or after index. It returns null at a
        /// parenthesis, or items.Count when the end of the list is reached.
        /// </summary>
        private static int? GetNextCalcOperator(List<Element> items, int index)
        {
            Element el;
            for (int i = index; i < items.Count; i++)
            {
                el = items[i];
                if (el.Type == ElementType.RightBracket) return i;
                switch (el.CalType)
                {
                    case CalculationType.Multiplication:
                    case CalculationType.Division:
                    case CalculationType.Addition:
                    case CalculationType.Subtraction:
                        return i;
                    case CalculationType.LeftParenthesis:
                    case CalculationType.RightParenthesis:
                        return null;
                }
            }
            return items.Count;   //Formula has at least 1 operator
        }

        private static void InsertParenthesis(List<Element> items, int index, CalculationType type)
        {
            // Synthetic parentheses are marked as not organic, so they are never written as block
            // groups.
            items.Insert(index, new Element() { Type = ElementType.Calculation, CalType = type, IsOrganicParenthesis = false });
        }

        /// <summary>
        /// Looks at the first calculation element after index, stopping at the RightBracket. It
        /// returns true only when that element is a closing parenthesis.
        /// </summary>
        private static bool RightParenthesisExists(List<Element> items, int index)
        {
            Element el;
            for (int i = index; i < items.Count; i++)
            {
                el = items[i];
                if (el.Type == ElementType.RightBracket) return false;
                if (el.Type == ElementType.Calculation) return el.CalType == CalculationType.RightParenthesis;
            }
            return false;
        }

        /// <summary>
        /// Walks back to find where the left operand starts, skipping balanced parentheses.
        /// Example: for "( a + b ) - c", walking from just before the minus passes the closing
        /// parenthesis and returns the matching opening one, so the whole group becomes the left
        /// operand. The walk stops one position past a LeftBracket.
        /// </summary>
        private static int GetIndexForLeftParenthesis(List<Element> items, int index)
        {
            int rightCount = 0;
            Element el;
            int i = index;
            for (; i > -1; i--)
            {
                el = items[i];
                if (el.Type == ElementType.LeftBracket) return i + 1;
                if (el.CalType == CalculationType.RightParenthesis)
                {
                    rightCount++;
                }
                else if (el.CalType == CalculationType.LeftParenthesis)
                {
                    if (rightCount > 0) rightCount--;
                    if (rightCount == 0) return i;
                }
                else if (el.CalType == CalculationType.Number || el.CalType == CalculationType.Field)
                {
                    if (rightCount == 0) return i;
                }
            }
            return i;
        }

        /// <summary>
        /// Merges the comparison options of the left side and the value; the result is
        /// case-insensitive only when both options are. Example: field CurrentCultureIgnoreCase
        /// with value InvariantCulture gives CurrentCulture. A value option of Ordinal always gives
        /// Ordinal.
        /// </summary>
        private static StringComparison GetComparison(StringComparison fieldOption, StringComparison valueOption)
        {
            switch (valueOption)
            {
                case StringComparison.InvariantCulture:
                    switch (fieldOption)
                    {
                        case StringComparison.InvariantCultureIgnoreCase:
                            return StringComparison.InvariantCulture;
                        case StringComparison.CurrentCultureIgnoreCase:
                            return StringComparison.CurrentCulture;
                        case StringComparison.OrdinalIgnoreCase:
                            return StringComparison.Ordinal;
                        default:
                            return fieldOption;
                    }
                case StringComparison.CurrentCultureIgnoreCase:
                    switch (fieldOption)
                    {
                        case StringComparison.CurrentCultureIgnoreCase:
                        case StringComparison.InvariantCultureIgnoreCase:
                            return StringComparison.CurrentCultureIgnoreCase;
                        case StringComparison.CurrentCulture:
                        case StringComparison.InvariantCulture:
                            return StringComparison.CurrentCulture;
                        case StringComparison.OrdinalIgnoreCase:
                            return StringComparison.OrdinalIgnoreCase;
                        default:
                            return StringComparison.Ordinal;
                    }
                case StringComparison.CurrentCulture:
                    switch (fieldOption)
                    {
                        case StringComparison.CurrentCulture:
                        case StringComparison.CurrentCultureIgnoreCase:
                        case StringComparison.InvariantCulture:
                        case StringComparison.InvariantCultureIgnoreCase:
                            return StringComparison.CurrentCulture;
                        default:
                            return StringComparison.Ordinal;
                    }
                case StringComparison.OrdinalIgnoreCase:
                    switch (fieldOption)
                    {
                        case StringComparison.CurrentCulture:
                        case StringComparison.InvariantCulture:
                        case StringComparison.Ordinal:
                            return StringComparison.Ordinal;
                        default:
                            return StringComparison.OrdinalIgnoreCase;
                    }
                case StringComparison.Ordinal:
                    return StringComparison.Ordinal;
                default:
                    return fieldOption;
            }
        }
    }
}
