/*
 * Command-line and menu front end that manages the galrevio.service Windows service through sc.exe
 * and edits the HTTPS port in the settings file. With arguments it runs one command and returns
 * its exit code; with none it loops over a numbered menu. Service state is read afresh each time
 * by parsing sc query output, and each change runs sc with the needed verb. Settings are read and
 * written through AppSettings in the program's own directory, and a port change is only written to
 * that file.
 */
using System.Diagnostics;
using GarroVia;

namespace galrevio.manager;

internal class Program
{
    private static int Main(string[] args)
    {
        // Any argument switches to one-shot mode, and the chosen command's exit code becomes the
        // process exit code.
        if (args.Length > 0)
            return RunCommand(args);

        while (true)
        {
            Console.Clear();
            ShowStatus();
            Console.WriteLine();
            Console.WriteLine("Actions:");
            Console.WriteLine("1. Set HTTPS server port");
            Console.WriteLine("2. Install and start service");
            Console.WriteLine("3. Stop and delete service");
            Console.WriteLine("4. Restart service");
            Console.WriteLine("0. Exit");
            Console.WriteLine();
            Console.Write("Select action: ");

            var action = Console.ReadLine();
            Console.WriteLine();

            // Null means standard input has ended; without this check the loop would repeat
            // forever on empty reads.
            if (action == "0" || action is null)
                return 0;

            // Each handler prints its own messages and returns an exit code, which the menu
            // discards.
            _ = action switch
            {
                "1" => SetHttpPort(null),
                "2" => InstallAndStartService(),
                "3" => StopAndDeleteService(),
                "4" => RestartService(),
                _ => PrintUnknownAction()
            };

            Console.WriteLine();
            Console.WriteLine("Press Enter to continue...");
            Console.ReadLine();
        }
    }

    private static int RunCommand(string[] args)
    {
        // The command word is matched case-insensitively. set-port without a value prompts for
        // one, unknown words print usage with exit code 1, and arguments past the second are
        // ignored.
        return args[0].ToLowerInvariant() switch
        {
            "status" => ShowStatus(),
            "set-port" when args.Length > 1 => SetHttpPort(args[1]),
            "set-port" => SetHttpPort(null),
            "restart" => RestartService(),
            "install" => InstallAndStartService(),
            "uninstall" => StopAndDeleteService(),
            _ => PrintUsage()
        };
    }

    private static int ShowStatus()
    {
        // Constructing AppSettings loads the file, and it creates the file with defaults if it
        // does not exist yet.
        var settings = new AppSettings(AppContext.BaseDirectory);
        Console.WriteLine("-----------------------");
        Console.WriteLine("Curent status:");
        Console.WriteLine($"HTTPS port: {settings.portHttp}");
        Console.WriteLine("Service status: " + GetServiceStatus());
        Console.WriteLine("-----------------------");
        return 0;
    }

    private static int SetHttpPort(string? portText)
    {
        if (string.IsNullOrWhiteSpace(portText))
        {
            Console.Write("New HTTPS port: ");
            portText = Console.ReadLine();
        }

        // Non-numbers and values outside 1 to 65535, such as 0 or 70000, are rejected with exit
        // code 1 before anything is saved.
        if (!int.TryParse(portText, out var port) || port is < 1 or > 65535)
        {
            Console.WriteLine("Invalid port. Allowed range: 1..65535");
            return 1;
        }

        // The constructor loads the current file first and the initializer then replaces only the
        // port, so saving keeps every other loaded value.
        var settings = new AppSettings(AppContext.BaseDirectory) { portHttp = port };
        settings.SaveSettings();
        Console.WriteLine($"HTTPS port changed to {port}.");
        Console.WriteLine("Restart service to apply changes.");
        return 0;
    }

    private static int RestartService()
    {
        // Any sc query output without a known state counts as not installed, including query
        // errors.
        if (GetServiceStatus() == "Not installed")
        {
            Console.WriteLine("Service is not installed.");
            return 1;
        }

        // The stop result is ignored, and the pause gives the service time to stop; only the start
        // result is returned.
        RunSc("stop", "galrevio.service");
        Thread.Sleep(2000);
        return RunSc("start", "galrevio.service");
    }

