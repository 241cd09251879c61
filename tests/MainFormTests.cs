/*
 * Drives MainForm end to end. Each test writes sources to a fresh temp folder, sets the language
 * and output folder through the form's private fields, and calls its private drop handler by
 * reflection. It then checks the instrumented text, builds and runs both versions with gcc, javac
 * or python3, and compares their output and the recorded coverage. Parallel runs are disabled, and
 * Open sets the process-wide current directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using CoverageFramework.Model;
using CoverageTool;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class MainFormTests
{
    private static MainForm Open()
    {
        // Relative paths such as codes/covman/CovMan.java resolve from here, and the form shows
        // this folder as the default output.
        Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
        var form = new MainForm();
        form.Show();
        return form;
    }

    private static T Field<T>(MainForm form, string name)
    {
        // Reads a private instance field by name, so renaming a control breaks these tests only at
        // run time.
        return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
    }

    private static string NewDir()
    {
        // Each call makes a folder with a new GUID name, so runs do not share files.
        return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
    }

    private static string Read(string dir, string name)
    {
        return File.ReadAllText(Path.Combine(dir, name));
    }

    private static string Write(string dir, string path, string text)
    {
        var full = Path.Combine(dir, path);
        // Creates parent folders first, so names like lib/sub/u.c work.
        Directory.CreateDirectory(Path.GetDirectoryName(full));
        File.WriteAllText(full, text);
        return full;
    }

    // Drops the paths onto the big box with the language chosen, as a user would; returns the output folder.
    private static string Drop(string language, params string[] paths)
    {
        var output = NewDir();
        using (var form = Open())
        {
            Field<ComboBox>(form, "cmbLanguage").SelectedItem = language;
            Field<TextBox>(form, "txtOutput").Text = output;
            // The handler gets a null sender and the paths as FileDrop data.
            var drop = new DragEventArgs(new DataObject(DataFormats.FileDrop, paths), 0, 0, 0, DragDropEffects.All, DragDropEffects.All);
            typeof(MainForm).GetMethod("textBox1_DragDrop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { null, drop });
            Assert.Equal("埋め込み完了", Field<TextBox>(form, "textBox1").Text);
        }
        return output;
    }

    private static string Run(string dir, string command, string args)
    {
        var start = new ProcessStartInfo(command, args) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using (var p = Process.Start(start))
        {
            // stdout is read asynchronously while stderr is read to its end, so a child cannot
            // stall on a full pipe; a nonzero exit fails with stderr as the message.
            var output = p.StandardOutput.ReadToEndAsync();
            var error = p.StandardError.ReadToEnd();
            p.WaitForExit();
            Assert.True(p.ExitCode == 0, error);
            return output.Result;
        }
    }

    private static Dictionary<string, CoverageInfomation> Info(string output)
    {
        using (var stream = File.OpenRead(Path.Combine(output, "coverageinfo")))
        {
            // coverageinfo holds the id-to-point dictionary, written with BinaryFormatter.
            return (Dictionary<string, CoverageInfomation>)new BinaryFormatter().Deserialize(stream);
        }
    }

    // coverageinfo has one entry for each probe in the files, tagged with its file; each line of
    // coverageresult names one, a branch with its truth value; every kind that the language has ran.
    private static void CheckCoverage(string output, string runDir, int kinds, params string[] files)
    {
        var info = Info(output);
        // Counts calls such as covman_branch(, CovMan.statement( and covman.statement( in each
        // instrumented file, ignoring case; the total must equal the number of entries.
        Assert.Equal(files.Sum(f => Regex.Matches(Read(output, f), @"(?i)covman[._](statement|branch)\(").Count), info.Count);
        Assert.All(info.Values, i => Assert.Contains(i.Tag.Split(':')[0], files));
        // Each result line is an id, followed by " 0" or " 1" for a branch, such as 4 1.
        var ran = File.ReadAllLines(Path.Combine(runDir, "coverageresult")).Select(l => Regex.Match(l, @"^(\d+)( [01])?$")).ToList();
        // Condition and decision lines must carry a truth value, and other lines must not.
        Assert.All(ran, m => Assert.Equal(info[m.Groups[1].Value].Kind == CoverageKind.Condition || info[m.Groups[1].Value].Kind == CoverageKind.Decision, m.Groups[2].Success));
        // kinds is the number of distinct kinds seen in the run: 4 in the C and Java tests, 3 in
        // the Python one.
        Assert.Equal(kinds, ran.Select(m => info[m.Groups[1].Value].Kind).Distinct().Count());
    }

    [Fact]
    public void StartShowsJavaAndCurrentFolder()
    {
        using (var form = Open())
        {
            Assert.Equal("Java", Field<ComboBox>(form, "cmbLanguage").Text);
            Assert.Equal(Directory.GetCurrentDirectory(), Field<TextBox>(form, "txtOutput").Text);
        }
    }

    [Fact]
    public void DroppedCFileAndFolderBuildAndRunAsBeforeLeavingSiblings()
    {
        var src = NewDir();
        // Covers preprocessor lines, comments, initializer braces, a struct body, a struct in a
        // parameter list, a dangling else, bodies without braces, do-while and switch.
        var main = Write(src, "main.c", @"#include <stdio.h>
#define LIMIT 20 /* lower bound */
// a global table
static int table[] = {1, 2, 3, 4};
struct point { int x, y; };
int twice(int); int thrice(int);

