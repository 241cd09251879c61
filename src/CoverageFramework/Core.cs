/*
 * Holds the steps that every language reuses: numbering, tagging, selecting ranges, wrapping them,
 * inserting probes and reading the text back. A selector maps a range of sibling elements to other
 * ranges, and a chain feeds each result into the next selector. An embedder runs a selector from
 * the root, records each point in the dictionary it is given under the next free number, then adds
 * a probe or wraps the range. Tagger reads id attributes, so XMLNodeNumberer must run before any
 * embedder; each embedder that selects collects every range before changing the tree, because
 * selection is lazy and decorating moves elements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using CoverageFramework.Model;
using CoverageFramework.Operator;
using CoverageFramework.Operator.Selector;
using CoverageFramework.Utility;
using XRange = CoverageFramework.Utility.Pair.Pair<System.Xml.Linq.XElement, System.Xml.Linq.XElement>;

namespace CoverageFramework
{
    public class ASTCleaner
    {
        public XDocument Clean(XDocument cu)
        {
            // Collected first because each replacement changes the tree being walked. Each HIDDEN
            // becomes a text node with the same text, so the output text is unchanged but
            // selectors no longer see it as an element.
            foreach (var e in cu.Descendants("HIDDEN").ToList())
            {
                e.ReplaceWith(e.Value);
            }
            return cu;
        }
    }

    public class XMLNodeNumberer
    {
        public void Number(XElement root)
        {
            var id = 0;
            // Numbered in preorder from 0, root included: for <unit><decl><TOKEN/></decl></unit>
            // the ids are 0, 1 and 2. Existing ids are overwritten.
            foreach (var e in root.DescendantsAndSelf())
            {
                e.SetAttributeValue("id", id++);
            }
        }
    }

    public class Tagger
    {
        private readonly string path;

        public Tagger(string path)
        {
            this.path = path;
        }

        // A wrap added by an embedder has no id: the first element that it holds gives the tag.
        public string Tag(XElement e)
        {
            // Example: path src/a.c and first id 12 give src/a.c:12. e must hold at least one
            // numbered element, or First throws.
            return path + ":" + e.DescendantsAndSelf().First(d => d.Attribute("id") != null).Attribute("id").Value;
        }
    }
}

namespace CoverageFramework.Etc
{
    public class CodePath
    {
        public string FullPath { get; set; }
        public string AdditionalPath { get; set; }
    }
}

namespace CoverageFramework.Model
{
    public enum CoverageKind
    {
        Statement, Decision, Condition, Switch
    }

    [Serializable]
    public class CoverageInfomation
    {
        public string Tag { get; set; }
        public CoverageKind Kind { get; set; }
    }
}

namespace CoverageFramework.Utility.Pair
{
    public class Pair<TFirst, TSecond>
    {
        public TFirst First { get; set; }
        public TSecond Second { get; set; }
    }
}

namespace CoverageFramework.Utility
{
    public static class XElementSelectorUtil
    {
        public static IXElementRangeSelector Chain(IEnumerable<IXElementRangeSelector> selectors)
        {
            return new ChainSelector(selectors.ToArray());
        }

        public static IEnumerable<XRange> Range(IEnumerable<XElement> elements)
        {
            var list = elements.ToList();
            // One range from the first element to the last, so anything between them in the parent
            // is part of it when walked; an empty list gives no range.
            return list.Count == 0 ? Enumerable.Empty<XRange>() : new[] { new XRange { First = list[0], Second = list.Last() } };
        }

        public static IEnumerable<XElement> Elements(XRange range)
        {
            // Walks following element siblings until Second, so Second must be First or a later
            // sibling; text nodes are skipped.
            for (var e = range.First; ; e = e.ElementsAfterSelf().First())
            {
                yield return e;
                if (e == range.Second) break;
            }
        }

        public static IEnumerable<XElement> Inside(XElement group)
        {
            // Drops the open token. The close is dropped only when it is ")", so an unclosed group
            // keeps its last element.
            var content = group.Elements().Skip(1).ToList();
            if (content.Count > 0 && content.Last().Value == ")") content.RemoveAt(content.Count - 1);
            return content;
        }

        private class ChainSelector : IXElementRangeSelector
        {
            private readonly IXElementRangeSelector[] selectors;

            public ChainSelector(IXElementRangeSelector[] selectors)
            {
                this.selectors = selectors;
            }

            public IEnumerable<XRange> Select(XRange range)
            {
                // Each selector runs on every range the previous one returned; an if selector
                // followed by a parenthesis selector takes the root range to each if, then to the
                // inside of its condition.
                return selectors.Aggregate((IEnumerable<XRange>)new[] { range }, (rs, s) => rs.SelectMany(s.Select));
            }
        }
    }
}

namespace CoverageFramework.Operator.Selector
{
    public interface IXElementRangeSelector
    {
        IEnumerable<XRange> Select(XRange range);
    }

    public abstract class XElementSelector : IXElementRangeSelector
    {
        public IEnumerable<XRange> Select(XRange range)
        {
            return XElementSelectorUtil.Elements(range).SelectMany(Select);
        }

        protected abstract IEnumerable<XRange> Select(XElement e);
    }

    public class ElementSelector : XElementSelector
    {
        private readonly string[] names;

        public ElementSelector(params string[] names)
        {
            this.names = names;
        }

        protected override IEnumerable<XRange> Select(XElement e)
        {
            // Every match at any depth, e included, so nested ifs each give their own range.
            return e.DescendantsAndSelf().Where(d => names.Contains(d.Name.LocalName)).SelectMany(Pick);
        }

        protected virtual IEnumerable<XRange> Pick(XElement e)
        {
            yield return new XRange { First = e, Second = e };
        }
    }

    public class AtomicStatementSelector : ElementSelector
    {
        public AtomicStatementSelector() : base("stmt") { }

        protected override IEnumerable<XRange> Pick(XElement e)
        {
            var first = e.Elements().Take(2).ToList();
            // A this(...) or super(...) call must stay the first statement of a Java constructor,
            // so such a statement gets no probe placed before it.
            var call = first.Count == 2 && (first[0].Value == "this" || first[0].Value == "super") && first[1].Name == "paren";
            return call ? Enumerable.Empty<XRange>() : base.Pick(e);
        }
    }

    public class IfSelector : ElementSelector
    {
        public IfSelector() : base("if") { }
    }

    public class SwitchSelector : ElementSelector
    {
        public SwitchSelector() : base("switch") { }
    }

    // The body of an if, else, while, for or do that is not a block: the statements after the
    // keyword and its paren (an if with its else is one body).
    public class LackingBlockStatementSelector : ElementSelector
    {
        public LackingBlockStatementSelector() : base("if", "else", "while", "for", "do") { }

        protected override IEnumerable<XRange> Pick(XElement e)
        {
            var body = e.Elements().Where(c => c.Name != "TOKEN" && c.Name != "paren").ToList();
            // Take(0) gives no range when the body is already a block. For do, the while, its
            // paren and the ; are TOKEN or paren children, so only the body statement is left.
            return XElementSelectorUtil.Range(body.Count > 0 && body[0].Name == "block" ? body.Take(0) : body);
        }
    }

    public class ParenthesisSelector : XElementSelector
    {
        protected override IEnumerable<XRange> Select(XElement e)
        {
            // Only the first paren child counts; an element without one gives no range.
            return XElementSelectorUtil.Range(e.Elements("paren").Take(1).SelectMany(XElementSelectorUtil.Inside));
        }
    }

    public class SwitchCaseSelector : XElementSelector
    {
        protected override IEnumerable<XRange> Select(XElement e)
        {
            // Only labels directly in this switch's block whose first child is case or default, so
            // jump labels are skipped. In switch (a) { case 1: switch (b) { case 0: ... } default:
            // ; } each switch yields only its own labels, three in all.
            return e.Elements("block").Elements("label").Where(l => l.Elements().First().Value == "case" || l.Elements().First().Value == "default")
                .Select(l => new XRange { First = l, Second = l });
        }
    }

    // Splits a condition at its and/or operators; a term that is one paren group (after any not)
    // is split again inside, every other term is selected whole.
    public class AtomicBooleanTermSelector : IXElementRangeSelector
    {
        private readonly string and, or, not;

        public AtomicBooleanTermSelector() : this("&&", "||", "!") { }

        protected AtomicBooleanTermSelector(string and, string or, string not)
        {
            this.and = and;
            this.or = or;
            this.not = not;
        }

        public IEnumerable<XRange> Select(XRange range)
        {
            return Terms(XElementSelectorUtil.Elements(range));
        }

        private IEnumerable<XRange> Terms(IEnumerable<XElement> elements)
        {
            var term = new List<XElement>();
            // The null sentinel flushes the last term after the final element.
            foreach (var e in elements.Concat(new XElement[] { null }))
            {
                if (e != null && e.Value != and && e.Value != or)
                {
                    term.Add(e);
                    continue;
                }
                var rest = term.SkipWhile(t => t.Value == not).ToList();
                // For a > 0 && !(b || c): a > 0 is one term. In !(...) only the paren remains
                // after the skip, so b and c are split inside it, while the ! stays outside their
                // wraps. An empty term, as from a leading &&, gives no range.
                var terms = rest.Count == 1 && rest[0].Name == "paren" ? Terms(XElementSelectorUtil.Inside(rest[0])) : XElementSelectorUtil.Range(term);
                foreach (var t in terms.ToList())
                {
                    yield return t;
                }
                term.Clear();
            }
        }
    }
}

namespace CoverageFramework.Operator
{
    // Replaces a range of siblings by one element that holds the prefix, the range and the suffix;
    // {0} in either text stands for the id.
    public class RangeDecorator
    {
        private readonly string prefix, suffix;

        public RangeDecorator(string prefix, string suffix)
        {
            this.prefix = prefix;
            this.suffix = suffix;
        }

        public void Decorate(XRange range, int id)
        {
            var nodes = new List<XNode> { range.First };
            // Follows NextNode, so text nodes between elements move too; Second must be First or a
            // later sibling.
            while (nodes.Last() != range.Second)
            {
                nodes.Add(nodes.Last().NextNode);
            }
            // string.Format fills {0} with the id, so literal braces in prefix or suffix must be
            // doubled, as in BlockDecorator. The wrap is inserted before First is removed, so it
            // keeps First's place.
            var wrap = new XElement("wrap", string.Format(prefix, id));
            range.First.AddBeforeSelf(wrap);
            nodes.ForEach(n => n.Remove());
            wrap.Add(nodes, string.Format(suffix, id));
        }
    }

    public class BlockDecorator : RangeDecorator
    {
        public BlockDecorator() : base("{{ ", " }}") { }
    }

    public class TextGenerator
    {
        private readonly string format;

        public TextGenerator(string format)
        {
            this.format = format;
        }

        public string Generate(int id = 0)
        {
            return string.Format(format, id);
        }
    }
}

namespace CoverageFramework.Embedder
{
    public abstract class CoverageEmbedder
    {
        protected static XRange Root(XElement root)
        {
            return new XRange { First = root, Second = root };
        }

        // The next number is the point's id: its key in covInfo and the number in its probe.
        protected static int Add(Dictionary<string, CoverageInfomation> covInfo, Tagger tagger, XElement e, CoverageKind kind)
        {
            // Keys run 0, 1, 2, ... while this method is the only writer; one dictionary passed
            // for several files numbers all their points in one series.
            var id = covInfo.Count;
            covInfo[id.ToString()] = new CoverageInfomation { Tag = tagger.Tag(e), Kind = kind };
            return id;
        }
    }

    public class BlockEmbedder : CoverageEmbedder
    {
        public void Reform(XDocument cu, IXElementRangeSelector selector, RangeDecorator decorator)
        {
            // The id is always 0; it only matters to a decorator whose text holds {0}.
            foreach (var range in selector.Select(Root(cu.Root)).ToList())
            {
                decorator.Decorate(range, 0);
            }
        }
    }

    public class StatementCoverageEmbedder : CoverageEmbedder
    {
        public void Embed(XElement root, IXElementRangeSelector selector, TextGenerator generator, Tagger tagger, Dictionary<string, CoverageInfomation> covInfo)
        {
            foreach (var range in selector.Select(Root(root)).ToList())
            {
                // The probe is placed as a sibling just before the statement, so its text comes
                // first in the output.
                range.First.AddBeforeSelf(new XElement("probe", generator.Generate(Add(covInfo, tagger, range.First, CoverageKind.Statement))));
            }
        }
    }

    public class ConditionCoverageEmbedder : CoverageEmbedder
    {
        public void Embed(XElement root, IXElementRangeSelector selector, IXElementRangeSelector termSelector, RangeDecorator decorator, Tagger tagger, Dictionary<string, CoverageInfomation> covInfo)
        {
            // Every condition is split into terms, and each term is wrapped with its own id.
            foreach (var term in selector.Select(Root(root)).SelectMany(termSelector.Select).ToList())
            {
                decorator.Decorate(term, Add(covInfo, tagger, term.First, CoverageKind.Condition));
            }
        }
    }

    public class DecisionCoverageEmbedder : CoverageEmbedder
    {
        public void Embed(XElement root, IXElementRangeSelector selector, RangeDecorator decorator, Tagger tagger, Dictionary<string, CoverageInfomation> covInfo)
        {
            foreach (var range in selector.Select(Root(root)).ToList())
            {
                decorator.Decorate(range, Add(covInfo, tagger, range.First, CoverageKind.Decision));
            }
        }
    }

    public class SwitchCoverageEmbedder : CoverageEmbedder
    {
        public void Embed(XElement root, IXElementRangeSelector switchSelector, IXElementRangeSelector caseSelector, TextGenerator generator, Tagger tagger, Dictionary<string, CoverageInfomation> covInfo)
        {
            foreach (var label in switchSelector.Select(Root(root)).SelectMany(caseSelector.Select).ToList())
            {
                // The probe goes after the label's colon, so it runs once that case is entered.
                label.Second.AddAfterSelf(new XElement("probe", generator.Generate(Add(covInfo, tagger, label.First, CoverageKind.Switch))));
            }
        }
    }

    public class ImportEmbeder
    {
        public virtual void Embed(XElement root, TextGenerator generator)
        {
            // A text node as the first child comes before everything else in the output.
            root.AddFirst(generator.Generate());
        }
    }
}

namespace CoverageFramework.CodeGenerator
{
    public class SourceCodeGenerator
    {
        public string Generate(XDocument cu)
        {
            // Value joins all text in document order, including probes and wraps. This rebuilds
            // the source because tokens and hidden text cover the whole file.
            return cu.Root.Value;
        }
    }
}
