// Part of the backend server stand-in (stubs/BackendServer): reads the GraphQL documents the
// clients send, far enough to answer them: the root field and its arguments.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace BackendServer
{
    /// <summary>
    /// One selected field: its name, its arguments (variables already filled in) and the fields
    /// selected below it (empty for a leaf). The stand-in answers a root field with the whole
    /// record it holds; the client reads the fields it knows.
    /// </summary>
    public class GraphQLField
    {
        public string Name;
        public JObject Arguments = new JObject();
        public List<GraphQLField> Selection = new List<GraphQLField>();
    }

    public static class GraphQLDocument
    {
        /// <summary>
        /// Parses the operation and returns its root fields. Anything before the first '{' (the
        /// operation type, its name and variable definitions) is skipped.
        /// </summary>
        public static List<GraphQLField> Parse(string document, JObject variables)
        {
            var tokens = Tokenize(document);
            int pos = tokens.IndexOf("{");
            if (pos < 0) throw new FormatException("No selection set in the document.");
            return ParseSelection(tokens, ref pos, variables ?? new JObject());
        }

        private static List<GraphQLField> ParseSelection(List<string> tokens, ref int pos, JObject variables)
        {
            var fields = new List<GraphQLField>();
            pos++; // '{'
            while (tokens[pos] != "}")
            {
                var field = new GraphQLField { Name = tokens[pos++] };
                if (tokens[pos] == ":")
                {
                    // An alias names the answer; the stand-in answers under the field's own name.
                    field.Name = tokens[pos + 1];
                    pos += 2;
                }
                if (tokens[pos] == "(")
                {
                    pos++;
                    while (tokens[pos] != ")")
                    {
                        var name = tokens[pos];
                        pos += 2; // name ':'
                        field.Arguments[name] = ParseValue(tokens, ref pos, variables);
                    }
                    pos++;
                }
                if (tokens[pos] == "{")
                    field.Selection = ParseSelection(tokens, ref pos, variables);
                fields.Add(field);
            }
            pos++; // '}'
            return fields;
        }

        private static JToken ParseValue(List<string> tokens, ref int pos, JObject variables)
        {
            var token = tokens[pos++];
            if (token.StartsWith("$"))
                return variables[token.Substring(1)]?.DeepClone() ?? JValue.CreateNull();
            if (token.StartsWith("\""))
                return new JValue(token.Substring(1, token.Length - 2));
            if (token == "[")
            {
                var list = new JArray();
                while (tokens[pos] != "]") list.Add(ParseValue(tokens, ref pos, variables));
                pos++;
                return list;
            }
            if (token == "{")
            {
                var obj = new JObject();
                while (tokens[pos] != "}")
                {
                    var name = tokens[pos];
                    pos += 2;
                    obj[name] = ParseValue(tokens, ref pos, variables);
                }
                pos++;
                return obj;
            }
            if (token == "true" || token == "false") return new JValue(token == "true");
            if (token == "null") return JValue.CreateNull();
            if (long.TryParse(token, out var number)) return new JValue(number);
            if (double.TryParse(token, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var real)) return new JValue(real);
            return new JValue(token); // enum value
        }

        /// <summary>
        /// Splits into names, punctuation and quoted strings; commas and whitespace separate.
        /// </summary>
        private static List<string> Tokenize(string text)
        {
            var tokens = new List<string>();
            for (int i = 0; i < text.Length;)
            {
                char c = text[i];
                if (char.IsWhiteSpace(c) || c == ',') { i++; continue; }
                if (c == '#') { while (i < text.Length && text[i] != '\n') i++; continue; }
                if ("{}()[]:!=@".IndexOf(c) >= 0) { tokens.Add(c.ToString()); i++; continue; }
                if (c == '"')
                {
                    var sb = new StringBuilder("\"");
                    for (i++; i < text.Length && text[i] != '"'; i++)
                    {
                        if (text[i] == '\\' && i + 1 < text.Length) i++;
                        sb.Append(text[i]);
                    }
                    i++;
                    tokens.Add(sb.Append('"').ToString());
                    continue;
                }
                int start = i;
                while (i < text.Length && !char.IsWhiteSpace(text[i]) && ",{}()[]:!=@\"#".IndexOf(text[i]) < 0) i++;
                tokens.Add(text.Substring(start, i - start));
            }
            return tokens;
        }
    }
}
