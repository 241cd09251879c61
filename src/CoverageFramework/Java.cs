/*
 * Sets up the C-style pipeline for Java. The parser is reused unchanged, probes call the static
 * CovMan methods after an import of covman.CovMan, and branch wraps pass the boolean itself with
 * no != 0. The import goes after any package declaration, because a package declaration must come
 * before imports.
 */
using System.Linq;
using System.Xml.Linq;
using CoverageFramework.Embedder;
using CoverageFramework.Operator;
using CoverageFramework.Operator.Selector;

namespace CoverageFramework.AstGenerator.Java
{
    public class AstGenerator : CStyleAstGenerator { }
}

namespace CoverageFramework.Operator.Selector.Java
{
    public class LackingBlockStatementSelectorForJava : LackingBlockStatementSelector { }
    public class IfSelectorForJava : IfSelector { }
    public class ParenthesisSelectorForJava : ParenthesisSelector { }
    public class AtomicBooleanTermSelectorForJava : AtomicBooleanTermSelector { }
    public class SwitchSelectorForJava : SwitchSelector { }
    public class SwitchCaseSelectorForJava : SwitchCaseSelector { }
}

namespace CoverageFramework.Operator.Decorator.Java
{
    public class BlockDecoratorForJava : BlockDecorator { }

    public class BranchCoverageDecoratorForJava : RangeDecorator
    {
        public BranchCoverageDecoratorForJava() : base("CovMan.branch({0}, ", ")") { }
    }
}

namespace CoverageFramework.Operator.Generator.Java
{
    public class StatementCoverageGeneratorForJava : TextGenerator
    {
        public StatementCoverageGeneratorForJava() : base("CovMan.statement({0}); ") { }
    }

    public class ImportGeneratorForJava : TextGenerator
    {
        public ImportGeneratorForJava() : base("import covman.CovMan;\n") { }
    }
}

namespace CoverageFramework.Embedder
{
    public class ImportEmbedderForJava : ImportEmbeder
    {
        public override void Embed(XElement root, TextGenerator generator)
        {
            // A package line is a top-level decl whose first child is package. The import goes
            // straight after that decl, so package p; is followed by import covman.CovMan; and
            // then the original line break.
            var package = root.Elements("decl").FirstOrDefault(d => d.Elements().First().Value == "package");
            if (package == null) base.Embed(root, generator);
            else package.AddAfterSelf(generator.Generate());
        }
    }
}

namespace CoverageFramework.CodeGenerator.Java
{
    public class SourceCodeGeneratorForJava : SourceCodeGenerator { }
}
