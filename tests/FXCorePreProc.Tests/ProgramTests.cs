/*
 * Runs the built preprocessor end to end and checks its exit code, standard output and the files
 * it writes. The constructor fills a new temporary folder. Run launches `dotnet` on
 * FXCorePreProc.dll with the given arguments in that folder and returns the exit code with the
 * captured standard output. Preprocess builds on Run by writing a one-line source and adding the
 * listing file to the output. The tests cover help, OS data, library dump, call expansion, verbose
 * tracing and error messages.
 */
namespace FXCorePreProc.Tests;

using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// Each test starts the built program as a child process in a temporary folder that holds a copy
// of examples/demo.fxl and examples/demo.fxc.
public class ProgramTests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder. The field
    /// initializer runs before the constructor body, so the folder exists before the copies are
    /// made.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("fxcpp").FullName;

    public ProgramTests()
    {
        foreach (string name in new[] { "demo.fxl", "demo.fxc" })
        {
            File.Copy(Path.Combine(AppContext.BaseDirectory, "examples", name), Path.Combine(dir, name));
        }
    }

    (int code, string output) Run(params string[] args)
    {
        // Only standard output is redirected, so every message the tests check, errors included,
        // must be written there.
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardOutput = true };
        // ArgumentList passes each entry as one argument, so a temporary path holding spaces still
        // reaches the program whole.
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "FXCorePreProc.dll"));
        foreach (string arg in args)
        {
            start.ArgumentList.Add(arg);
        }
        using Process process = Process.Start(start);
        // Output is read to the end before WaitForExit, so the child cannot block on a full pipe
        // while the test waits for it.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    // Preprocesses a one-file source against the demo library; the console output and the
    // listing are returned together, since some errors go only to the listing.
    (int code, string output) Preprocess(string source)
    {
        File.WriteAllText(Path.Combine(dir, "err.fxc"), source + "\n");
        // `-l` points library lookup at the temporary folder. The listing read next is err.fpl,
        // named after the source file.
        var (code, output) = Run("-l", dir, "err.fxc");
        return (code, output + File.ReadAllText(Path.Combine(dir, "err.fpl")));
    }

    [Fact]
    public void NoArgumentsPrintsHelpHint()
    {
        var (code, output) = Run();
        Assert.Equal(0, code);
        Assert.Contains("For help use:", output);
    }

    [Fact]
    public void HelpPrintsUsageAloneAndAfterAnotherArgument()
    {
        // The second set checks that `-H` in upper case is still honoured when it follows another
        // flag.
        foreach (string[] args in new[] { new[] { "-h" }, new[] { "-bloud", "-H" } })
        {
            var (code, output) = Run(args);
            Assert.Equal(0, code);
            Assert.Contains("Usage:", output);
            Assert.Contains("-d library_file.fxl", output);
        }
    }

    [Fact]
    public void OsDataPrintsOsInformationAndCpu()
    {
        var (code, output) = Run("-osdata");
        Assert.Equal(0, code);
        Assert.Contains("Current OS Information", output);
        Assert.Contains("CPU: ", output);
    }

    [Fact]
    public void DumpPrintsLibraryAndRejectsWrongOrMissingFile()
    {
        var (code, output) = Run("-d", "demo.fxl");
        Assert.Equal(0, code);
        Assert.Contains("Library name: demo", output);
        Assert.Contains("Library description: Small subroutines", output);
        Assert.Contains("Subroutine name: echo", output);
        Assert.Contains("Subroutine name: clear", output);
        Assert.Contains("Parameter name: size\nParameter type: constant\nParameter description: Delay buffer length", output);

        // Comparing whole tuples means the message must be the only line printed.
        Assert.Equal((1, "ERROR: Library file name does not have proper extension\n"), Run("-d", "demo.fxc"));
        Assert.Equal((1, "ERROR: Library does not existnone.fxl\n"), Run("-d", "none.fxl"));
    }

    [Fact]
    public void PreprocessExpandsEachCallWithItsLineNumber()
    {
        // A successful run prints nothing to standard output.
        var (code, output) = Run("-l", dir, "demo.fxc");
        Assert.Equal(0, code);
        Assert.Equal("", output);

        // The lines prove that plain source lines are copied as written. Each call is first echoed
        // as a comment, then expanded in upper case with the argument text put into expressions
        // unchanged, as in BUF_3+512/2. Labels take the call's line number: BUF_3 and SKIP_3 for
        // the first call, BUF_4 for the next.
        string[] fxo = File.ReadAllLines(Path.Combine(dir, "demo.fxo"));
        Assert.Equal("cpy_cs r0, in0", fxo[1]);
        Assert.Equal("// @demo.echo(r0, 512, r1)", fxo[2]);
        Assert.StartsWith(".MEM BUF_3 512 ", fxo[3]);
        Assert.StartsWith("WRDEL BUF_3 , R0 ", fxo[4]);
        Assert.StartsWith("JZ R0 , SKIP_3 ", fxo[5]);
        Assert.StartsWith("RDDEL ACC32 , BUF_3+512/2 ", fxo[6]);
        Assert.Equal("SKIP_3: ", fxo[7]);
        Assert.StartsWith("WRDLD R3 , (512-1).L ", fxo[8]);
        Assert.StartsWith("CPY_CC R1 , ACC32 ", fxo[9]);
        Assert.Equal("// end inclusion library demo --  subroutine echo", fxo[10]);
        Assert.StartsWith(".MEM BUF_4 1024 ", fxo[13]);
        Assert.StartsWith("RDDEL ACC32 , BUF_4+1024/2 ", fxo[16]);
        Assert.Equal("SKIP_4: ", fxo[17]);
        Assert.Equal("// @demo.clear()", fxo[22]);
        Assert.StartsWith("XOR ACC32 , ACC32 ", fxo[23]);
        Assert.Equal("cpy_sc out0, r2", fxo[26]);

        string fpl = File.ReadAllText(Path.Combine(dir, "demo.fpl"));
        Assert.Contains("Expanding: @demo.echo(r0, 512, r1)\nMatching:\nSIG_IN : R0 : REGISTER\nSIZE : 512 : CONSTANT", fpl);
        Assert.Contains("Expanding: @demo.clear()\nMatching:\n", fpl);
    }

    [Fact]
    public void BloudPrintsParameterCountsAndTokens()
    {
        // `-bloud` adds trace lines for parameter matching and tokens without changing the exit
        // code.
        var (code, output) = Run("-bloud", "-l", dir, "demo.fxc");
        Assert.Equal(0, code);
        Assert.Contains("Calling parameter count: 3\nAdded parameter : SIG_IN", output);
        Assert.Contains("Function parameter count: 3", output);
        Assert.Contains("Calling parameter count: 0\nFunction parameter count: 0", output);
        Assert.Contains("Token: Variable SIZE", output);
    }

    [Fact]
    public void ErrorsAreReportedWithExitCodeOne()
    {
        // other.fxl keeps the inner name demo, so loading it by file name must fail the name
        // check.
        File.WriteAllText(Path.Combine(dir, "other.fxl"), File.ReadAllText(Path.Combine(dir, "demo.fxl")));

        var cases = new (string source, string message)[]
        {
            ("@none.clear()", "ERROR: Failed to find library: " + dir + "/none.fxl"),
            ("@demo.missing()", "ERROR: Failed to find subroutine missing in library demo"),
            ("@demo.echo(r0, 512)", "ERROR: Parameter counts do not match at line 1"),
            ("@demo.echo()", "ERROR: Parameter counts do not match at line 1"),
            ("@demo.echo(r0, 512, r1, r2)", "ERROR: Parameter counts do not match at line 1"),
            ("@demo.clear(r0)", "ERROR: Parameter counts do not match at line 1"),
            ("@other.clear()", "ERROR: Library name demo in other.fxl does not match file name"),
        };
        foreach (var (source, message) in cases)
        {
            var (code, output) = Preprocess(source);
            Assert.Equal(1, code);
            Assert.Contains(message, output);
        }

        // These fail on arguments or missing files, and the full output is compared through Run.
        Assert.Equal((1, "ERROR: Missing library path\n"), Run("-l"));
        Assert.Equal((1, "ERROR: Library path does not existnowhere\n"), Run("-l", "nowhere", "demo.fxc"));
        Assert.Equal((1, "ERROR: Invalid parameter: -x\n"), Run("-x", "demo.fxc"));
        Assert.Equal((1, "ERROR: File none.fxc does not exist\n"), Run("-l", dir, "none.fxc"));
    }
}
