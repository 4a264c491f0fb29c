/*
 * Converts between XML text and the flat colon-delimited keys that ConfigurationBuilder holds.
 * Reading loads a document with XmlResolver set to null, turns each element path below the root
 * into a key such as parent:child, and appends the resulting dictionary as a new in-memory source;
 * repeated elements become a List<string>. Writing goes the other way: each distinct key is split
 * on ':' into a tree of nested dictionaries, which is then printed as indented elements under a
 * chosen root name. AppendXmlFile rethrows failures only when the file is required, while
 * AppendXml logs them and returns the builder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Xml;
namespace Downloader.Configuration
{
    public static class ConfigurationBuilderXMLExtensions
    {
        public static string SerializeToXml(this ConfigurationBuilder builder, string rootName = "configuration", Func<string, string> deformKey = null)
        {
            // deformKey lets callers rename each key before it is split into the tree. The default
            // leaves keys as they are.
            if (deformKey == null) deformKey = x => x;

            // Each distinct key is resolved through builder.GetValue, so when several sources hold
            // a key, the first source's value is the one written.
            var keys = builder.Configurations.SelectMany(x => x.Keys).Distinct();
            var rootNode = new Dictionary<string, object>();

            foreach (var key in keys)
                AppenLeaf(rootNode, deformKey(key), builder.GetValue<object>(key));

            var stringBuilder = new StringBuilder();
            stringBuilder.AppendLine("<?xml version=\"1.0\"?>");
            stringBuilder.AppendLine("<" + rootName + ">");
            // Top-level elements are indented by two spaces, and each deeper level adds two more.
            AppendLineRecursive(stringBuilder, rootNode, 2);
            stringBuilder.AppendLine("</" + rootName + ">");
            return stringBuilder.ToString();
        }
        static void AppenLeaf(Dictionary<string, object> rootNode, string key, object value)
        {
            // skip keys with hashtag sign e.g. #comments
            if (key.Contains('#'))
            {
                return;
            }
            var parentObject = rootNode;
            // Every part except the last becomes a nested dictionary, so "a:b:c"=5 becomes a → b →
            // {c: 5}. A part that already holds a plain value cannot become a parent, so a key "a"
            // followed by "a:b" throws. Add also throws when the last part already exists, for
            // example when "a" follows "a:b" or when deformKey maps two keys to the same string.
            var keyParts = key.Split(':');
            foreach (var part in keyParts.Take(keyParts.Count() - 1))
            {
                if (parentObject.TryGetValue(part, out var existingValue))
                {
                    if (existingValue is Dictionary<string, object> o)
                        parentObject = o;
                    else
                        throw new InvalidOperationException($"Serialize to XML: node {part} from {key} already has value {existingValue}");
                }
                else
                {
                    var o = new Dictionary<string, object>();
                    parentObject.Add(part, o);
                    parentObject = o;
                }
            }
            parentObject.Add(keyParts.Last(), value);
        }
        public static void AppendLineRecursive(StringBuilder sb, Dictionary<string, object> rootNode, int indent)
        {
            // PadLeft on an empty string yields exactly indent spaces.
            string indentString = "".PadLeft(indent);
            foreach (var kvp in rootNode)
            {
                switch (kvp.Value)
                {
                    case Dictionary<string, object> dict:
                        sb.AppendLine(indentString + "<" + kvp.Key + ">");
                        AppendLineRecursive(sb, dict, indent + 2);
                        sb.AppendLine(indentString + "</" + kvp.Key + ">");
                        continue;
                    case List<string> strings:
                        {
                            // A list is written as one sibling element per item, which mirrors how
                            // ParseXml merges repeated elements into a list.
                            foreach (var s in strings)
                                sb.AppendLine(indentString + "<" + kvp.Key + ">" + SecurityElement.Escape(s) + "</" + kvp.Key + ">");
                            continue;
                        }
                }

                // Other values are written through ToString and escaped with
                // SecurityElement.Escape. A null value gives an empty element, because
                // concatenating a null string adds nothing.
                sb.AppendLine($"{indentString}<{kvp.Key}>{SecurityElement.Escape(kvp.Value?.ToString())}</{kvp.Key}>");
            }
        }
        public static ConfigurationBuilder AppendXmlFile(this ConfigurationBuilder builder, string path, bool required = true, string prefix = "")
        {
            try
            {
                builder.LogDebug("Parse xml file \"" + path + "\"");
                if (File.Exists(path))
                {
                    var xmlDocument = new XmlDocument();
                    // With a null resolver, loading does not fetch external resources such as DTDs
                    // or entity files.
                    xmlDocument.XmlResolver = null;
                    xmlDocument.Load(path);

                    var configuration = ParseXml(xmlDocument, prefix);
                    builder.AppendDictionary(configuration);
                    return builder;
                }

                // This exception goes to the catch below, which logs it as critical and rethrows
                // it because required is true.
                if (required) throw new ApplicationException("File does not exist");
                builder.LogDebug("Config file not found \"" + path + "\"");
            }
            catch (Exception ex)
            {
                // An optional file that is missing or cannot be parsed is only logged at debug
                // level, and the builder is returned without a new source.
                if (required)
                {
                    builder.LogCritical("Failed to parse xml file \"" + path + "\"", ex);
                    throw;
                }
                builder.LogDebug("Failed to parse xml file \"" + path + "\". Not required.", ex);
            }

            return builder;
        }

        public static ConfigurationBuilder AppendXml(this ConfigurationBuilder builder, string xml, string prefix = "")
        {
            try
            {
                var xmlDocument = new XmlDocument();
                xmlDocument.XmlResolver = null;
                xmlDocument.LoadXml(xml);

                var configuration = ParseXml(xmlDocument, prefix);
                builder.AppendDictionary(configuration);
            }
            catch (Exception ex)
            {
                // Parse errors are never rethrown from here. The builder is returned without the
                // new source, so callers cannot tell from the return value that parsing failed.
                builder.LogCritical("Failed to parse xml.", ex);
            }

            return builder;
        }

        /// <summary>
        /// Paarse xml document into dictionary
        /// e.g. node <parent><child>value</child></parent> has key "parent:child" and value "value"
        /// </summary>
        internal static Dictionary<string, object> ParseXml(XmlDocument xmlDocument, string prefix)
        {
            var dictionary = new Dictionary<string, object>();

            // A document with no nodes yields an empty dictionary, and the callers still append
            // that dictionary as a source.
            if (xmlDocument.ChildNodes.Count == 0) return dictionary;

            // The root element's own name is never part of a key: keys start at its children,
            // behind prefix when one is given.
            var rootNode = xmlDocument.DocumentElement;
            for (int i = 0; i < rootNode.ChildNodes.Count; i++)
                ParseXmlRecursevly(rootNode.ChildNodes[i], prefix, dictionary);

            return dictionary;
        }

        /// <summary>
        /// Parse xml node and all children recirgevly
        /// </summary>
        private static void ParseXmlRecursevly(XmlNode node, string path, Dictionary<string, object> dictionary)
        {
            string key = string.IsNullOrEmpty(path) ? node.Name : path + ":" + node.Name;

            // comment node skip
            if (node.NodeType == XmlNodeType.Comment)
            {
                return;
            }

            // empty node
            if (!node.HasChildNodes)
            {
                // An empty element stores an empty string only if its key has not been seen yet,
                // so <a/> after <a>x</a> leaves "x" unchanged.
                if (!dictionary.ContainsKey(key))
                    dictionary[key] = string.Empty;
            }
            // leaf node with string value right inside
            else if (node.ChildNodes.Count == 1 && node.ChildNodes[0].NodeType == XmlNodeType.Text)
            {
                // Only leading CR and LF characters are stripped. Leading spaces or tabs and all
                // trailing whitespace are kept.
                string nodeValue = node.ChildNodes[0].Value.TrimStart(new char[] { '\r', '\n' });

                // Repeated keys build up a list. For <a>x</a><a>y</a><a>z</a> the value goes from
                // "x" to ["x","y"] and then to ["x","y","z"]. An earlier <a/> becomes an
                // empty-string first item.
                if (dictionary.TryGetValue(key, out object value))
                {
                    if (value is List<string> list)
                        list.Add(nodeValue); // if it's already a list - just add
                    else
                        dictionary[key] = new List<string> { (value as string), nodeValue }; // create list within string and xml value
                }
                else
                    dictionary.Add(key, nodeValue);
            }
            // non-leaf node - continue deeper
            else
            {
                // Mixed content also ends up here. A text child beside other children gets the key
                // path:#text, and SerializeToXml later skips that key because it contains '#'.
                // Comment children are dropped by the check at the top.
                for (int i = 0; i < node.ChildNodes.Count; i++)
                {
                    var childNode = node.ChildNodes[i];
                    ParseXmlRecursevly(childNode, key, dictionary);
                }
            }
        }
    }
}
