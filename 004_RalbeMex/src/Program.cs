/*
 * Runs a command-line tool that sends its first argument, trimmed and lower-cased, to one handler
 * per command, and runs the license check when no argument is given. Each handler calls into
 * LicenseGuard, LicensePaths, DataPackClient or DataPackPaths, prints an OK/FAIL line with details
 * as key=value lines, and returns the process exit code. Exit code 0 means success and 1 means the
 * operation reported failure. Exit code 2 means an unknown command, bad usage, or an exception
 * that escaped a handler and was caught in Main.
 */
using RalbeMex;

namespace RalbeMex;

internal static class Program
{
    private static int Main(string[] args)
    {
        // Only args[0] selects the command, while options are located later by GetOpt anywhere in
        // args.
        var cmd = args.Length > 0 ? args[0].Trim().ToLowerInvariant() : "check";
        try
        {
            return cmd switch
            {
                "check" => DoCheck(),
                "activate" => DoActivate(args),
                "heartbeat" => DoHeartbeat(),
                "cloud" => DoCloud(),
                "datapack" => DoDataPack(args),
                "deactivate" => DoDeactivate(),
                "path" => DoPath(),
                "help" or "-h" or "--help" => DoHelp(),
                _ => Fail($"Unknown command '{cmd}'. Use: check | activate | heartbeat | cloud | datapack | deactivate | path")
            };
        }
        catch (Exception ex)
        {
            // Only the message is printed, and exit code 2 keeps an escaped exception distinct
            // from a handler's ordinary failure code 1.
            Console.Error.WriteLine(ex.Message);
            return 2;
        }
    }

    private static int DoCheck()
    {
        var st = LicenseGuard.Check(true);
        Console.WriteLine(st.Ok ? "OK" : "FAIL");
        Console.WriteLine(st.Message);
        if (!string.IsNullOrWhiteSpace(st.Email))
            Console.WriteLine($"email={st.Email}");
        if (st.CacheExpiresUtc.HasValue)
            Console.WriteLine($"grace_until_utc={st.CacheExpiresUtc.Value:o}");
        if (st.FromCloud)
            Console.WriteLine("from_cloud=true");
        Console.WriteLine($"status_file={LicensePaths.StatusPath}");
        return st.Ok ? 0 : 1;
    }

    private static int DoActivate(string[] args)
    {
        // A missing email becomes an empty string, while code and password stay null.
        var email = GetOpt(args, "--email") ?? "";
        var code = GetOpt(args, "--code");
        var password = GetOpt(args, "--password");
        // A missing or non-numeric --days makes TryParse fail and 31 is used, so "--days abc"
        // gives 31 and "--days 7" gives 7. Negative numbers pass through unchanged.
        var days = int.TryParse(GetOpt(args, "--days"), out var d) ? d : 31;
        var st = LicenseGuard.Activate(email, code, days, password);
        Console.WriteLine(st.Ok ? "OK" : "FAIL");
        Console.WriteLine(st.Message);
        Console.WriteLine($"entitlement={LicensePaths.EntitlementPath}");
        if (st.FromCloud)
            Console.WriteLine("from_cloud=true");
        return st.Ok ? 0 : 1;
    }

    private static int DoHeartbeat()
    {
        var st = LicenseGuard.Heartbeat();
        Console.WriteLine(st.Ok ? "OK" : "FAIL");
        Console.WriteLine(st.Message);
        return st.Ok ? 0 : 1;
    }

