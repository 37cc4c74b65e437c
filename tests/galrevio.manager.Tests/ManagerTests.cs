/*
 * Tests the manager end to end by copying its built output into a fresh temp folder, running it as
 * a separate dotnet process with piped input, and checking its exit code, console text and the
 * settings.xml it leaves there. The stubs folder goes first on PATH, so programs the manager
 * starts by name resolve to the stubs. SC_STATE_DIR points inside each install, so every install
 * keeps its own service state. Tests that install or restart the service must copy the stub
 * service exe in first.
 */
using System.Diagnostics;
using System.Xml.Linq;

namespace galrevio.manager.Tests;

public class ManagerTests
{
    /// <summary>
    /// Swaps the test project path inside the build output path for the manager's, so
    /// .../tests/galrevio.manager.Tests/bin/Debug/net8.0/ becomes
    /// .../src/galrevio/manager/bin/Debug/net8.0/; both projects must build into the same layout.
    /// </summary>
    private static readonly string ManagerDir = AppContext.BaseDirectory.Replace(
        Path.Combine("tests", "galrevio.manager.Tests"), Path.Combine("src", "galrevio", "manager"));
    /// <summary>
    /// BaseDirectory ends in a separator, so six ".." steps climb net8.0, Debug, bin, manager,
    /// galrevio and src, ending at the repository root's stubs folder.
    /// </summary>
    private static readonly string StubsDir = Path.GetFullPath(Path.Combine(ManagerDir, "../../../../../../stubs"));

    // A temporary copy of the manager's output folder, as a user's install would be.
    private static string NewInstall(bool withService = false)
    {
        // A new unique folder per call, so no two runs share settings.xml or service state.
        var dir = Directory.CreateTempSubdirectory("galrevio.manager.").FullName;
        // Only files named galrevio.manager.* are copied, so the install starts without any other
        // file from the build folder.
        foreach (var file in Directory.GetFiles(ManagerDir, "galrevio.manager.*"))
            File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
        if (withService)
            File.Copy(Path.Combine(StubsDir, "galrevio.service.exe"), Path.Combine(dir, "galrevio.service.exe"));
        return dir;
    }

