/*
 * Runs an interactive console tool that switches a machine-wide storage write-protection flag in
 * the registry and records enable, disable and status actions in a text log. Main shows a banner
 * and three guidance screens, lists the logical volumes through WMI, then asks for a drive letter
 * and creates the log there before any menu appears. The menu loop reads one key per pass, calls
 * the registry helpers, then appends a timestamped line through the log helpers. The colored write
 * helpers all use one console output handle and restore the default color after each write.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Management;
using System.Linq;

internal static class Program
{
    /// <summary>
    /// The Win32 identifier for the console's standard output handle, passed to GetStdHandle.
    /// </summary>
    private const int STD_OUTPUT_HANDLE = -11;
    /// <summary>
    /// Fetched once, when the class is first used, and shared by all the colored writers, because
    /// SetConsoleTextAttribute needs a raw handle rather than a Console property.
    /// </summary>
    private static readonly IntPtr hOut = GetStdHandle(STD_OUTPUT_HANDLE);

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetStdHandle(int nStdHandle);
    /// <summary>
    /// Sets the console's color attribute bits. The helpers pass 0x0A for bright green, 0x09 for
    /// bright blue and 0x0C for bright red, then 0x07 to restore the default light gray.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern bool SetConsoleTextAttribute(IntPtr hConsoleOutput, ushort wAttributes);

    // ---------- Colors ----------
    private static void WriteGreen(string s, bool noNl = false) { SetConsoleTextAttribute(hOut, 0x0A); Console.Write(noNl ? s : s + Environment.NewLine); SetConsoleTextAttribute(hOut, 0x07); }
    /// <summary>
    /// Sets the color, writes, then restores 0x07 so later plain Console writes are not tinted.
    /// When noNl is true the cursor stays at the end of the text, which keeps the user's input on
    /// the same line as a prompt.
    /// </summary>
    private static void WriteBlue(string s, bool noNl = false) { SetConsoleTextAttribute(hOut, 0x09); Console.Write(noNl ? s : s + Environment.NewLine); SetConsoleTextAttribute(hOut, 0x07); }
    /// <summary>
    /// Always ends the line, because it is used only for notices and never for prompts.
    /// </summary>
    private static void WriteRed(string s) { SetConsoleTextAttribute(hOut, 0x0C); Console.WriteLine(s); SetConsoleTextAttribute(hOut, 0x07); }

    // ---------- Utils ----------
    private static void AnyKey()
    {
        Console.WriteLine();
        WriteGreen("Press any key to continue...", true);
        // Reading with intercept set to true keeps the pressed key from echoing. The clear that
        // follows gives the next screen a blank console.
        Console.ReadKey(true);
        Console.Clear();
    }
    /// <summary>
    /// The date and the time come from one reading of DateTime.Now, so a log line written at
    /// midnight never pairs the old date with the new time.
    /// </summary>
    private static string NowDateHM() => DateTime.Now.ToString("yyyy-MM-dd HH:mm");
    /// <summary>
    /// A hyphen and an underscore replace the space and colon used in log lines, because a colon is
    /// not allowed in a Windows file name. Minute precision means two runs started in the same
    /// minute on the same drive produce the same file name.
    /// </summary>
    private static string Stamp() => DateTime.Now.ToString("yyyy-MM-dd_HH-mm");

    // ---------- Entry ----------
    static void Main()
    {
        Console.OutputEncoding = Encoding.UTF8;
        Console.Clear();

        Banner();
        AnyKey();

        // Each guidance screen waits for a key and then clears, so the screens appear one at a
        // time.
        Step1(); AnyKey();
        Step2(); AnyKey();
        Step3(); AnyKey();

        // List volumes and choose log drive
        Console.Clear();
        Console.WriteLine();
        WriteGreen("These are your available volumes:");
        Console.WriteLine();

        // A WMI failure is reduced to a message here, and the prompt for a drive letter still
        // follows.
        try { ListVolumes(); }
        catch { WriteBlue("Unable to list volumes."); }

        Console.WriteLine();
        WriteGreen("Enter the USB drive letter to save the log (e.g. F): ", true);
        // Normalizes the input. For example, " f: " becomes "f:" after Trim, "f" after TrimEnd and
        // "F" after upper-casing. A null from closed input becomes empty and fails the check
        // below.
        var driveIn = (Console.ReadLine() ?? "").Trim().TrimEnd(':').ToUpperInvariant();
        // Only a single letter passes. Input such as "F:\" or "USB" is rejected, and the program
        // exits without creating any log.
        if (driveIn.Length != 1 || !char.IsLetter(driveIn[0]))
        {
            WriteBlue("Invalid drive letter. Press any key to exit...");
            Console.ReadKey(true);
            return;
        }
        // The log is placed in the root of the chosen drive, named usb_write_blocker_log_ followed
        // by the stamp and ".txt".
        var logFile = driveIn + @":\usb_write_blocker_log_" + Stamp() + ".txt";
        // Creating the file here proves the drive is writable before the menu starts. WriteAllText
        // replaces any file already at that path, so the later appends extend this run's log.
        try { File.WriteAllText(logFile, "Log file created: " + logFile + "\r\n", Encoding.UTF8); }
        catch (Exception ex)
        {
            WriteBlue("Failed to create log file - " + ex.Message);
            WriteBlue("Press any key to exit...");
            Console.ReadKey(true);
            return;
        }

        // Main menu
        bool exitApp = false;
        // Only the Y answer under option 4 sets exitApp. Every other path loops back, and Menu
        // redraws the screen.
        while (!exitApp)
        {
            // A key other than 1 to 4 matches no case below, so the loop simply redraws the menu.
            char choice = Menu();
            switch (choice)
            {
                case '1':
                    // The registry write runs before the log line and the confirmation, so a
                    // failed write never logs success. A failure, such as missing administrator
                    // rights, is shown instead and the menu comes back.
                    try { SetWriteProtect(1); }
                    catch (Exception ex)
                    {
                        WriteBlue("Failed to enable USB Write Protection - " + ex.Message);
                        BackToMenuPause();
                        break;
                    }
                    AppendLog(logFile, "USB Write Protection ENABLED");
                    WriteGreen("USB Write Protection is now ENABLED");
                    BackToMenuPause();
                    break;

                case '2':
                    // Follows the same order as enabling: 0 is written first, and the log line and
                    // confirmation follow only if no exception was thrown.
                    try { SetWriteProtect(0); }
                    catch (Exception ex)
                    {
                        WriteBlue("Failed to disable USB Write Protection - " + ex.Message);
                        BackToMenuPause();
                        break;
                    }
                    AppendLog(logFile, "USB Write Protection DISABLED");
                    WriteGreen("USB Write Protection is now DISABLED");
                    BackToMenuPause();
                    break;

                case '3':
                    Console.WriteLine();
                    {
                        // A null result covers a missing key, a missing value, or a value that
                        // cannot be converted to an integer.
                        var val = GetWriteProtect();
                        if (val == null)
                        {
                            WriteBlue("Write Protection is NOT SET.");
                            // The line is built in the same date, time and separator format that
                            // AppendLog produces, so status lines match enable and disable lines.
                            AppendLine(logFile, NowDateHM() + " - Write Protection status: NOT SET");
                        }
                        else if (val == 1)
                        {
                            WriteBlue("USB Write Protection is ENABLED.");
                            AppendLine(logFile, NowDateHM() + " - Write Protection status: ENABLED");
                        }
                        else
                        {
                            // Any value other than 1, whether 0 or some other number, is reported
                            // as DISABLED.
                            WriteBlue("USB Write Protection is DISABLED.");
                            AppendLine(logFile, NowDateHM() + " - Write Protection status: DISABLED");
                        }
                    }
                    BackToMenuPause();
                    break;

                case '4':
                    Console.WriteLine();
                    // Printed before the exit question, so it also appears when the user answers N
                    // and returns to the menu.
                    WriteGreen("Operation complete. Log saved to " + logFile);
                    Console.WriteLine();
                    // Ask Y/N until valid
                    while (true)
                    {
                        Console.Write("Do you want to exit the application? (Y/N): ");
                        // The answer is trimmed and compared case-insensitively, so " y " counts
                        // as Y. An empty answer is rejected like any other text.
                        var answer = (Console.ReadLine() ?? "").Trim();
                        if (answer.Equals("Y", StringComparison.OrdinalIgnoreCase))
                        {
                            GoodbyeAndCountdown();
                            exitApp = true;
                            // This break leaves only the Y/N loop. The outer break then leaves the
                            // switch, and the while condition ends the program.
                            break;
                        }
                        else if (answer.Equals("N", StringComparison.OrdinalIgnoreCase))
                        {
                            break; // back to menu
                        }
                        else
                        {
                            Console.WriteLine("Invalid choice. Please enter Y or N.");
                        }
                    }
                    break;
            }
        }
    }

    // ---------- Banner & steps ----------
    private static void Banner()
    {
        string[] lines = new[]
        {
            "",
            "Welcome to USB Write Blocker",
            "Run it as an administrator",
            "This application is free for personal and commercial use",
            "",
            "Created by Alex Rowan",
            "",
            "Cybersecurity Analyst & Consultant",
            "Deep Packet Inspection Analyst | Digital Forensics Examiner | SOC Trainer | CyberWarfare Organizer",
            "",
            "Website: https://alexrowan.example/",
            "Email: me@alexrowan.example",
            "LinkedIn: https://www.linkedin.com/in/alex-rowan/",
            "",
            "---------------------------------------------------------------",
            "Press CTRL+C to exit at any time.",
            "---------------------------------------------------------------"
        };
        foreach (var line in lines)
        {
            // Lines are colored by exact text match: the separator and the Ctrl+C notice print
            // blue and every other line prints green, so editing either string changes its color.
            if (line == "---------------------------------------------------------------" || line == "Press CTRL+C to exit at any time.")
                WriteBlue(line);
            else
                WriteGreen(line);
        }
    }

    /// <summary>
    /// Prints a fixed explanation of acquisition methods in red. It reads and changes no state.
    /// </summary>
    private static void Step1()
    {
        Console.WriteLine();
        WriteRed("Data acquisition can be performed in three primary ways:");
        Console.WriteLine();
        WriteRed("(1) Cold acquisition: Performed using a physical (hardware) or software write blocker, where the system from which the evidence disk was removed is powered off, and the disk is connected to a dedicated forensic workstation.");
        Console.WriteLine();
        WriteRed("(2) Live acquisition: Performed on a running system without using a write blocker. Volatile data is collected first, followed by the acquisition of non-volatile data. All collected data must be saved to an external drive to avoid overwriting sectors on the original evidence media and compromising evidentiary integrity.");
        Console.WriteLine();
        WriteRed("(3) Logical acquisition: Involves copying only selected files, folders, or partitions from the evidence source, rather than capturing a full disk image.");
    }

    private static void Step2()
    {
        Console.WriteLine();
        WriteRed("Best practices for evidence handling during (1) cold, (2) live, and (3) logical acquisitions:");
        Console.WriteLine();
        WriteRed("(1) Cold acquisition - when the machine from which the disk is obtained is turned off:");
        WriteRed("- Always enable USB write protection before connecting any evidence disk to the forensic workstation. This ensures the integrity of the evidence during cold acquisition and prevents accidental modification.");
        WriteRed("- Saving logs to the evidence disk will overwrite sectors and invalidate the forensic value of the evidence, thereby compromising its legal admissibility.");
        Console.WriteLine();
        WriteRed("(2) Live acquisition - when the machine from which the disk is obtained is turned on:");
        WriteRed("- Write blockers are not used during live acquisition, as the system must remain operational.");
        WriteRed("- The priority is to avoid writing anything to the evidence disk. All collected data should be saved to a separate, external drive.");
        WriteRed("- Always minimize system changes to an absolute minimum.");
        WriteRed("- Saving logs to the evidence disk will overwrite sectors and invalidate the forensic value of the evidence, thereby compromising its legal admissibility.");
        Console.WriteLine();
        WriteRed("(3) Logical acquisition - when only selected files, folders, or partitions are copied, rather than a full disk image:");
        WriteRed("- USB write protection should still be enabled if data is collected from external evidence media to prevent inadvertent modifications.");
        WriteRed("- Even during logical acquisition, unauthorized writes to the source disk can alter metadata and render the evidence inadmissible in legal proceedings.");
    }

    /// <summary>
    /// Prints handling guidelines only. Like the other step screens, it relies on Main to pause and
    /// clear afterwards.
    /// </summary>
    private static void Step3()
    {
        Console.WriteLine();
        WriteRed("Standards-based guidelines for handling digital evidence:");
        Console.WriteLine();
        WriteRed("- Always follow evidence handling procedures aligned with RFC 3227 and ISO/IEC 27037:2012, which provide best practices for the identification, collection, acquisition, and preservation of digital evidence, including adherence to the correct order of volatility.");
        Console.WriteLine();
        WriteRed("- Maintain a complete and verifiable Chain of Custody, as required by ISO/IEC 27037:2012, to demonstrate the integrity and authenticity of the evidence.");
        Console.WriteLine();
        WriteRed("- Leverage roles such as the Digital Evidence First Responder (DEFR) and Digital Evidence Specialist (DES) to ensure that all actions are properly documented, justified, and defensible in court.");
    }

    // ---------- Menu ----------
    private static char Menu()
    {
        // Clearing first removes whatever the previous action and BackToMenuPause left on the
        // screen.
        Console.Clear();
        Console.WriteLine();
        WriteGreen("1. Enable USB Write Protection");
        WriteGreen("2. Disable USB Write Protection");
        WriteGreen("3. Show Current Write Protection Status");
        WriteGreen("4. Exit");
        Console.WriteLine();
        Console.WriteLine();
        WriteRed("Note that the change takes effect only when a new USB device is connected or an existing one is reconnected.");
        Console.WriteLine();
        WriteRed("Devices that are already connected will not be affected.");
        Console.WriteLine();
        WriteRed("Make sure the evidence disk is connected only after enabling the USB Write Blocker by pressing 1 and confirming the choice by pressing Enter in this window.");
        Console.WriteLine();
        Console.WriteLine();
        WriteGreen("Select an option (1-4): ", true);
        // Takes one key press without echo and without waiting for Enter, so it returns at once
        // with that character.
        char ch = Console.ReadKey(true).KeyChar;
        Console.WriteLine();
        return ch;
    }

    private static void BackToMenuPause()
    {
        Console.WriteLine();
        Console.Write("Press any key to return to menu...");
        Console.ReadKey(true);
        // stay at same point/screen; menu will be re-drawn next loop
    }

    // ---------- Registry helpers ----------
    private static void SetWriteProtect(int value)
    {
        // CreateSubKey opens the key under HKEY_LOCAL_MACHINE for writing, creating it if it is
        // absent. Without administrator rights it throws, and Main reports that error.
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Control\StorageDevicePolicies"))
        {
            // Stored as a DWORD so GetWriteProtect reads it back as an integer. The menu passes
            // only 1 to enable and 0 to disable.
            key.SetValue("WriteProtect", value, RegistryValueKind.DWord);
        }
    }
    private static int? GetWriteProtect()
    {
        // OpenSubKey opens the key read-only and returns null when it does not exist, so reading
        // the status never creates the key.
        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\StorageDevicePolicies"))
        {
            if (key == null) return null;
            object val = key.GetValue("WriteProtect");
            if (val == null) return null;
            // A DWORD comes back as a boxed int and converts directly. A string such as "1" also
            // converts, while a non-numeric value throws inside the try and yields null.
            try { return Convert.ToInt32(val); } catch { return null; }
        }
    }

    // ---------- Log helpers ----------
    private static void AppendLog(string file, string what)
    {
        // Prefixes the date and the minute, so an entry reads like "<date> <hh:mm> - USB Write
        // Protection ENABLED". The file is opened and closed on each call, so nothing stays locked
        // between entries.
        File.AppendAllText(file, NowDateHM() + " - " + what + Environment.NewLine, Encoding.UTF8);
    }
    private static void AppendLine(string file, string line)
    {
        // Writes the text unchanged with a newline added, so callers supply their own timestamp.
        File.AppendAllText(file, line + Environment.NewLine, Encoding.UTF8);
    }

    // ---------- Volumes ----------
    private static void ListVolumes()
    {
        // Queries WMI's Win32_LogicalDisk class for only the columns the table prints. Exceptions
        // are left to the caller, and Main catches them.
        using (var searcher = new ManagementObjectSearcher("SELECT DeviceID, DriveType, FileSystem, VolumeName, Size, FreeSpace FROM Win32_LogicalDisk"))
        {
            // Sorts by the DeviceID text, so "C:" comes before "D:". A null DeviceID sorts as
            // empty and lands first.
            var results = searcher.Get().Cast<ManagementObject>().OrderBy(m => m["DeviceID"] == null ? "" : m["DeviceID"].ToString());
            Console.WriteLine("Drive  Type       FileSystem  VolumeName                 Size(GB)  FreeSpace(GB)");
            Console.WriteLine("--------------------------------------------------------------------------------");
            foreach (ManagementObject m in results)
            {
                string drive = m["DeviceID"] == null ? "" : m["DeviceID"].ToString();
                // Cuts "C:" to "C", the form the drive-letter prompt accepts. A shorter value is
                // kept as it is.
                string letter = drive.Length > 1 ? drive.Substring(0, 1) : drive;
                // A missing DriveType becomes 0, which the mapper turns into Unknown.
                string type = DriveTypeToString(Convert.ToUInt32(m["DriveType"] == null ? 0 : m["DriveType"]));
                string fs = m["FileSystem"] == null ? "" : m["FileSystem"].ToString();
                // Blank or missing volume labels show as N/A, so this column is never empty.
                string vol = (m["VolumeName"] == null || string.IsNullOrWhiteSpace(m["VolumeName"].ToString())) ? "N/A" : m["VolumeName"].ToString();
                double sizeGB = ToGB(m["Size"]);
                double freeGB = ToGB(m["FreeSpace"]);
                // Negative widths left-align the text columns, and the width-7 fields with two
                // decimals right-align the sizes, so 0.5 prints as "   0.50".
                Console.WriteLine(string.Format("{0,-5}  {1,-10} {2,-10}  {3,-25}  {4,7:0.00}    {5,7:0.00}", letter, type, fs, vol, sizeGB, freeGB));
            }
        }
    }

    private static string DriveTypeToString(uint dt)
    {
        // Any code without a case, such as 0 or 1, falls to Unknown.
        switch (dt)
        {
            case 2: return "Removable";
            case 3: return "Fixed";
            case 4: return "Network";
            case 5: return "CDROM";
            case 6: return "RAMDisk";
            default: return "Unknown";
        }
    }

    private static double ToGB(object v)
    {
        if (v == null) return 0;
        double n;
        // Parses the value's text, so any numeric WMI type works. For example, 536870912 bytes
        // divided by 1073741824 gives 0.5, rounded to two places. A null or unparsable value gives
        // 0.
        if (double.TryParse(v.ToString(), out n))
            return Math.Round(n / (1024.0 * 1024.0 * 1024.0), 2);
        return 0;
    }

    // ---------- Exit flow ----------
    private static void GoodbyeAndCountdown()
    {
        Console.Clear();
        Console.WriteLine();
        Console.WriteLine("Thank you for using USB Write Blocker by Alex Rowan.");
        Console.WriteLine();
        Console.WriteLine("If you need the source code of this program for legal proceedings, please email me at me@alexrowan.example along with proof of need, and I will send it to you.");
        Console.WriteLine();
        Console.WriteLine("Feel free to visit https://alexrowan.example/");
        Console.WriteLine();
        // Counts from 20 down to 0 inclusive, so 21 lines print about one second apart before the
        // screen clears and Main returns.
        for (int i = 20; i >= 0; i--)
        {
            Console.WriteLine("Closing in " + i + " seconds...");
            Thread.Sleep(1000);
        }
        Console.Clear();
    }
}
