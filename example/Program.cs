using System;
using System.Collections.Generic;
using System.Xml;
using DalnoNex.Rule.Formats;
using DalnoNex.Rule.Models;

namespace DalnoNex.Rule.Example
{
    /// <summary>
    /// Reads a format-1.0 rule against a source document, and prints its element list, the list
    /// written in format 2.0 and in format 1.0, and the list read back from the 2.0 text.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- <source.xml> <rule.xml>");
                return 2;
            }

            try
            {
                XmlDocument source = new XmlDocument();
                source.Load(args[0]);
                XmlDocument rule = new XmlDocument();
                rule.Load(args[1]);

                List<Element> items = Version1.LoadXml(rule, true);
                Print("Elements of the 1.0 rule:", items);

                // Version2.GetXml inserts the parentheses of operator precedence into the list it
                // is given, so it gets a copy and the list stays as read.
                string xml2 = Version2.GetXml(new List<Element>(items), source, "example", "Example rule", "Read from format 1.0", false);
                Console.WriteLine("Format 2.0:");
                Console.WriteLine(xml2);
                Console.WriteLine();

                Console.WriteLine("Format 1.0:");
                Console.WriteLine(Version1.GetXml(items, source));
                Console.WriteLine();

                XmlDocument rule2 = new XmlDocument();
                rule2.LoadXml(xml2);
                Print("Elements read back from format 2.0:", Version2.LoadXml(rule2, source));
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }

        private static void Print(string title, List<Element> items)
        {
            Console.WriteLine(title);
            foreach (Element el in items)
            {
                string kind = el.FuncType != FunctionType.None ? el.FuncType.ToString() :
                    el.CalType != CalculationType.None ? el.CalType.ToString() : "-";
                Console.WriteLine(String.Format("  {0,-16} {1,-16} {2,-20} {3}", el.Type, kind, el.Value ?? "-", el.Oper));
            }
            Console.WriteLine();
        }
    }
}