    private static int DoCloud()
    {
        var cfg = LicenseGuard.LoadCloudConfig();
        Console.WriteLine($"api_base={cfg.ApiBase}");
        Console.WriteLine($"enabled={cfg.Enabled}");
        Console.WriteLine($"timeout_ms={cfg.TimeoutMs}");
        Console.WriteLine($"config={LicensePaths.CloudConfigPath}");
        Console.WriteLine($"machine_id={LicenseGuard.GetMachineId()}");
        try
        {
            // The health probe uses its own 3-second timeout, not the TimeoutMs value printed
            // above.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
            // TrimEnd ensures that a base ending in '/' still gets a single slash before "health".
            var url = cfg.ApiBase.TrimEnd('/') + "/health";
            var body = http.GetStringAsync(url).GetAwaiter().GetResult();
            // Line breaks in the response are turned into spaces so the body stays on one health=
            // line.
            Console.WriteLine("health=" + body.Replace("\r", " ").Replace("\n", " "));
            return 0;
        }
        catch (Exception ex)
        {
            // A failed probe is reported on stdout with exit code 1 instead of reaching Main's
            // catch.
            Console.WriteLine("health=UNREACHABLE " + ex.Message);
            return 1;
        }
    }

    private static int DoDataPack(string[] args)
    {
        // The second argument is the subcommand, and status is used when it is absent.
        var sub = args.Length > 1 ? args[1].Trim().ToLowerInvariant() : "status";
        if (sub is "status" or "check")
        {
            var local = DataPackClient.LocalVersion();
            Console.WriteLine($"local_version={local ?? "none"}");
            Console.WriteLine($"local_sqlite={DataPackPaths.SqlitePath}");
            Console.WriteLine($"exists={File.Exists(DataPackPaths.SqlitePath)}");
            var (ok, msg, latest) = DataPackClient.CheckLatest(null);
            Console.WriteLine(ok ? "OK" : "FAIL");
            Console.WriteLine(msg);
            if (latest != null)
                Console.WriteLine($"remote_version={latest.Version}");
            return ok ? 0 : 1;
        }
        if (sub is "refresh" or "install")
        {
            var (ok, msg) = DataPackClient.Refresh(null, true);
            Console.WriteLine(ok ? "OK" : "FAIL");
            Console.WriteLine(msg);
            return ok ? 0 : 1;
        }
        // An unrecognised subcommand is a usage error and exits with 2.
        return Fail("datapack usage: datapack status | datapack refresh");
    }

    private static int DoDeactivate()
    {
        // Success is printed unconditionally, and any exception thrown here goes to Main and exits
        // with 2.
        LicenseGuard.Deactivate();
        Console.WriteLine("OK");
        Console.WriteLine("License deactivated.");
        return 0;
    }

    private static int DoPath()
    {
        Console.WriteLine(LicensePaths.EntitlementPath);
        Console.WriteLine(LicensePaths.StatusPath);
        Console.WriteLine(LicensePaths.CloudConfigPath);
        return 0;
    }

    private static int DoHelp()
    {
        Console.WriteLine("RalbeMex — Phase C");
        Console.WriteLine("  check");
        Console.WriteLine("  activate --email you@company.com [--code DALDEVEX-DEV-ACTIVATE] [--days 31]");
        Console.WriteLine("      (omit --code to use License Cloud named seat when online)");
        Console.WriteLine("  heartbeat");
        Console.WriteLine("  cloud");
        Console.WriteLine("  datapack status | datapack refresh");
        Console.WriteLine("  deactivate");
        Console.WriteLine("  path");
        Console.WriteLine("Env bypass: DALDEVEX_LICENSE_BYPASS=1");
        Console.WriteLine(@"Cloud config: %LOCALAPPDATA%\DaldeVex\license\cloud.json");
        Console.WriteLine(@"Sealed data: %LOCALAPPDATA%\DaldeVex\data\");
        return 0;
    }

    private static string? GetOpt(string[] args, string name)
    {
        // The loop stops one short of the end so args[i + 1] always exists, which means a flag
        // given last without a value counts as absent. The match ignores case, and when a flag is
        // repeated the first occurrence wins.
        for (var i = 0; i < args.Length - 1; i++)
        {
            if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase))
                return args[i + 1];
        }
        return null;
    }

    private static int Fail(string msg)
    {
        Console.Error.WriteLine(msg);
        return 2;
    }
}
