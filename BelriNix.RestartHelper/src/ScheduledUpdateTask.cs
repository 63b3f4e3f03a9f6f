/*
 * Registers, removes and checks a Windows Task Scheduler task that runs the current helper
 * executable as the local SYSTEM account with the apply-update argument. Each public entry point
 * first confirms that the running process is the expected helper inside a distribution accepted by
 * CanonicalInstallationPolicy. It then reaches the scheduler through late-bound COM from
 * CreateScheduler, connects, and works in the root folder. Register builds a definition with a
 * repeating time trigger and a boot trigger, then reads it back through VerifyRegisteredTask,
 * which Verify also calls on its own. Every entry point returns 0 on success and 1 after logging
 * any exception through TraceFailure.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Xml;

using BelriNix.Infrastructure.Online;

/// <summary>
/// Owns the fixed Windows task that applies verified client updates outside the UI process.
/// </summary>
internal static class ScheduledUpdateTask
{
    /// <summary>The canonical task name.</summary>
    internal const string Name = "NORROVIO PLAYER Update";
    private const string ApplyArguments = "--apply-update";
    /// <summary>
    /// These are xs:duration values, two minutes between repeats and fifteen seconds after boot,
    /// and VerifyRegisteredTask compares them by value rather than by text.
    /// </summary>
    private const string RepetitionInterval = "PT2M";
    private const string BootDelay = "PT15S";
    /// <summary>
    /// In the Task Scheduler enumerations, 6 is create-or-update, so registering again replaces an
    /// existing task of the same name, and 5 is the service-account logon type used for SYSTEM.
    /// </summary>
    private const int TaskCreateOrUpdate = 6;
    private const int TaskLogonServiceAccount = 5;

    /// <summary>
    /// Creates the SYSTEM update task for the current fixed helper.
    /// </summary>
    public static int Register()
    {
        try
        {
            // Validation runs before any scheduler contact, so a helper outside the expected
            // distribution throws here and Register returns 1 without touching the task.
            string helperPath = ValidateCanonicalHelper();
            dynamic service = CreateScheduler();
            service.Connect();
            dynamic folder = service.GetFolder("\\");
            dynamic definition = service.NewTask(0);
            definition.RegistrationInfo.Author = "NORROVIO-AI";
            definition.RegistrationInfo.Description =
                "Verifica e aplica atualizações assinadas do NORROVIO PLAYER.";
            definition.Principal.UserId = "SYSTEM";
            definition.Principal.LogonType = TaskLogonServiceAccount;
            // Run level 1 requests highest privileges; VerifyRegisteredTask accepts either 0 or 1.
            definition.Principal.RunLevel = 1;
            definition.Settings.Enabled = true;
            definition.Settings.Hidden = false;
            definition.Settings.AllowDemandStart = true;
            definition.Settings.StartWhenAvailable = true;
            definition.Settings.DisallowStartIfOnBatteries = false;
            definition.Settings.StopIfGoingOnBatteries = false;
            definition.Settings.ExecutionTimeLimit = "PT10M";
            // Value 2 makes the scheduler ignore a new start while an instance is still running,
            // so two-minute repeats cannot stack inside the ten-minute execution limit.
            definition.Settings.MultipleInstances = 2;

            // Type 1 is a time trigger; its start boundary is local time one minute from now,
            // written without an offset, after which it repeats every two minutes.
            dynamic periodicTrigger = definition.Triggers.Create(1);
            periodicTrigger.StartBoundary = DateTime.Now.AddMinutes(1).ToString("yyyy-MM-dd'T'HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
            periodicTrigger.Enabled = true;
            periodicTrigger.Repetition.Interval = RepetitionInterval;

            // Type 8 is a boot trigger, here delayed fifteen seconds after startup.
            dynamic bootTrigger = definition.Triggers.Create(8);
            bootTrigger.Delay = BootDelay;
            bootTrigger.Enabled = true;
            // Type 0 runs an executable; path, arguments and working directory must match exactly
            // what VerifyRegisteredTask later checks.
            dynamic action = definition.Actions.Create(0);
            action.Path = helperPath;
            action.Arguments = ApplyArguments;
            action.WorkingDirectory = Path.GetDirectoryName(helperPath);
            folder.RegisterTaskDefinition(
                Name,
                definition,
                TaskCreateOrUpdate,
                "SYSTEM",
                null,
                TaskLogonServiceAccount,
                null);
            // Reading the task back checks what the scheduler actually stored; a mismatch throws
            // and Register returns 1 even though the task stays registered.
            VerifyRegisteredTask(folder, helperPath);
            return 0;
        }
        catch (Exception exception)
        {
            TraceFailure("UPDATE_TASK_REGISTRATION_FAILED", exception);
            return 1;
        }
    }

    /// <summary>
    /// Removes only the fixed update task.
    /// </summary>
    public static int Unregister()
    {
        try
        {
            // The returned path is not needed, but the check still gates removal.
            ValidateCanonicalHelper();
            dynamic service = CreateScheduler();
            service.Connect();
            dynamic folder = service.GetFolder("\\");
            try
            {
                // HRESULT 0x80070002 is file-not-found, meaning no such task exists, so removing a
                // missing task still returns 0; other COM errors reach the outer handler and
                // return 1.
                folder.DeleteTask(Name, 0);
            }
            catch (COMException exception) when (exception.HResult == unchecked((int)0x80070002))
            {
            }

            return 0;
        }
        catch (Exception exception)
        {
            TraceFailure("UPDATE_TASK_REMOVAL_FAILED", exception);
            return 1;
        }
    }

    /// <summary>
    /// Verifies the complete fixed update registration.
    /// </summary>
    public static int Verify()
    {
        try
        {
            string helperPath = ValidateCanonicalHelper();
            dynamic service = CreateScheduler();
            service.Connect();
            dynamic folder = service.GetFolder("\\");
            VerifyRegisteredTask(folder, helperPath);
            return 0;
        }
        catch (Exception exception)
        {
            TraceFailure("UPDATE_TASK_VERIFICATION_FAILED", exception);
            return 1;
        }
    }

    private static object CreateScheduler()
    {
        // With throwOnError set, an unknown ProgID throws instead of returning null, so the null
        // branch only satisfies the nullable signature.
        Type scheduler = Type.GetTypeFromProgID("Schedule.Service", throwOnError: true)
            ?? throw new COMException("Windows Task Scheduler service is unavailable.");
        return Activator.CreateInstance(scheduler)
            ?? throw new COMException("Windows Task Scheduler service could not be created.");
    }

    private static void VerifyRegisteredTask(dynamic folder, string helperPath)
    {
        dynamic task = folder.GetTask(Name);
        dynamic definition = task.Definition;
        dynamic principal = definition.Principal;
        dynamic settings = definition.Settings;
        dynamic actions = definition.Actions;
        int runLevel = (int)principal.RunLevel;
        // Because && binds tighter than ||, the run-level clause rejects any value other than 0 or
        // 1; the action count must be exactly one.
        if (!(bool)task.Enabled ||
            !(bool)settings.Enabled ||
            (int)principal.LogonType != TaskLogonServiceAccount ||
            runLevel != 0 && runLevel != 1 ||
            !IsSystemIdentity((string)principal.UserId) ||
            (int)actions.Count != 1)
        {
            throw new InvalidDataException("The persisted update task has invalid security settings.");
        }

        dynamic triggers = definition.Triggers;
        // Exactly two triggers are required, so an added trigger of any kind fails verification.
        if ((int)triggers.Count != 2)
        {
            throw new InvalidDataException("The update task has invalid triggers.");
        }

        bool hasPeriodicExecution = false;
        bool hasBootExecution = false;
        // Scheduler COM collections are 1-based. Two triggers of the same type pass the count
        // check but leave one flag false, which throws below.
        for (int index = 1; index <= (int)triggers.Count; index++)
        {
            dynamic trigger = triggers.Item(index);
            if (!(bool)trigger.Enabled)
            {
                throw new InvalidDataException("The update task has a disabled trigger.");
            }

            if ((int)trigger.Type == 1)
            {
                // Comparing parsed durations means a stored "PT120S" still matches "PT2M".
                hasPeriodicExecution = HasEquivalentDuration(
                    (string)trigger.Repetition.Interval,
                    RepetitionInterval);
            }
            else if ((int)trigger.Type == 8)
            {
                hasBootExecution = HasEquivalentDuration((string)trigger.Delay, BootDelay);
            }
        }

        if (!hasPeriodicExecution || !hasBootExecution)
        {
            throw new InvalidDataException("The update task does not cover periodic and boot execution.");
        }

        // Item 1 is the only action, since the count check above already required exactly one.
        dynamic action = actions.Item(1);
        string helperDirectory = Path.GetDirectoryName(helperPath)!;
        if ((int)action.Type != 0
            || !HasEquivalentPath((string)action.Path, helperPath)
            || !string.Equals(((string)action.Arguments)?.Trim(), ApplyArguments, StringComparison.Ordinal)
            || !HasEquivalentPath((string)action.WorkingDirectory, helperDirectory))
        {
            throw new InvalidDataException("The persisted update task has an invalid action.");
        }
    }

    private static bool HasEquivalentPath(string candidate, string expected)
    {
        if (string.IsNullOrWhiteSpace(candidate))
        {
            return false;
        }

        // Full paths with trailing separators trimmed make "C:\App\" equal "C:\App", compared
        // case-insensitively as Windows paths are.
        string normalizedCandidate = Path.TrimEndingDirectorySeparator(Path.GetFullPath(candidate));
        string normalizedExpected = Path.TrimEndingDirectorySeparator(Path.GetFullPath(expected));
        return normalizedCandidate.Equals(normalizedExpected, StringComparison.OrdinalIgnoreCase);
    }

    private static bool HasEquivalentDuration(string candidate, string expected)
    {
        if (string.IsNullOrWhiteSpace(candidate))
        {
            return false;
        }

        try
        {
            // The expected value is a constant, so only a malformed or out-of-range candidate can
            // throw, and either case counts as no match.
            return XmlConvert.ToTimeSpan(candidate) == XmlConvert.ToTimeSpan(expected);
        }
        catch (FormatException)
        {
            return false;
        }
        catch (OverflowException)
        {
            return false;
        }
    }

    private static void TraceFailure(string code, Exception exception)
    {
        // The trace line carries only the code and exception type; the file entry below also
        // records the HResult and message.
        Trace.TraceError("{0}: {1}", code, exception.GetType().Name);
        try
        {
            string directory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "NORROVIO-AI",
                "NORROVIO PLAYER",
                "logs");
            Directory.CreateDirectory(directory);
            // Line breaks become spaces so each failure stays on one log line, and the message is
            // cut to 300 characters.
            string detail = exception.Message.Replace('\r', ' ').Replace('\n', ' ');
            if (detail.Length > 300)
            {
                detail = detail[..300];
            }

            File.AppendAllText(
                Path.Combine(directory, "update-task.log"),
                $"{DateTime.UtcNow:O}|{code}|{exception.GetType().Name}|0x{exception.HResult:X8}|{detail}{Environment.NewLine}");
        }
        catch (Exception loggingException) when (
            loggingException is IOException
            || loggingException is UnauthorizedAccessException
            || loggingException is ArgumentException
            || loggingException is System.Security.SecurityException)
        {
        }
    }

    private static bool IsSystemIdentity(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // Common spellings of the SYSTEM account, including its SID string, are accepted without a
        // lookup.
        if (value.Equals("SYSTEM", StringComparison.OrdinalIgnoreCase)
            || value.Equals(@"NT AUTHORITY\SYSTEM", StringComparison.OrdinalIgnoreCase)
            || value.Equals("S-1-5-18", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        try
        {
            // Any other name is translated to a SID and compared with LocalSystemSid; unmapped
            // names and system errors during translation return false.
            return ((SecurityIdentifier)new NTAccount(value)
                .Translate(typeof(SecurityIdentifier)))
                .IsWellKnown(WellKnownSidType.LocalSystemSid);
        }
        catch (IdentityNotMappedException)
        {
            return false;
        }
        catch (SystemException)
        {
            return false;
        }
    }

    private static string ValidateCanonicalHelper()
    {
        // The helper must run under its exact expected file name, and the sibling agent and UI
        // executables in the same folder must pass the installation policy.
        string helperPath = Path.GetFullPath(Environment.ProcessPath
            ?? throw new IOException("Helper path unavailable."));
        string helperDirectory = Path.GetDirectoryName(helperPath)
            ?? throw new IOException("Helper directory unavailable.");
        string expectedHelper = Path.GetFullPath(Path.Combine(
            helperDirectory,
            "NORROVIO.Player.RestartHelper.exe"));
        string expectedAgent = Path.GetFullPath(Path.Combine(
            helperDirectory,
            "NORROVIO.Player.Agent.exe"));
        string expectedUi = Path.GetFullPath(Path.Combine(
            helperDirectory,
            "NORROVIO.Player.exe"));
        if (!helperPath.Equals(expectedHelper, StringComparison.OrdinalIgnoreCase)
            || !CanonicalInstallationPolicy.IsCanonicalAgentDistribution(
                expectedAgent,
                expectedUi))
        {
            throw new InvalidDataException("Non-canonical helper distribution.");
        }

        return helperPath;
    }
}
