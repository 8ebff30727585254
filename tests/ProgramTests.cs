/*
 * Runs the built program end to end and checks what it shows, logs and stores. Start makes a
 * temporary folder that serves as both the working directory and, through MONO_REGISTRY_PATH, the
 * registry root. It can first write a stored WriteProtect value or make LocalMachine read-only. It
 * then runs mono under script, writes every key to its input at once and polls until the program
 * exits, the log reaches the requested line count or 90 seconds pass. It gathers the screen, log,
 * registry file and exit code into a Run and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>
/// Each test starts the built program under mono in a pseudo-terminal, in a fresh folder that is
/// both its working directory and its registry, and types all its keys up front.
/// </summary>
public class ProgramTests
{
    // Four keys pass the banner and the three guidance pages.
    private const string PastGuidance = "abcd";

    /// <summary>
    /// Climbs four folders from the test output to the program's Debug net48 build, so that build
    /// must exist before the tests run.
    /// </summary>
    private static readonly string Exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../src/bin/Debug/net48/UsbWriteBlocker.exe"));

    private sealed class Run
    {
        /// <summary>
        /// Empty strings mean no log or no registry file, so tests can search them without null
        /// checks.
        /// </summary>
        public string Screen = "", Log = "", Registry = "";
        /// <summary>
        /// Stays null when the program created no log file.
        /// </summary>
        public string? LogName;
        public int ExitCode;
    }

    /// <summary>
    /// Runs the program with the keys typed ahead. With logLines set, the run is ended once the log
    /// holds that many lines; otherwise it must end by itself. Without administrator rights the
    /// registry's LocalMachine folder is read-only, as Mono's own is to a user, and root runs with
    /// its capabilities dropped.
    /// </summary>
    private static Run Start(string keys, int logLines = 0, string? storedWriteProtect = null, bool administrator = true)
    {
        var dir = Directory.CreateTempSubdirectory("usbwb").FullName;
        // Owner may only read and list, so the program cannot create keys under LocalMachine and
        // every enable or disable fails.
        if (!administrator) File.SetUnixFileMode(Directory.CreateDirectory(Path.Combine(dir, "LocalMachine")).FullName, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        var policies = Path.Combine(dir, "LocalMachine/system/currentcontrolset/control/storagedevicepolicies");
        if (storedWriteProtect != null)
        {
            Directory.CreateDirectory(policies);
            // Stored with type string, so a test can give a value that is not a number, such as
            // "yes".
            File.WriteAllText(Path.Combine(policies, "values.xml"), "<values><value name=\"WriteProtect\" type=\"string\">" + storedWriteProtect + "</value></values>");
        }
        // script runs mono in a pseudo-terminal: -q drops its own messages, -e passes on the
        // child's exit code, -c gives the command, and /dev/null discards the typescript.
        var command = new[] { "script", "-qec", "mono \"" + Exe + "\"", "/dev/null" };
        // File modes do not bind root, so setpriv first empties the capability bounding set and
        // the read-only folder then holds.
        if (!administrator && Environment.IsPrivilegedProcess) command = new[] { "setpriv", "--bounding-set=-all" }.Concat(command).ToArray();
        var info = new ProcessStartInfo(command[0], command.Skip(1))
        {
            WorkingDirectory = dir,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        info.Environment["TERM"] = "xterm";
        info.Environment["MONO_REGISTRY_PATH"] = dir;
        using var process = Process.Start(info)!;
        // Reading starts before any key is written, so output filling the pipe cannot stall the
        // program.
        var screen = process.StandardOutput.ReadToEndAsync();
        process.StandardInput.Write(keys);
        // Keys are typed ahead, so none can react to what the screen shows.
        process.StandardInput.Close();

        var run = new Run();
        var deadline = DateTime.Now.AddSeconds(90);
        while (!process.HasExited && DateTime.Now < deadline)
        {
            run.LogName = Directory.GetFiles(dir, "*usb_write_blocker_log_*").Select(Path.GetFileName).FirstOrDefault();
            // For example, logLines 6 in the menu test is the creation line plus five actions; the
            // menu never ends by itself, so the run is cut there.
            if (logLines > 0 && run.LogName != null && File.ReadAllLines(Path.Combine(dir, run.LogName)).Length >= logLines)
                break;
            process.WaitForExit(200);
        }
        if (!process.HasExited)
        {
            process.Kill(true);
            // A kill is expected only when logLines was given; otherwise the test fails.
            Assert.True(logLines > 0, "the program did not end");
        }
        process.WaitForExit();
        run.ExitCode = process.ExitCode;
        run.Screen = screen.Result;
        // Looked up again because the log may appear after the last poll.
        run.LogName = Directory.GetFiles(dir, "*usb_write_blocker_log_*").Select(Path.GetFileName).FirstOrDefault();
        if (run.LogName != null) run.Log = File.ReadAllText(Path.Combine(dir, run.LogName));
        if (File.Exists(Path.Combine(policies, "values.xml"))) run.Registry = File.ReadAllText(Path.Combine(policies, "values.xml"));
        Directory.Delete(dir, true);
        return run;
    }

    [Fact]
    public void StartShowsBannerAndGuidanceInOrderThenRejectsAnInvalidDriveLetter()
    {
        // "12" is no drive letter; "k" answers the press-any-key prompt.
        var run = Start(PastGuidance + "12\rk");

        var order = new[] { "Welcome to USB Write Blocker", "Data acquisition can be performed in three primary ways:", "Best practices for evidence handling", "Standards-based guidelines", "Enter the USB drive letter", "Invalid drive letter. Press any key to exit..." }
            .Select(text => run.Screen.IndexOf(text)).ToArray();
        Assert.DoesNotContain(-1, order);
        // Positions equal to their sorted copy prove the texts appear in the listed order.
        Assert.Equal(order.OrderBy(i => i), order);
        Assert.Contains("\x1b[92mWelcome to USB Write Blocker", run.Screen);
        Assert.Contains("\x1b[94m-----", run.Screen);
        Assert.Null(run.LogName);
        Assert.Equal(0, run.ExitCode);
    }

    [Fact]
    public void VolumesAreListedBeforeTheDrivePrompt()
    {
        var run = Start(PastGuidance + "\rk");

        Assert.DoesNotContain("Unable to list volumes.", run.Screen);
        Assert.Contains("Drive  Type       FileSystem  VolumeName                 Size(GB)  FreeSpace(GB)", run.Screen);
        // Expects the root volume "/" as a Fixed drive, with both sizes to two decimals.
        Assert.Matches(@"\n/      Fixed      \S+ +/ +\d+\.\d\d +\d+\.\d\d\r", run.Screen);
    }

    [Fact]
    public void MenuSetsAndShowsWriteProtectionAndLogsEachAction()
    {
        // Leading and trailing spaces and a lower-case "f:" must still select F:; menu keys 3, 1,
        // 3, 2 and 3 are each followed by "k".
        var run = Start(PastGuidance + " f: \r3k1k3k2k3k", logLines: 6);

        // On Unix "F:\" is part of one file name inside the working folder.
        Assert.Matches(@"^F:\\usb_write_blocker_log_\d{4}-\d\d-\d\d_\d\d-\d\d\.txt$", run.LogName);
        // A byte-order mark is dropped, and either line ending splits lines.
        var lines = run.Log.TrimStart('\uFEFF').Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(@"Log file created: " + run.LogName, lines[0]);
        var stamp = @"^\d{4}-\d\d-\d\d \d\d:\d\d - ";
        Assert.Equal(new[] { "Write Protection status: NOT SET", "USB Write Protection ENABLED", "Write Protection status: ENABLED", "USB Write Protection DISABLED", "Write Protection status: DISABLED" },
            lines.Skip(1).Select(line => { Assert.Matches(stamp, line); return Regex.Replace(line, stamp, ""); }));
        foreach (var shown in new[] { "Write Protection is NOT SET.", "USB Write Protection is now ENABLED", "USB Write Protection is ENABLED.", "USB Write Protection is now DISABLED", "USB Write Protection is DISABLED." })
            Assert.Contains(shown, run.Screen);
        Assert.Contains("name=\"WriteProtect\"\ntype=\"int\">0</value>", run.Registry);
    }

    [Fact]
    public void WithoutAdministratorRightsAFailedChangeIsShownAndTheMenuComesBack()
    {
        // Only the creation line and the status line reach the log; failed changes are not logged.
        var run = Start(PastGuidance + "f\r1k2k3k", logLines: 2, administrator: false);

        Assert.Contains("Failed to enable USB Write Protection - ", run.Screen);
        Assert.Contains("Failed to disable USB Write Protection - ", run.Screen);
        Assert.DoesNotContain("is now", run.Screen);
        Assert.Equal(2, run.Log.Split('\n', StringSplitOptions.RemoveEmptyEntries).Length);
        Assert.EndsWith(" - Write Protection status: NOT SET" + Environment.NewLine, run.Log);
    }

    [Fact]
    public void ExitAsksUntilYesOrNoThenCountsDown()
    {
        // The first "4" gets the invalid answer "x" and then "N", so "Operation complete" appears
        // twice before "Y" exits.
        var run = Start(PastGuidance + "f\r4x\rN\r4Y\r");

        Assert.Contains("Invalid choice. Please enter Y or N.", run.Screen);
        Assert.Equal(2, Regex.Matches(run.Screen, Regex.Escape("Operation complete. Log saved to F:\\usb_write_blocker_log_")).Count);
        Assert.Contains("Thank you for using USB Write Blocker", run.Screen);
        Assert.Contains("Closing in 20 seconds...", run.Screen);
        Assert.Contains("Closing in 0 seconds...", run.Screen);
        Assert.Equal(0, run.ExitCode);
    }

    [Fact]
    public void StatusOfAStoredValueThatIsNoNumberIsNotSet()
    {
        // "yes" is not a number, so the status reads NOT SET.
        var run = Start(PastGuidance + "f\r3k", logLines: 2, storedWriteProtect: "yes");

        Assert.Contains("Write Protection is NOT SET.", run.Screen);
        Assert.EndsWith(" - Write Protection status: NOT SET" + Environment.NewLine, run.Log);
    }
}