    private static (int Code, string Output) Run(string dir, string input, params string[] args)
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        info.ArgumentList.Add(Path.Combine(dir, "galrevio.manager.dll"));
        foreach (var arg in args)
            info.ArgumentList.Add(arg);
        // Prepending keeps the rest of PATH usable while the stubs win any lookup by name.
        info.Environment["PATH"] = StubsDir + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
        info.Environment["SC_STATE_DIR"] = Path.Combine(dir, "sc");
        using var process = Process.Start(info)!;
        process.StandardInput.Write(input);
        // Closing input means a prompt reading past the given lines sees end of input instead of
        // waiting forever.
        process.StandardInput.Close();
        // Reading starts before the wait so a full output pipe cannot block the child while the
        // test waits.
        var output = process.StandardOutput.ReadToEndAsync();
        if (!process.WaitForExit(30000))
            process.Kill();
        return (process.ExitCode, output.Result);
    }

    private static XElement Settings(string dir) => XDocument.Load(Path.Combine(dir, "settings.xml")).Root!;

    [Fact]
    public void SetPortSavesValidPortsAndRejectsOthers()
    {
        var dir = NewInstall();
        var (code, output) = Run(dir, "", "set-port", "8443");
        Assert.Equal(0, code);
        Assert.Contains("HTTPS port changed to 8443.", output);
        Assert.Equal("8443", Settings(dir).Element("portHttp")!.Value);

        // Zero, a value above 65535 and a non-number must each exit with 1 and leave the saved
        // 8443 alone.
        foreach (var bad in new[] { "0", "70000", "abc" })
        {
            (code, output) = Run(dir, "", "set-port", bad);
            Assert.Equal(1, code);
            Assert.Contains("Allowed range: 1..65535", output);
            Assert.Equal("8443", Settings(dir).Element("portHttp")!.Value);
        }

        (code, output) = Run(dir, "9090\n", "set-port");
        // With no port argument, set-port prompts and takes the port from input.
        Assert.Equal(0, code);
        Assert.Contains("New HTTPS port: ", output);
        Assert.Equal("9090", Settings(dir).Element("portHttp")!.Value);
    }

    [Fact]
    public void SettingsKeepPasswordsReadOldNamesAndFallBackOnBadValues()
    {
        var dir = NewInstall();
        // The first status run writes defaults, which include a non-empty adminPassword.
        Run(dir, "", "status");
        var settings = Settings(dir);
        var password = settings.Element("adminPassword")!.Value;
        Assert.NotEmpty(password);
        // Rewrites the file with adminUser in place of adminLogin, an exchangeMode of 5 and a
        // non-numeric port.
        settings.Element("adminLogin")!.Remove();
        settings.Add(new XElement("adminUser", "operator"));
        settings.Element("exchangeMode")!.Value = "5";
        settings.Element("portHttp")!.Value = "abc";
        settings.Document!.Save(Path.Combine(dir, "settings.xml"));

        // The unreadable port is read as the default 8080.
        Assert.Contains("HTTPS port: 8080", Run(dir, "", "status").Output);
        Run(dir, "", "set-port", "8443");
        settings = Settings(dir);
        // After set-port saves, the password is unchanged, adminUser is moved to adminLogin and
        // exchangeMode falls back to 0.
        Assert.Equal(password, settings.Element("adminPassword")!.Value);
        Assert.Equal("operator", settings.Element("adminLogin")!.Value);
        Assert.Null(settings.Element("adminUser"));
        Assert.Equal("0", settings.Element("exchangeMode")!.Value);
    }

    [Fact]
    public void UnknownCommandPrintsUsage()
    {
        var (code, output) = Run(NewInstall(), "", "start-all");
        Assert.Equal(1, code);
        Assert.Contains("Usage:", output);
    }

    [Fact]
    public void StatusWritesDefaultsInFreshFolder()
    {
        var dir = NewInstall();
        var (code, output) = Run(dir, "", "status");
        Assert.Equal(0, code);
        Assert.Contains("HTTPS port: 8080", output);
        Assert.Contains("Service status: Not installed", output);
        Assert.Equal("8080", Settings(dir).Element("portHttp")!.Value);
    }

    [Fact]
    public void InstallNeedsServiceExeThenRegistersAndStartsIt()
    {
        var dir = NewInstall();
        var (code, output) = Run(dir, "", "install");
        Assert.Equal(1, code);
        Assert.Contains("Service exe not found", output);

        File.Copy(Path.Combine(StubsDir, "galrevio.service.exe"), Path.Combine(dir, "galrevio.service.exe"));
        Assert.Equal(0, Run(dir, "", "install").Code);
        Assert.Contains("Service status: Running", Run(dir, "", "status").Output);
        (code, output) = Run(dir, "", "install");
        // Installing a running service again is not an error.
        Assert.Equal(0, code);
        Assert.Contains("Service is already running.", output);
    }

    [Fact]
    public void RestartNeedsInstalledServiceThenStopsAndStartsIt()
    {
        var dir = NewInstall(withService: true);
        var (code, output) = Run(dir, "", "restart");
        Assert.Equal(1, code);
        Assert.Contains("Service is not installed.", output);

        Run(dir, "", "install");
        (code, output) = Run(dir, "", "restart");
        Assert.Equal(0, code);
        // This text comes from the stub's output, which the manager passes to the console.
        Assert.Contains("ControlService SUCCESS", output);
        Assert.Contains("Service status: Running", Run(dir, "", "status").Output);
    }

    [Fact]
    public void UninstallStopsAndDeletesService()
    {
        var dir = NewInstall(withService: true);
        Run(dir, "", "install");
        Assert.Equal(0, Run(dir, "", "uninstall").Code);
        Assert.Contains("Service status: Not installed", Run(dir, "", "status").Output);

        var (code, output) = Run(dir, "", "uninstall");
        // Uninstalling when nothing is installed still exits with 0.
        Assert.Equal(0, code);
        Assert.Contains("Service is not installed.", output);
    }

    [Fact]
    public void MenuGoesOnAfterUnknownActionAndSetsPort()
    {
        var dir = NewInstall();
        // Choice 7 is unknown, 1 leads to the port prompt answered with 9090, and 0 ends the menu;
        // a blank line follows each action.
        var (code, output) = Run(dir, "7\n\n1\n9090\n\n0\n");
        Assert.Equal(0, code);
        Assert.Contains("Unknown action.", output);
        Assert.Contains("HTTPS port changed to 9090.", output);
        Assert.Equal("9090", Settings(dir).Element("portHttp")!.Value);

        (code, output) = Run(dir, "7\n");
        Assert.Equal(0, code);
        Assert.Contains("Unknown action.", output);
    }
}
