/*
 * Instruments Python with its own line-based parser. Each logical line becomes a header element or
 * stmt elements placed directly under the root, with no nesting of suites. elif is parsed as if,
 * so the condition selector covers both. Probes call the imported covman module, and branch wraps
 * pass the value itself.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using CoverageFramework.Operator;
using CoverageFramework.Operator.Selector;
using XRange = CoverageFramework.Utility.Pair.Pair<System.Xml.Linq.XElement, System.Xml.Linq.XElement>;

namespace CoverageFramework.AstGenerator.Python2
{
    // A row of logical lines: a compound statement's header up to its colon, then simple
    // statements split at semicolons.
    public class AstGenerator : TokenParser
    {
        private static readonly string[] headers = { "if", "elif", "else", "while", "for", "try", "except", "finally", "with", "def", "class" };

        /// <summary>
        /// A backslash-newline is its own hidden piece, so Consume does not treat it as a line end.
        /// Strings take up to two prefix letters, and triple-quoted ones can span lines.
        /// </summary>
        public AstGenerator()
            : base(@"\\\r?\n|\s+|#[^\n]*", @"(?i:[rubf]{0,2})('''[\s\S]*?('''|\z)|""""""[\s\S]*?(""""""|\z)|'(\\[\s\S]|[^'\\\n])*'?|""(\\[\s\S]|[^""\\\n])*""?)")
        {
        }

        protected override void Parse(XElement root)
        {
            while (!Eof)
            {
                var end = false;
                // A decorator line goes straight into the root with no stmt element, so no probe
                // lands between it and its def.
                if (headers.Contains(Peek()))
                {
                    var header = Add(root, Peek() == "elif" ? "if" : Peek());
                    for (var colon = false; !Eof && !end && !colon; )
                    {
                        // Set before Item so the colon is consumed and then stops the header; the
                        // rest of the line, as in if x: z = 1, goes to the statement loop below.
                        colon = Peek() == ":";
                        end = Item(header);
                    }
                    Close(header);
                }
                else if (Peek() == "@")
                {
                    while (!Eof && !end) end = Item(root);
                }
                // Item returns the end flag of the last token it took, so a newline inside
                // brackets does not end a statement.
                while (!Eof && !end)
                {
                    if (Peek() == ";")
                    {
                        end = Consume(root);
                        continue;
                    }
                    var stmt = Add(root, "stmt");
                    while (!Eof && !end && Peek() != ";") end = Item(stmt);
                    Close(stmt);
                }
            }
        }
    }
}

namespace CoverageFramework.Operator.Selector.Python
{
    public class IfConditionExpressionSelectorForPython : IfSelector
    {
        protected override IEnumerable<XRange> Pick(XElement e)
        {
            // Everything after the keyword up to the colon; a colon inside brackets sits in a
            // group, not among the direct children.
            return Utility.XElementSelectorUtil.Range(e.Elements().Skip(1).TakeWhile(c => c.Value != ":"));
        }
    }

    public class AtomicBooleanTermSelectorForPython : AtomicBooleanTermSelector
    {
        public AtomicBooleanTermSelectorForPython() : base("and", "or", "not") { }
    }

    public class AtomicStatementSelectorForPython : ElementSelector
    {
        public AtomicStatementSelectorForPython() : base("stmt") { }
    }
}

namespace CoverageFramework.Operator.Decorator.Python
{
    public class BranchCoverageDecoratorForPython : RangeDecorator
    {
        public BranchCoverageDecoratorForPython() : base("covman.branch({0}, ", ")") { }
    }
}

namespace CoverageFramework.Operator.Generator.Python
{
    public class StatementCoverageGeneratorForPython : TextGenerator
    {
        public StatementCoverageGeneratorForPython() : base("covman.statement({0}); ") { }
    }

    public class ImportGeneratorForPython : TextGenerator
    {
        public ImportGeneratorForPython() : base("import covman\n") { }
    }
}

namespace CoverageFramework.CodeGenerator.Python
{
    public class SourceCodeGeneratorForPython : SourceCodeGenerator { }
}
