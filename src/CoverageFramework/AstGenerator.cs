/*
 * Splits a source file into tokens with one regular expression and builds from them the XML tree
 * that later steps select from and edit. GenerateXml resets the token list and cursor that Peek,
 * Consume and Item share, so an instance parses one file at a time. CStyleAstGenerator reads that
 * token stream as declarations and statements. Close keeps trailing white space and comments
 * outside each element, so a wrapped range ends at its last token.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace CoverageFramework.AstGenerator
{
    // Turns a source file into a tree of TOKEN elements, each followed by the HIDDEN elements
    // (white space, comments) that stand after it, with every bracket pair as one group element.
    public abstract class TokenParser
    {
        /// <summary>
        /// Index-aligned: an open bracket in opens is closed by the entry at the same index in
        /// closes and names its group from groups, so "(" gives paren.
        /// </summary>
        private static readonly string[] opens = { "(", "[", "{" }, closes = { ")", "]", "}" }, groups = { "paren", "bracket", "brace" };
        private readonly Regex token;
        private List<Tuple<string, List<string>>> tokens;
        private int pos;

        protected TokenParser(string hidden, string strings)
        {
            // Alternatives are tried in order at each position, so hidden text beats operators and
            // // opens a comment rather than being read as two slashes. The final [\s\S] takes any
            // other single character, so the matches cover the whole text and their values join
            // back into the file.
            token = new Regex("(?<h>" + hidden + ")|" + strings + @"|[\w$]+|&&|\|\||[=!<>+\-*/%&|^:]=|->|::|\*\*|<<|>>|\+\+|--|[\s\S]");
        }

        public XDocument GenerateXml(string path)
        {
            var root = new XElement("unit");
            // Reset on each call, so one parser can read several files in turn.
            tokens = new List<Tuple<string, List<string>>>();
            pos = 0;
            foreach (Match m in token.Matches(File.ReadAllText(path, Paraiba.Text.XEncoding.SJIS)))
            {
                if (!m.Groups["h"].Success) tokens.Add(Tuple.Create(m.Value, new List<string>()));
                else if (tokens.Count == 0) root.Add(new XElement("HIDDEN", m.Value));
                else tokens.Last().Item2.Add(m.Value);
            }
            Parse(root);
            return new XDocument(root);
        }

        protected abstract void Parse(XElement root);

        protected bool Eof
        {
            get { return pos >= tokens.Count; }
        }

        protected string Peek(int ahead = 0)
        {
            return pos + ahead < tokens.Count ? tokens[pos + ahead].Item1 : null;
        }

        protected static XElement Add(XElement parent, string name)
        {
            var e = new XElement(name);
            parent.Add(e);
            return e;
        }

        // Moves the next token and the hidden text after it into parent; true when that text ends
        // a line (a backslash continuation does not).
        protected bool Consume(XElement parent)
        {
            var t = tokens[pos++];
            parent.Add(new XElement("TOKEN", t.Item1), t.Item2.Select(h => new XElement("HIDDEN", h)));
            return t.Item2.Any(h => h.Contains("\n") && !h.StartsWith("\\"));
        }

        // A token, or a whole bracket group; any close bracket ends a group, end of file too.
        protected bool Item(XElement parent)
        {
            var open = Array.IndexOf(opens, Peek());
            if (open < 0) return Consume(parent);
            var group = Add(parent, groups[open]);
            var end = Consume(group);
            // Any close bracket ends the loop, so a mismatched one, as in "(a]", closes every open
            // group and is left for the caller to consume as a plain token.
            while (!Eof && !closes.Contains(Peek()))
            {
                end = Item(group);
            }
            // Only the matching close is taken; otherwise the group stays open and end keeps the
            // flag of the last token inside it.
            if (Peek() == closes[open]) end = Consume(group);
            Close(group);
            return end;
        }

        // The hidden text after an element's last token goes after the element.
        protected static void Close(XElement e)
        {
            // Example: a paren holding "(", "a", ")" and a HIDDEN space keeps its three tokens and
            // gets the space as its next sibling.
            var hidden = e.Elements().Reverse().TakeWhile(h => h.Name == "HIDDEN").Reverse().ToList();
            hidden.Remove();
            e.AddAfterSelf(hidden);
        }
    }

    // The parser that C and Java share: declarations outside code, statements inside.
    public abstract class CStyleAstGenerator : TokenParser
    {
        private static readonly string[] types = { "class", "interface", "enum", "struct", "union" };
        private static readonly string[] heads = { "if", "while", "for", "switch", "synchronized", "catch", "try", "else", "finally", "do" };

        protected CStyleAstGenerator(string hidden = "")
            : base(@"\s+|//[^\n]*|/\*[\s\S]*?(\*/|\z)" + hidden, @"""(\\[\s\S]|[^""\\\n])*""?|'(\\[\s\S]|[^'\\\n])*'?")
        {
        }

        protected override void Parse(XElement root)
        {
            Declarations(root);
        }

        // At file level a stray } is kept as a token; in a body it ends the body.
        private void Declarations(XElement parent)
        {
            // root has no parent here, because GenerateXml puts it into a document only after
            // Parse, so only file level keeps a stray }.
            while (!Eof && (parent.Parent == null || Peek() != "}"))
            {
                if (Peek() == "}") Consume(parent);
                else Declaration(parent);
            }
        }

        private void Declaration(XElement parent)
        {
            var decl = Add(parent, "decl");
            var bodies = 0;
            while (!Eof && Peek() != "}")
            {
                if (Peek() == ";")
                {
                    Consume(decl);
                    break;
                }
                // An = among the decl's own tokens makes a brace an initializer group, as in int
                // t[] = {1, 2}; an = inside a paren does not count.
                if (Peek() != "{" || decl.Elements("TOKEN").Any(t => t.Value == "="))
                {
                    Item(decl);
                }
                else if (decl.Elements().Skip(bodies).Any(t => types.Contains(t.Value)) && decl.Elements().Last(e => e.Name != "HIDDEN").Name != "paren")
                {
                    // Reached when a type keyword follows the last body and no paren comes just
                    // before the brace; int f(struct point *p) { ends in a paren and so gets a
                    // block instead.
                    Body(decl, "body", Declarations);
                    bodies = decl.Elements().Count();
                }
                else
                {
                    // A function or method body ends the declaration without a semicolon.
                    Body(decl, "block", Statements);
                    break;
                }
            }
            Close(decl);
        }

        private void Body(XElement parent, string name, Action<XElement> content)
        {
            var body = Add(parent, name);
            Consume(body);
            content(body);
            if (Peek() == "}") Consume(body);
            Close(body);
        }

        private void Statements(XElement block)
        {
            while (!Eof && Peek() != "}")
            {
                Statement(block);
            }
        }

        private void Statement(XElement parent)
        {
            var t = Peek();
            if (t == "{")
            {
                Body(parent, "block", Statements);
                return;
            }
            // case, default and any token followed by :, such as a jump label, become label; other
            // starts become stmt.
            var s = Add(parent, heads.Contains(t) ? t : t == "case" || t == "default" || Peek(1) == ":" ? "label" : "stmt");
            if (s.Name == "stmt" || s.Name == "label")
            {
                Until(s, s.Name == "stmt" ? ";" : ":");
            }
            else
            {
                Consume(s);
                if (Peek() == "(" && t != "else" && t != "finally" && t != "do") Item(s);
                if (!Eof && Peek() != "}") Statement(s);
                // The while (...); after a do body goes into the do element as plain tokens, not
                // as a while statement.
                if (t == "do") Until(s, ";");
            }
            Close(s);
            // The else becomes a sibling of its if. In if (a) if (b) x; else y; the inner if
            // reaches the else first, so it binds to the nearest if.
            if (t == "if" && Peek() == "else") Statement(parent);
        }

        private void Until(XElement s, string end)
        {
            while (!Eof && Peek() != "}")
            {
                // Checked before Item so that the end token itself is consumed before the loop
                // stops.
                var last = Peek() == end;
                Item(s);
                if (last) break;
            }
        }
    }
}