static int classify(const struct point *p)
{
    if (p && p->x > 0 && !(p->y < 0 || p->x == p->y)) return 1;
    else if (!p) return -1;
    else return 0;
}

static int pick(int a, int b)
{
    if (a) if (b) return 1; else return 2;
    return 3;
}

int main(void)
{
    struct point pts[] = {{1, 2}, {2, 2}, {-1, 0}};
    int i = 0, sum = 0;
    while (i < 3) sum += classify(&pts[i++]);
    for (i = 0; i < 4; i++)
        if (table[i] % 2 == 0) sum += twice(table[i]); else sum += thrice(table[i]);
    do sum--; while (sum > LIMIT);
    switch (sum) {
    case 1: printf(""one\n""); break;
    default: printf(""other %d\n"", sum);
    }
    printf(""%d %d %d %d\n"", sum, classify(NULL), pick(1, 0), pick(0, 1));
    return 0;
}
");
        Write(src, "lib/sub/u.c", "int twice(int x) { if (x < 0) return 0; return x * 2; }\n");
        Write(src, "lib/sub/v.c", "int thrice(int x) { return x * 3; }\n");
        Write(src, "other/y.c", "int y;\n");
        // Drops main.c alone plus the lib folder. other/y.c is not dropped and must not appear in
        // the output, while lib/sub keeps its folders.
        var output = Drop("C", main, Path.Combine(src, "lib"));

        var files = new[] { "main.c", "lib/sub/u.c", "lib/sub/v.c" };
        Assert.False(Directory.Exists(Path.Combine(output, "other")));
        // Both builds must print the same. The instrumented one compiles with covman.c from the
        // output folder under -Wall -Werror.
        Run(src, "gcc", "-o prog " + string.Join(" ", files));
        Run(output, "gcc", "-Wall -Werror -o prog covman.c " + string.Join(" ", files));
        Assert.Equal(Run(src, src + "/prog", ""), Run(output, output + "/prog", ""));
        CheckCoverage(output, output, 4, files);
    }

    [Fact]
    public void DroppedJavaFolderBuildsAndRunsAsBefore()
    {
        var src = NewDir();
        // Covers an anonymous class in a field initializer, enum and nested class bodies,
        // this(...) and super(...) calls, a jump label, a for-each colon and try, catch and
        // finally.
        Write(src, "app/Main.java", @"package app;

import java.util.*;
import app.util.Helper;

public class Main extends Base {
    static final int[] DATA = {3, 1, 4, 1, 5};
    final Runnable hello = new Runnable() { @Override public void run() { System.out.println(""hi""); } };
    enum Color { RED, GREEN }
    static class Pair { int b; Pair(int b) { this.b = b; } }
    Main(int n) { super(n + 1); }
    Main() { this(2); }

    static String grade(int v, boolean strict) {
        if (v > 3 && (!strict || v % 2 == 1)) return ""high"";
        else if (v == 1 || (v == 3 && !strict)) return ""one"";
        else return ""low"";
    }

    public static void main(String[] args) {
        List<String> out = new ArrayList<>();
        new Main().hello.run();
        for (int v : DATA) out.add(grade(v, v > 3));
        int i = 0;
        while (i < DATA.length) i += 2;
        do i--; while (i > 3);
        outer:
        for (int a = 0; a < 3; a++)
            for (int b = 0; b < 3; b++)
                if (a * b == 2) break outer;
        switch (Color.values()[i % 2]) {
            case RED: out.add(""red""); break;
            default: out.add(""green"");
        }
        try { out.add("""" + DATA[i * 10]); } catch (RuntimeException e) { out.add(""caught""); } finally { out.add(Helper.twice(i) + "" "" + new Pair(2).b + new Main().base); }
        System.out.println(out);
    }
}

class Base { final int base; Base(int base) { this.base = base; } }
");
        Write(src, "app/util/Helper.java", "package app.util;\npublic class Helper { public static int twice(int x) { if (x < 0) return 0; return x * 2; } }\n");
        var output = Drop("Java", Path.Combine(src, "app"));

        var files = new[] { "app/Main.java", "app/util/Helper.java" };
        Run(src, "javac", "-d classes " + string.Join(" ", files));
        Run(output, "javac", "-d classes " + string.Join(" ", files) + " " + Path.GetFullPath("codes/covman/CovMan.java"));
        Assert.Equal(Run(src, "java", "-cp classes app.Main"), Run(output, "java", "-cp classes app.Main"));
        CheckCoverage(output, output, 4, files);
    }

    [Fact]
    public void DroppedPythonFolderRunsAsBefore()
    {
        var src = NewDir();
        // Covers a docstring, a decorator, methods, semicolons, a bracketed condition across
        // lines, a backslash continuation, a triple-quoted string and inline suites.
        Write(src, "py/main.py", @"# -*- coding: utf-8 -*-
""""""Module docstring.""""""
import mod


def trace(f):
    return f


class Shape(object):
    def __init__(self, w, h):
        self.w = w; self.h = h

    @trace
    def kind(self, strict):
        if self.w == self.h and not (strict or self.w < 0):
            return 'square'
        elif (self.w > self.h or
              self.h == 0):
            return 'wide'
        else:
            return 'tall'


total = 1 + \
    2
text = '''several
lines'''
shapes = [Shape(2, 2), Shape(3, 1),
          Shape(1, 4)]
i = 0
while i < len(shapes): i += 1
for s in shapes:
    if s.w > 2: total += s.w
try:
    print(shapes[10])
except IndexError:
    print('missing')
print(mod.double(total), text.split('\n'), [s.kind(False) for s in shapes])
");
        Write(src, "py/mod.py", "def double(x):\n    if x < 0 or x > 100:\n        return 0\n    return 2 * x\n");
        var output = Drop("Python", Path.Combine(src, "py"));

        // The script runs inside output/py, so coverageresult is read from there.
        var run = Path.Combine(output, "py");
        Assert.Equal(Run(Path.Combine(src, "py"), "python3", "main.py"), Run(run, "python3", "main.py"));
        CheckCoverage(output, run, 3, "py/main.py", "py/mod.py");
    }

    // Writes one file per source, drops them all and returns the output folder. Each test drops a
    // bad file too: unbalanced input must neither hang nor throw.
    private static string DropSources(string language, params string[] namesAndTexts)
    {
        var src = NewDir();
        var paths = new List<string>();
        // Names and texts alternate: a name at each even index, its text right after it.
        for (var i = 0; i < namesAndTexts.Length; i += 2) paths.Add(Write(src, namesAndTexts[i], namesAndTexts[i + 1]));
        return Drop(language, paths.ToArray());
    }

    [Fact]
    public void CGetsBracesSplitTermsAndOwnSwitchLabels()
    {
        var output = DropSources("C", "f.c", "extern int x;\nvoid f(int a, int b, int c) { if (a > 0 && !(b || c)) x = 1; }\n",
            "g.c", "int g(int a, int b) { switch (a) { case 1: switch (b) { case 0: b = 9; } default: ; } return b; }\n",
            "bad.c", "} int f( { if (a && (b) x = [1;\n#if");

        // Statement probe 0 comes first, then the terms a > 0, b and c as 1 to 3, then the whole
        // decision as 4; the if body gains braces because it had none.
        Assert.Equal("#include \"covman.h\"\nextern int x;\nvoid f(int a, int b, int c) { if (covman_branch(4, (covman_branch(1, (a > 0) != 0) && !(covman_branch(2, (b) != 0) || covman_branch(3, (c) != 0))) != 0)) { covman_statement(0); x = 1; } }\n",
            Read(output, "f.c"));
        Assert.Equal(3, Info(output).Values.Count(i => i.Kind == CoverageKind.Switch));
        File.WriteAllText(Path.Combine(output, "main.c"), "int x; void f(int, int, int);\nint main(void) { f(1, 0, 0); return !x; }\n");
        Run(output, "gcc", "-o prog main.c f.c covman.c");
        Run(output, output + "/prog", "");
        // f(1, 0, 0): a > 0 is true, b and c are false, !(b || c) makes decision 4 true, and the
        // body runs. Inner branches report before the wrap around them.
        Assert.Equal("1 1\n2 0\n3 0\n4 1\n0\n", Read(output, "coverageresult"));
    }

    [Fact]
    public void JavaLeavesConstructorCallsFirstAndImportsAfterPackage()
    {
        var output = DropSources("Java", "A.java", "package p;\nclass A { A() { this(1); } A(int x) { super(); } public static void main(String[] a) { if (a.length == 0) new A(); } }\n",
            "B.java", "class B { }\n", "bad.java", "class C { void f() { do if (a) else ; /* x");

        // this(1) and super() get no probe, and the import lands right after package p; ahead of
        // the original newline.
        Assert.Equal("package p;import covman.CovMan;\n\nclass A { A() { this(1); } A(int x) { super(); } public static void main(String[] a) { if (CovMan.branch(2, CovMan.branch(1, a.length == 0))) { CovMan.statement(0); new A(); } } }\n", Read(output, "A.java"));
        Assert.Equal("import covman.CovMan;\nclass B { }\n", Read(output, "B.java"));
        Run(output, "javac", "-d . A.java " + Path.GetFullPath("codes/covman/CovMan.java"));
        Run(output, "java", "p.A");
        // With no arguments, a.length == 0 is true for both the term and the decision, and
        // statement 0 runs.
        Assert.Equal("1 1\n2 1\n0\n", Read(output, "coverageresult"));
    }

    [Fact]
    public void PythonSplitsLogicalLinesInlineSuitesAndElif()
    {
        var output = DropSources("Python", "a.py", "x = 1; y = 2\nif x and not (y or x): z = 1\nelif (x +\n      y): z = 2\n", "bad.py", "if (a:\n  x = '''\n");

        Assert.Equal("import covman\ncovman.statement(0); x = 1; covman.statement(1); y = 2\n"
            + "if covman.branch(8, covman.branch(4, x) and not (covman.branch(5, y) or covman.branch(6, x))): covman.statement(2); z = 1\n"
            + "elif covman.branch(9, (covman.branch(7, x +\n      y))): covman.statement(3); z = 2\n", Read(output, "a.py"));
        Run(output, "python3", "a.py");
        // With x = 1 and y = 2, term x is true and y is true, so or skips the last x and decision
        // 8 is false. The elif term x + y is 3, so it is true, decision 9 is true, and of the two
        // suites only statement 3 runs.
        Assert.Equal("0\n1\n4 1\n5 1\n8 0\n7 1\n9 1\n3\n", Read(output, "coverageresult"));
    }
}
