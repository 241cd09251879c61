/*
 * Sets up the shared C-style pipeline for C. The parser also treats preprocessor lines as hidden
 * text, probes call covman_statement and covman_branch after a covman.h include, and the remaining
 * classes keep the shared behaviour unchanged.
 */
using CoverageFramework.Operator;
using CoverageFramework.Operator.Selector;

namespace CoverageFramework.AstGenerator.C
{
    public class AstGenerator : CStyleAstGenerator
    {
        /// <summary>
        /// A # line and any backslash-continued lines after it become hidden text, never tokens.
        /// </summary>
        public AstGenerator() : base(@"|#(\\\r?\n|[^\n])*") { }
    }
}

namespace CoverageFramework.Operator.Selector.C
{
    public class LackingBlockStatementSelectorForC : LackingBlockStatementSelector { }
    public class IfSelectorForC : IfSelector { }
    public class ParenthesisSelectorForC : ParenthesisSelector { }
    public class AtomicBooleanTermSelectorForC : AtomicBooleanTermSelector { }
    public class SwitchSelectorForC : SwitchSelector { }
    public class SwitchCaseSelectorForC : SwitchCaseSelector { }
}

namespace CoverageFramework.Operator.Decorator.C
{
    public class BlockDecoratorForC : BlockDecorator { }

    public class BranchCoverageDecoratorForC : RangeDecorator
    {
        /// <summary>
        /// With id 1, a &gt; 0 becomes covman_branch(1, (a &gt; 0) != 0): the added parentheses
        /// keep precedence, and != 0 passes 0 or 1.
        /// </summary>
        public BranchCoverageDecoratorForC() : base("covman_branch({0}, (", ") != 0)") { }
    }
}

namespace CoverageFramework.Operator.Generator.C
{
    public class StatementCoverageGeneratorForC : TextGenerator
    {
        public StatementCoverageGeneratorForC() : base("covman_statement({0}); ") { }
    }

    public class ImportGeneratorForC : TextGenerator
    {
        public ImportGeneratorForC() : base("#include \"covman.h\"\n") { }
    }
}

namespace CoverageFramework.CodeGenerator.C
{
    public class SourceCodeGeneratorForC : SourceCodeGenerator { }
}