    private static int InstallAndStartService()
    {
        var servicePath = Path.Combine(AppContext.BaseDirectory, "galrevio.service.exe");
        if (!File.Exists(servicePath))
        {
            Console.WriteLine("Service exe not found: " + servicePath);
            return 1;
        }

        // The service is created only when absent, so install on an installed service just starts
        // it. sc expects each name= option and its value as separate arguments, which ArgumentList
        // keeps apart.
        if (GetServiceStatus() == "Not installed")
        {
            var createResult = RunSc("create", "galrevio.service", "binPath=", servicePath, "DisplayName=", "GarroVia", "start=", "auto");
            if (createResult != 0) return createResult;
            // Setting the description is best effort, and its exit code is not checked.
            RunSc("description", "galrevio.service", "Galrevio background service");
        }

        // Status is queried again after a possible create so that a running service is not started
        // twice.
        if (GetServiceStatus() == "Running")
        {
            Console.WriteLine("Service is already running.");
            return 0;
        }

        return RunSc("start", "galrevio.service");
    }

    private static int StopAndDeleteService()
    {
        if (GetServiceStatus() == "Not installed")
        {
            Console.WriteLine("Service is not installed.");
            return 0;
        }

        // Uses the same stop-and-wait as a restart, then deletes; the delete result becomes the
        // command's result.
        RunSc("stop", "galrevio.service");
        Thread.Sleep(2000);
        return RunSc("delete", "galrevio.service");
    }

    private static string GetServiceStatus()
    {
        using var process = new Process();
        process.StartInfo.FileName = "sc.exe";
        process.StartInfo.UseShellExecute = false;
        process.StartInfo.RedirectStandardOutput = true;
        process.StartInfo.RedirectStandardError = true;
        process.StartInfo.ArgumentList.Add("query");
        process.StartInfo.ArgumentList.Add("galrevio.service");
        process.Start();
        var output = process.StandardOutput.ReadToEnd();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();

        // Both streams are combined and upper-cased so the state words match in either one. The
        // first match wins, and anything unmatched maps to Not installed, the exact string the
        // other methods test for.
        var text = (output + error).ToUpperInvariant();
        if (text.Contains("RUNNING")) return "Running";
        if (text.Contains("STOPPED")) return "Stopped";
        if (text.Contains("START_PENDING")) return "Start pending";
        if (text.Contains("STOP_PENDING")) return "Stop pending";
        if (text.Contains("PAUSED")) return "Paused";
        return "Not installed";
    }

    private static int RunSc(params string[] args)
    {
        using var process = new Process();
        process.StartInfo.FileName = "sc.exe";
        process.StartInfo.UseShellExecute = false;
        process.StartInfo.RedirectStandardOutput = true;
        process.StartInfo.RedirectStandardError = true;
        foreach (var arg in args)
            process.StartInfo.ArgumentList.Add(arg);

        process.Start();
        // Output is read to the end before waiting, then echoed so the user sees sc's own
        // messages.
        Console.Write(process.StandardOutput.ReadToEnd());
        Console.Error.Write(process.StandardError.ReadToEnd());
        process.WaitForExit();
        // sc's exit code is passed straight back as the command result, with 0 meaning success.
        return process.ExitCode;
    }

    private static int PrintUsage()
    {
        Console.WriteLine("Usage:");
        Console.WriteLine("  galrevio.manager.exe status");
        Console.WriteLine("  galrevio.manager.exe set-port 8088");
        Console.WriteLine("  galrevio.manager.exe restart");
        Console.WriteLine("  galrevio.manager.exe install");
        Console.WriteLine("  galrevio.manager.exe uninstall");
        return 1;
    }

    private static int PrintUnknownAction()
    {
        Console.WriteLine("Unknown action.");
        return 1;
    }
}
