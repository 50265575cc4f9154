/*
 * Runs the program with validation reporting switched on and checks the result and the report
 * files it writes under out/validation. Every run points the program at the Java installation and
 * at the validator folder. Later settings override the same keys, which lets single tests swap in
 * a scenario file or break a path. One test also calls the validation step in-process, to check
 * which report path it returns.
 */
using eInvoiceShuttle.Core;
using Xunit;
using static eInvoiceShuttle.Tests.TestSupport;

namespace eInvoiceShuttle.Tests;

/// <summary>Validation report through the Java validator (the stand-in under stubs/validator, built by .ci/run).</summary>
public class ValidationTests
{
    /// <summary>
    /// The validator folder is found relative to the test binaries, four levels up from the bin
    /// folder.
    /// </summary>
    private static readonly string ValidatorDir = Path.GetFullPath(Path.Combine(BinDir, "..", "..", "..", "..", "stubs", "validator"));
    /// <summary>
    /// Falls back to a common Linux Java path when JAVA_HOME is unset.
    /// </summary>
    private static readonly string JavaHome = Environment.GetEnvironmentVariable("JAVA_HOME") ?? "/usr/lib/jvm/default-java";
    private const string Validation = "--eInvoiceShuttle.Core:Validation:";

    /// <summary>
    /// The extra settings are appended after the defaults. For a repeated key the later
    /// command-line value wins, which the tests below rely on.
    /// </summary>
    private static (int, string) Validate(string dir, string invoiceId, params string[] settings) =>
        RunCli(dir, new[] { Connection + "FileName=" + Book, "--eInvoiceShuttle.Core:Filter:InvoiceId=" + invoiceId, "--eInvoiceShuttle.Cli:CreateValidationReport=true",
            Validation + "JavaHome=" + JavaHome, Validation + "ValidatorPath=" + ValidatorDir }.Concat(settings).ToArray());

    [Fact]
    public void GeneratedXRechnung_IsAcceptedAndReported()
    {
        var dir = NewDir();
        var (exitCode, output) = Validate(dir, "000001");
        Assert.True(exitCode == 0, output);
        // The report is named after the invoice and lies in the validation folder under out.
        Assert.Contains("valid=\"true\"", File.ReadAllText(Path.Combine(dir, "out", "validation", "000001-report.xml")));
        Assert.False(File.Exists(Path.Combine(dir, "out", "000001.xml"))); // the XML was only made for the validation

        // the report paths returned name the files in the results folder, also when the XML lies elsewhere
        Assert.Equal(0, RunCli(dir, Connection + "FileName=" + Book, "--eInvoiceShuttle.Core:Filter:InvoiceId=000001", "--eInvoiceShuttle.Cli:CreateXRechnung=true").ExitCode);
        // The configuration is built in-process with the same Java and validator settings as the
        // runs.
        var startup = new Startup(new[] { Connection + "FileName=" + Book, Validation + "JavaHome=" + JavaHome, Validation + "ValidatorPath=" + ValidatorDir });
        using var repository = OpenRepository();
        // The XML path and the report folder are given explicitly, and the results must point into
        // that folder.
        var results = Core.Validate.DoValidate(startup.Logger, startup.Configuration, repository.GetInvoice("000001"),
            Path.Combine(dir, "out", "000001.xml"), Path.Combine(dir, "reports"), Core.Validate.ValidateOptions.XRechnung);
        Assert.Equal(Path.Combine(dir, "reports", "000001-report.xml"), results.ReportXml);
        Assert.True(File.Exists(results.ReportXml));
    }

    [Fact]
    public void XRechnungLackingAListedField_IsRejected()
    {
        var dir = NewDir();
        var scenario = Path.Combine(dir, "delivery.txt");
        // Each scenario line pairs an XPath with a label. This one requires a delivery date
        // element.
        File.WriteAllText(scenario, "//ram:ActualDeliverySupplyChainEvent | Delivery date (BT-72)\n");
        // Invoice 000002 must fail against this added rule, so the run ends with exit code 1 and
        // the report records a failed rule.
        var (exitCode, output) = Validate(dir, "000002", Validation + "ValidatorScenarioFile=" + scenario);
        Assert.Equal(1, exitCode);
        Assert.Contains("Nr:000002: Validation failed! Check report.", output);
        Assert.Contains("<rule status=\"failed\"", File.ReadAllText(Path.Combine(dir, "out", "validation", "000002-report.xml")));
    }

    [Fact]
    public void MissingJavaOrValidator_IsReported()
    {
        var dir = NewDir();
        var (exitCode, output) = Validate(dir, "000001", Validation + "JavaHome=" + dir);
        Assert.Equal(1, exitCode);
        // The Java executable is looked for at bin/java under the configured JavaHome, and the
        // message names that full path.
        Assert.Contains($"not found at path: {dir}/bin/java", output);

        (exitCode, output) = Validate(dir, "000001", Validation + "ValidatorPath=" + Path.Combine(dir, "none"));
        Assert.Equal(1, exitCode);
        Assert.Contains("Validator folder not found", output);
    }
}
