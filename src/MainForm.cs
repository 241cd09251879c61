/*
 * A Windows Forms window that takes dropped source files or folders, rewrites each matching file
 * with coverage probes for the language chosen in the combo box, and writes the results under the
 * output path. On a drop, textBox1_DragDrop turns each path into CodePath items through
 * EnumerateFiles. It then hands them to GenerateC, GenerateJava or GeneratePython. Each generator
 * parses a file into an XML tree, cleans and numbers it, embeds statement, condition and decision
 * probes (plus switch probes for C and Java), and writes the regenerated source to the same
 * relative path. One dictionary collects coverage data for every file in the drop and is
 * serialized to a "coverageinfo" file at the end. All of this runs synchronously on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using CoverageFramework;
using CoverageFramework.AstGenerator;
using CoverageFramework.AstGenerator.Java;
using CoverageFramework.AstGenerator.Python2;
using CoverageFramework.AstGenerator.C;
using CoverageFramework.Etc;
using CoverageFramework.Embedder;
using CoverageFramework.Model;
using CoverageFramework.Operator.Decorator.C;
using CoverageFramework.Operator.Decorator.Java;
using CoverageFramework.Operator.Decorator.Python;
using CoverageFramework.Operator.Generator.C;
using CoverageFramework.Operator.Generator.Java;
using CoverageFramework.Operator.Generator.Python;
using CoverageFramework.Operator.Selector.C;
using CoverageFramework.Operator.Selector.Java;
using CoverageFramework.Operator.Selector.Python;
using CoverageFramework.CodeGenerator.C;
using CoverageFramework.CodeGenerator.Java;
using CoverageFramework.Operator.Selector;
using CoverageFramework.Utility.Pair;
using CoverageFramework.CodeGenerator;
using CoverageFramework.CodeGenerator.Python;

namespace CoverageTool
{
    /// <summary>
    /// The form's controls are cmbLanguage (target language), txtOutput (output directory),
    /// textBox1 (drop target and status) and progressBar1, which only GenerateJava updates.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Holds designer-created components so Dispose can release them; it stays null unless the
        /// designer adds any.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Disposes designer components only when called with disposing true, then lets the base
        /// Form release its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows フォーム デザイナで生成されたコード

        /// <summary>
        /// デザイナ サポートに必要なメソッドです。このメソッドの内容を
        /// コード エディタで変更しないでください。
        /// </summary>
        private void InitializeComponent()
        {
            this.cmbLanguage = new System.Windows.Forms.ComboBox();
            this.txtOutput = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.textBox1 = new System.Windows.Forms.TextBox();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.SuspendLayout();
            // 
            // cmbLanguage
            // 
            this.cmbLanguage.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbLanguage.FormattingEnabled = true;
            this.cmbLanguage.Items.AddRange(new object[] {
            "Java",
            "Python",
            "C"});
            this.cmbLanguage.Location = new System.Drawing.Point(64, 8);
            this.cmbLanguage.Name = "cmbLanguage";
            this.cmbLanguage.Size = new System.Drawing.Size(272, 20);
            this.cmbLanguage.TabIndex = 0;
            // 
            // txtOutput
            // 
            this.txtOutput.Location = new System.Drawing.Point(64, 40);
            this.txtOutput.Name = "txtOutput";
            this.txtOutput.Size = new System.Drawing.Size(272, 19);
            this.txtOutput.TabIndex = 3;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(8, 8);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(53, 12);
            this.label1.TabIndex = 4;
            this.label1.Text = "対象言語";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(8, 40);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(48, 12);
            this.label2.TabIndex = 5;
            this.label2.Text = "出力パス";
            // 
            // textBox1
            // 
            this.textBox1.AllowDrop = true;
            this.textBox1.Location = new System.Drawing.Point(8, 93);
            this.textBox1.Multiline = true;
            this.textBox1.Name = "textBox1";
            this.textBox1.ReadOnly = true;
            this.textBox1.Size = new System.Drawing.Size(328, 179);
            this.textBox1.TabIndex = 6;
            this.textBox1.Text = "ここにコードカバレッジを測定するソースコードもしくはディレクトリをドロップしてください";
            this.textBox1.TextChanged += new System.EventHandler(this.textBox1_TextChanged);
            this.textBox1.DragDrop += new System.Windows.Forms.DragEventHandler(this.textBox1_DragDrop);
            this.textBox1.DragEnter += new System.Windows.Forms.DragEventHandler(this.textBox1_DragEnter);
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(10, 64);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(326, 23);
            this.progressBar1.TabIndex = 7;
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(346, 281);
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.textBox1);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.txtOutput);
            this.Controls.Add(this.cmbLanguage);
            this.Name = "MainForm";
            this.Text = "MainForm";
            this.TopMost = true;
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.DragDrop += new System.Windows.Forms.DragEventHandler(this.MainForm_DragDrop);
            this.DragEnter += new System.Windows.Forms.DragEventHandler(this.MainForm_DragEnter);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        private ComboBox cmbLanguage;
        private TextBox txtOutput;
        private Label label1;
        private Label label2;
        private TextBox textBox1;
        private ProgressBar progressBar1;



        /// <summary>
        /// Builds the controls and wires the drag and load handlers through InitializeComponent.
        /// </summary>
        public MainForm()
        {
            InitializeComponent();
        }

        private void MainForm_DragDrop(object sender, DragEventArgs e)
        {
        }

        private void MainForm_DragEnter(object sender, DragEventArgs e)
        {
        }

        private void btnGo_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Creates every missing directory above a file path from the outermost down. It walks
        /// parents until it meets one that exists, pushing each missing one onto a stack. For
        /// C:\out\a\b\F.java with only C:\out present, it pushes b and then a, and the stack
        /// enumerates a before b, so each parent exists before its child is created.
        /// </summary>
        private static void CreateDirectory(string path)
        {
            var cp = new DirectoryInfo(Path.GetDirectoryName(path));
            var dis = new Stack<DirectoryInfo>();
            for (; cp != null && !cp.Exists; cp = cp.Parent)
            {
                dis.Push(cp);
            }
            foreach (var di in dis)
            {
                di.Create();
            }
        }

        /// <summary>
        /// Instruments C sources. The block reform and embedding steps change the parsed tree in
        /// place, and the tree is then turned back into source.
        /// </summary>
        private void GenerateC(IEnumerable<CodePath> codePathes, string outDirPath)
        {
            var astGenerator = new CoverageFramework.AstGenerator.C.AstGenerator();
            var astCleaner = new ASTCleaner();
            var blockEmbedder = new BlockEmbedder();
            var selectorForInsertBlockEmbed = new LackingBlockStatementSelectorForC();
            var blockDecoratorForC = new BlockDecoratorForC();
            var stmtCoverageGenerator = new StatementCoverageGeneratorForC();
            var branchCoverageDecoratorForC = new BranchCoverageDecoratorForC();
            // This one chained selector object is passed to both the condition and the decision
            // embedders, so both work from the same selector.
            var selector = CoverageFramework.Utility.XElementSelectorUtil.Chain(new IXElementRangeSelector[]{
                 new IfSelectorForC(), 
                 new ParenthesisSelectorForC()
            });
            var atomicBooleanTermSelector = new AtomicBooleanTermSelectorForC();
            var atomicStatementSelector = new AtomicStatementSelector();
            var switchSelector = new SwitchSelectorForC();
            var switchCaseSelector = new SwitchCaseSelectorForC();
            var stmtInsetor = new StatementCoverageEmbedder();
            var decisionInserter = new DecisionCoverageEmbedder();
            var condInserter = new ConditionCoverageEmbedder();
            var switchInserter = new SwitchCoverageEmbedder();
            var importGenerator = new ImportGeneratorForC();
            var importEmbleder = new ImportEmbeder();
            var srccodeGen = new CoverageFramework.CodeGenerator.C.SourceCodeGeneratorForC();
            // Shared by every file in this call and filled by each embedder with the tagger's
            // keys; it is written to disk once, after the loop.
            var covInfo = new Dictionary<string, CoverageFramework.Model.CoverageInfomation>();
            foreach (var codePath in codePathes)
            {
                var fi = new FileInfo(codePath.FullPath);

                // Parse, clean, then Reform with the lacking-block selector and block decorator;
                // this must happen before numbering so nodes added by Reform are also numbered.
                var cu = astGenerator.GenerateXml(fi.FullName);
                cu = astCleaner.Clean(cu);
                blockEmbedder.Reform(cu, selectorForInsertBlockEmbed, blockDecoratorForC);

                // A fresh numberer per file, run on the whole root before any embedder reads the
                // tree.
                var numberer = new XMLNodeNumberer();
                numberer.Number(cu.Root);

                // The tagger is built from the file's relative path, which ties its entries in
                // covInfo to that file.
                var tagger = new Tagger(codePath.AdditionalPath);

                // Embedding order is statement, condition, decision, switch, then imports; each
                // call receives the tree as already changed by the calls before it.
                stmtInsetor.Embed(cu.Root, atomicStatementSelector, stmtCoverageGenerator, tagger, covInfo);
                condInserter.Embed(cu.Root, selector, atomicBooleanTermSelector, branchCoverageDecoratorForC, tagger, covInfo);
                decisionInserter.Embed(cu.Root, selector, branchCoverageDecoratorForC, tagger, covInfo);
                switchInserter.Embed(cu.Root, switchSelector, switchCaseSelector, stmtCoverageGenerator, tagger, covInfo);
                importEmbleder.Embed(cu.Root, importGenerator);

                var srccode = srccodeGen.Generate(cu);

                // The output mirrors the input's relative path, for example proj\a\B.c becomes
                // outDir\proj\a\B.c, and its folders are created first.
                var outPath = Path.Combine(outDirPath, codePath.AdditionalPath);
                CreateDirectory(outPath);
                // Overwrites any existing file (append is false) and writes with the SJIS
                // encoding.
                using (var writer = new StreamWriter(outPath, false, Paraiba.Text.XEncoding.SJIS))
                {
                    writer.Write(srccode);
                }

                // The helper files are read from a "codes" folder relative to the process's
                // current directory and copied next to every output file, overwriting copies
                // already there. Any copy error is caught and ignored.
                try
                {
                    File.Copy(@"codes/covman.c", Path.Combine(Path.GetDirectoryName(outPath), "covman.c"), true);
                }
                catch (Exception) { }
                try
                {
                    File.Copy(@"codes/covman.h", Path.Combine(Path.GetDirectoryName(outPath), "covman.h"), true);
                }
                catch (Exception) { }

            }
            // FileMode.Create replaces an earlier coverageinfo in outDirPath, so only this drop's
            // data remains; BinaryFormatter writes the whole dictionary.
            using (var strm = new FileStream(Path.Combine(outDirPath, "coverageinfo"), FileMode.Create))
            {
                var bf = new BinaryFormatter();
                bf.Serialize(strm, covInfo);
            }
        }

        /// <summary>
        /// Runs the same pipeline as GenerateC with Java components, swaps in the Java import
        /// embedder, copies no helper files and advances the progress bar once per file.
        /// </summary>
        private void GenerateJava(IEnumerable<CodePath> codePathes, string outDirPath)
        {
            var astGenerator = new CoverageFramework.AstGenerator.Java.AstGenerator();
            var astCleaner = new ASTCleaner();
            var blockEmbedder = new BlockEmbedder();
            var selectorForInsertBlockEmbed = new LackingBlockStatementSelectorForJava();
            var blockDecoratorForJava = new BlockDecoratorForJava();
            var stmtCoverageGenerator = new StatementCoverageGeneratorForJava();
            var branchCoverageDecoratorForJava = new BranchCoverageDecoratorForJava();
            var selector = CoverageFramework.Utility.XElementSelectorUtil.Chain(new IXElementRangeSelector[]{ 
                new IfSelectorForJava(),
                new ParenthesisSelectorForJava()
            });
            var atomicBooleanTermSelector = new AtomicBooleanTermSelectorForJava();
            var atomicStatementSelector = new AtomicStatementSelector();
            var switchSelector = new SwitchSelectorForJava();
            var switchCaseSelector = new SwitchCaseSelectorForJava();
            var stmtInsetor = new StatementCoverageEmbedder();
            var decisionInserter = new DecisionCoverageEmbedder();
            var condInserter = new ConditionCoverageEmbedder();
            var switchInserter = new SwitchCoverageEmbedder();
            var importGenerator = new ImportGeneratorForJava();
            var importEmbleder = new ImportEmbedderForJava();
            var srccodeGen = new SourceCodeGeneratorForJava();
            var covInfo = new Dictionary<string, CoverageFramework.Model.CoverageInfomation>();
            // ToArray runs the enumeration once just to size the progress bar. The foreach below
            // enumerates codePathes again, so a lazy source such as the drop handler's SelectMany
            // scans the folders a second time.
            var codePathArray = codePathes.ToArray();
            // Maximum equals the file count, so after the last increment the bar reads full; an
            // empty input leaves it at 0 of 0.
            progressBar1.Maximum = codePathArray.Length;
            progressBar1.Value = 0;
            foreach (var codePath in codePathes)
            {
                var fi = new FileInfo(codePath.FullPath);

                var cu = astGenerator.GenerateXml(fi.FullName);
                cu = astCleaner.Clean(cu);
                blockEmbedder.Reform(cu, selectorForInsertBlockEmbed, blockDecoratorForJava);

                var numberer = new XMLNodeNumberer();
                numberer.Number(cu.Root);

                var tagger = new Tagger(codePath.AdditionalPath);

                stmtInsetor.Embed(cu.Root, atomicStatementSelector, stmtCoverageGenerator, tagger, covInfo);
                condInserter.Embed(cu.Root, selector, atomicBooleanTermSelector, branchCoverageDecoratorForJava, tagger, covInfo);
                decisionInserter.Embed(cu.Root, selector, branchCoverageDecoratorForJava, tagger, covInfo);
                switchInserter.Embed(cu.Root, switchSelector, switchCaseSelector, stmtCoverageGenerator, tagger, covInfo);
                importEmbleder.Embed(cu.Root, importGenerator);

                var srccode = srccodeGen.Generate(cu);

                var outPath = Path.Combine(outDirPath, codePath.AdditionalPath);
                CreateDirectory(outPath);
                using (var writer = new StreamWriter(outPath, false, Paraiba.Text.XEncoding.SJIS))
                {
                    writer.Write(srccode);
                }

                progressBar1.Value++;
            }
            using (var strm = new FileStream(Path.Combine(outDirPath, "coverageinfo"), FileMode.Create))
            {
                var bf = new BinaryFormatter();
                bf.Serialize(strm, covInfo);
            }
        }

        /// <summary>
        /// Runs the Python pipeline. It has no block reform and no switch embedding; one selector
        /// for if-conditions feeds both the condition and the decision embedders.
        /// </summary>
        private void GeneratePython(IEnumerable<CodePath> codePathes, string outDirPath)
        {
            var astGenerator = new CoverageFramework.AstGenerator.Python2.AstGenerator();
            var astCleaner = new ASTCleaner();
            var sgenerator = new StatementCoverageGeneratorForPython();
            var inserterForPython = new BranchCoverageDecoratorForPython();
            var ifConditionSelector = new IfConditionExpressionSelectorForPython();
            var atomiSelector = new AtomicBooleanTermSelectorForPython();
            var stmSelector = new AtomicStatementSelectorForPython();
            var stmInserter = new StatementCoverageEmbedder();
            var condInserter = new ConditionCoverageEmbedder();
            var decInserter = new DecisionCoverageEmbedder();
            var srcgen = new SourceCodeGeneratorForPython();
            var importGenerator = new ImportGeneratorForPython();
            var importEmbleder = new ImportEmbeder();
            var covInfo = new Dictionary<string, CoverageFramework.Model.CoverageInfomation>();
            foreach (var codePath in codePathes)
            {
                var fi = new FileInfo(codePath.FullPath);

                var cu = astGenerator.GenerateXml(fi.FullName);
                cu = astCleaner.Clean(cu);

                var numberer = new XMLNodeNumberer();
                numberer.Number(cu.Root);

                var tagger = new Tagger(codePath.AdditionalPath);

                stmInserter.Embed(cu.Root, stmSelector, sgenerator, tagger, covInfo);
                condInserter.Embed(cu.Root, ifConditionSelector, atomiSelector, inserterForPython, tagger, covInfo);
                decInserter.Embed(cu.Root, ifConditionSelector, inserterForPython, tagger, covInfo);
                importEmbleder.Embed(cu.Root, importGenerator);


                var srccode = srcgen.Generate(cu);

                var outPath = Path.Combine(outDirPath, codePath.AdditionalPath);
                CreateDirectory(outPath);
                using (var writer = new StreamWriter(outPath, false, Paraiba.Text.XEncoding.SJIS))
                {
                    writer.Write(srccode);
                }

                try
                {
                    // This copy does not overwrite. If covman.py already exists in the target
                    // folder, the thrown exception is swallowed and the existing file is kept.
                    File.Copy(@"codes/covman.py", Path.Combine(Path.GetDirectoryName(outPath), "covman.py"));
                }
                catch (Exception) { }
            }

            using (var strm = new FileStream(Path.Combine(outDirPath, "coverageinfo"), FileMode.Create))
            {
                var bf = new BinaryFormatter();
                bf.Serialize(strm, covInfo);
            }

        }

        private void textBox1_TextChanged(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Shows the All effect for any dragged data; whether it holds file paths is checked only
        /// on drop.
        /// </summary>
        private void textBox1_DragEnter(object sender, DragEventArgs e)
        {
            e.Effect = DragDropEffects.All;

        }

        /// <summary>
        /// Enumerates dropped paths lazily with the extension for the chosen language, and runs the
        /// matching generator with the output path from txtOutput. The combo is a drop-down list
        /// filled with these three names and preset at load, so its text is one of the cases.
        /// Exceptions from generation are not caught here.
        /// </summary>
        private void textBox1_DragDrop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var paths = (string[])e.Data.GetData(DataFormats.FileDrop);
                switch (cmbLanguage.Text)
                {
                    case "C":
                         GenerateC(paths.SelectMany(path => this.EnumerateFiles(path, "*.c")), txtOutput.Text);
                         break;
                    case "Java":
                        GenerateJava(paths.SelectMany(path => this.EnumerateFiles(path, "*.java")), txtOutput.Text);
                        break;
                    case "Python":
                        GeneratePython(paths.SelectMany(path => this.EnumerateFiles(path, "*.py")), txtOutput.Text);
                        break;
                }
                // Status text set after a successful run; if a generator throws, this line is not
                // reached.
                textBox1.Text = "埋め込み完了";
            }
        }

        private IEnumerable<CodePath> EnumerateFiles(string path, string pattern)
        {
            // fPath is taken before path is reassigned, so the directory scan below starts from
            // the dropped folder itself.
            var fPath = Path.GetFullPath(path);
            // A dropped folder keeps its own name in AdditionalPath. Dropping C:\src\proj gives
            // base C:\src\, so C:\src\proj\a\B.java maps to proj\a\B.java.
            // A dropped drive root is its own base.
            if (Directory.Exists(path))
            {
                path = Directory.GetParent(fPath)?.FullName ?? fPath;
                // A trailing backslash on the base makes Substring also drop the separator, so
                // relative paths start with the folder name and not with a backslash.
                if (!path.EndsWith(@"\")) path += @"\";
                // Recurses into all subfolders; files that do not match the pattern are skipped.
                var files = Directory.GetFiles(fPath, pattern, SearchOption.AllDirectories);
                foreach (var f in files)
                {
                    var fFullPath = Path.GetFullPath(f);
                    yield return new CodePath() { 
                        FullPath = fFullPath, 
                        AdditionalPath = fFullPath.Substring(path.Length)
                    };
                }
            }
            else if(File.Exists(path))
            {
                // A single dropped file keeps only its file name, so its output lands directly in
                // the output directory. A path that is neither a file nor a folder yields nothing.
                yield return new CodePath() { 
                    FullPath = fPath, 
                    AdditionalPath = Path.GetFileName(path)
                };
            }
        }

        /// <summary>
        /// Defaults the output path to the process's current directory and selects index 0, "Java".
        /// </summary>
        private void MainForm_Load(object sender, EventArgs e)
        {
            txtOutput.Text = Directory.GetCurrentDirectory();
            cmbLanguage.SelectedIndex = 0;
        }
    }


}
