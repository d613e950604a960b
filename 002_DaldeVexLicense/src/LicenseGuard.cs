/*
 * Validates a locally stored seat entitlement and can refresh it from an HTTP service. Check reads
 * the entitlement JSON and verifies its HMAC over a pipe-joined canonical form. It then confirms
 * the status and measures an offline window from the last check plus grace days, optionally
 * calling the heartbeat endpoint, which can overwrite the file before Check re-reads it. Activate
 * chooses between cloud activation and a local code path; both save an entitlement and end by
 * calling Check. All shared state lives in files under LicensePaths: entitlement, machine id,
 * cloud config, UI meta and the status snapshot that WriteStatus merges from UI meta.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DaldeVex.License;

/// <summary>
/// Local seat entitlement + cloud heartbeat when enabled.
/// Offline grace window until next successful cloud check.
/// </summary>
public static class LicenseGuard
{
    /// <summary>
    /// Read once when the type initialises, so changing the environment variable later has no
    /// effect in a running process. ComputeSignature and VerifySignature both key on it, so
    /// entitlements only verify where the same value is in force.
    /// </summary>
    private static readonly string PhaseSecret =
        Environment.GetEnvironmentVariable("DALDEVEX_LICENSE_HMAC")
        ?? "REPLACE-WITH-LICENSE-HMAC-SECRET";

    /// <summary>
    /// ActivateDev accepts only this code, compared case-insensitively, and Activate lets it
    /// override a cloud rejection.
    /// </summary>
    public static readonly string DevActivationCode = "DALDEVEX-DEV-ACTIVATE";

    /// <summary>
    /// Every read and write of the entitlement, config and meta files uses these options. Without a
    /// naming policy, JSON names follow the declared property names or their attributes, so files
    /// written here read back unchanged.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = null
    };

    /// <summary>
    /// Evaluated on each access, so the variable is consulted at every Check; only the value 1
    /// enables it.
    /// </summary>
    public static bool BypassEnabled =>
        string.Equals(
            Environment.GetEnvironmentVariable("DALDEVEX_LICENSE_BYPASS"),
            "1",
            StringComparison.OrdinalIgnoreCase);

    public static CloudConfig LoadCloudConfig()
    {
        // A missing file, unreadable file, parse error or JSON null all end in the default below,
        // which then replaces whatever file was there.
        try
        {
            if (File.Exists(LicensePaths.CloudConfigPath))
            {
                var c = JsonSerializer.Deserialize<CloudConfig>(File.ReadAllText(LicensePaths.CloudConfigPath), JsonOpts);
                if (c is not null) return c;
            }
        }
        catch { /* fall through to write default */ }

        var fallback = new CloudConfig();
        try
        {
            // Writing the default gives later calls a file to read; a failed write is ignored and
            // the default is still returned.
            File.WriteAllText(LicensePaths.CloudConfigPath, JsonSerializer.Serialize(fallback, JsonOpts));
        }
        catch { /* best effort */ }

        return fallback;
    }

    public static string GetMachineId()
    {
        try
        {
            // A stored id is reused only when it is non-blank after trimming; otherwise a new one
            // is generated and persisted.
            if (File.Exists(LicensePaths.MachineIdPath))
            {
                var id = File.ReadAllText(LicensePaths.MachineIdPath).Trim();
                if (!string.IsNullOrWhiteSpace(id)) return id;
            }
        }
        catch { /* ignore */ }

        // Eight random bytes give 16 lowercase hex digits, so the id is "pc-" plus 16 characters,
        // 19 in all. If the write below fails, every call produces a different id.
        var rnd = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
        var mid = "pc-" + rnd;
        try { File.WriteAllText(LicensePaths.MachineIdPath, mid); } catch { /* ignore */ }
        return mid;
    }

    public static LicenseStatus Check(bool writeStatusFile = true)
    {
        // Bypass returns success before the entitlement file is even looked at.
        if (BypassEnabled)
        {
            var bypass = new LicenseStatus { Ok = true, Message = "Bypass enabled (DALDEVEX_LICENSE_BYPASS=1).", Email = "bypass@local", Path = LicensePaths.EntitlementPath };
            if (writeStatusFile) WriteStatus(bypass);
            return bypass;
        }

        var path = LicensePaths.EntitlementPath;
        if (!File.Exists(path))
        {
            var missing = new LicenseStatus { Ok = false, Message = "No license found. Run APLICENSE and activate your named seat.", Path = path };
            if (writeStatusFile) WriteStatus(missing);
            return missing;
        }

        try
        {
            var json = File.ReadAllText(path);
            var ent = JsonSerializer.Deserialize<Entitlement>(json, JsonOpts);
            // A JSON null yields null here, while malformed JSON throws and is reported by the
            // catch at the end without seat details.
            if (ent is null) return Fail("License file corrupt.", writeStatusFile);

            // The signature is tested before any field is used, so hand edits to status, dates or
            // grace days make the file fail here.
            if (!VerifySignature(ent))
                return Fail("License signature invalid (tampered or wrong key).", writeStatusFile, ent);

            if (!string.Equals(ent.Status, "active", StringComparison.OrdinalIgnoreCase))
                return Fail($"License status is '{ent.Status}'.", writeStatusFile, ent);

            if (!TryParseUtc(ent.LastCheckUtc, out var lastCheck))
                return Fail("License last_check_utc missing/invalid.", writeStatusFile, ent);

            // A zero or negative GraceDays falls back to 5. Example: last check at day 0 with
            // GraceDays 0 gives an expiry at day 5.
            var grace = ent.GraceDays > 0 ? ent.GraceDays : 5;
            var cacheExpires = lastCheck.AddDays(grace);

            // B.1: optional live heartbeat (refreshes grace)
            var cloud = LoadCloudConfig();
            // The heartbeat runs only when the cloud is enabled and the entitlement has an email.
            // If the service cannot be reached, the local window stands.
            if (cloud.Enabled && !string.IsNullOrWhiteSpace(ent.Email))
            {
                var hb = TryHeartbeat(ent.Email, cloud);
                if (hb.Reached)
                {
                    // A reachable service that denies the seat fails the check at once, even if
                    // local grace remains.
                    if (!hb.Ok)
                        return Fail(hb.Message, writeStatusFile, ent, cacheExpires);
                    // TryHeartbeat saves only an entitlement whose signature verifies, so this
                    // re-read yields either that one or the unchanged file.
                    ent = JsonSerializer.Deserialize<Entitlement>(File.ReadAllText(path), JsonOpts) ?? ent;
                    // If the refreshed timestamp does not parse, lastCheck becomes the default
                    // value, so the expiry lies far in the past and the check below fails. The
                    // grace count in later messages remains the pre-heartbeat value.
                    TryParseUtc(ent.LastCheckUtc, out lastCheck);
                    cacheExpires = lastCheck.AddDays(ent.GraceDays > 0 ? ent.GraceDays : 5);
                }
                // else: offline — honour grace window
            }

            // Owner seat: long grace, far-future subscription, or owner plan in UI meta.
            bool permanentOwner =
                ent.GraceDays >= 365
                || (TryParseUtc(ent.SubscriptionUntilUtc, out var subRecord) &&
                    subRecord.AddYears(-40) > DateTimeOffset.UtcNow);

            // Owner detection changes only the wording of the results. An expired window or
            // subscription still fails for owners. A subscription end more than 40 years ahead,
            // GraceDays of 365 or more, or matching UI meta each set the flag.
            var meta = ReadUiMeta();
            if (meta.TryGetValue("is_owner", out var owObj) && owObj is true)
                permanentOwner = true;
            if (meta.TryGetValue("plan_kind", out var pkObj) &&
                pkObj is string pk &&
                string.Equals(pk, "owner", StringComparison.OrdinalIgnoreCase))
                permanentOwner = true;

            // Example: last check at day 0 with 5 grace days fails from just after day 5,
            // regardless of the subscription end.
            if (DateTimeOffset.UtcNow > cacheExpires)
            {
                string msg = permanentOwner
                    ? "Owner offline window expired — connect once so APLICENSE can refresh your permanent seat."
                    : $"Offline grace expired ({grace} days). Connect and renew / reopen APLICENSE.";
                return Fail(msg, writeStatusFile, ent, cacheExpires);
            }

            // Phase A: subscription end must still allow grace
            if (TryParseUtc(ent.SubscriptionUntilUtc, out var sub) && DateTimeOffset.UtcNow > sub.AddDays(grace))
            {
                // Reached only when SubscriptionUntilUtc parses and more than grace days have
                // passed since it; a blank or unparseable date skips this test.
                string subMsg = permanentOwner
                    ? "Owner entitlement needs an online refresh. Run APLICENSE (permanent seat)."
                    : "Subscription ended and grace period elapsed. Renew to continue.";
                return Fail(subMsg, writeStatusFile, ent, cacheExpires);
            }

            // FromCloud reflects the stored activation-code marker, not whether a heartbeat
            // succeeded during this call.
            var cs = new LicenseStatus
            {
                Ok = true,
                Message = permanentOwner
                    ? $"Owner seat (permanent): {ent.Email}"
                    : $"Licensed: {ent.Email} (grace until {cacheExpires:yyyy-MM-dd} UTC).",
                Email = ent.Email,
                SeatId = ent.SeatId,
                CacheExpiresUtc = cacheExpires,
                Path = path,
                FromCloud = string.Equals(ent.ActivationCode, "DALDEVEX-CLOUD", StringComparison.OrdinalIgnoreCase)
            };
            if (writeStatusFile) WriteStatus(cs);
            return cs;
        }
        catch (Exception ex)
        {
            // Any exception, including one from the status write above, is reported here with no
            // email or seat id.
            return Fail("License check error: " + ex.Message, writeStatusFile);
        }
    }

    public static LicenseStatus Activate(string email, string? activationCode = null, int subscriptionDays = 31, string? password = null)
    {
        email = (email ?? "").Trim();
        activationCode = (activationCode ?? "").Trim();
        password ??= "";
        // Validation only requires a non-blank value containing an at sign. Fail writes the status
        // file by default.
        if (string.IsNullOrWhiteSpace(email) || !email.Contains('@'))
            return Fail("Enter a valid named-seat email.");

        var cloud = LoadCloudConfig();
        if (cloud.Enabled)
        {
            // Three outcomes follow. Success returns at once. A rejection from a reachable service
            // stands unless the dev code was given. An unreachable service with no code asks for
            // one, while any other code falls through to ActivateDev, which rejects everything but
            // the dev code.
            var cloudTry = ActivateCloud(email, cloud, password);
            if (cloudTry.Ok)
                return cloudTry;

            // Dev code still allowed for local Phase A testing when server unreachable.
            if (cloudTry.FromCloud)
            {
                // Cloud reachable but rejected the seat — only an explicit dev code falls back to local activation.
                if (!string.Equals(activationCode, DevActivationCode, StringComparison.OrdinalIgnoreCase))
                    return cloudTry;
            }
            else if (string.IsNullOrWhiteSpace(activationCode))
            {
                // This result is built directly rather than through Fail, so no status file is
                // written.
                return new LicenseStatus
                {
                    Ok = false,
                    Message = cloudTry.Message + " Start License Cloud, or pass --code DALDEVEX-DEV-ACTIVATE for local Phase A.",
                    Email = email,
                    Path = LicensePaths.EntitlementPath
                };
            }
        }

        // Also reached when the cloud is enabled but unreachable or rejecting with a code, which
        // leaves ActivateDev to judge the code.
        if (string.IsNullOrWhiteSpace(activationCode))
            return Fail("Activation code required when cloud is disabled. Use DALDEVEX-DEV-ACTIVATE or enable cloud.json.");

        return ActivateDev(email, activationCode, subscriptionDays);
    }

    /// <summary>Activate via License Cloud: server must know this email + machine.</summary>
    public static LicenseStatus ActivateCloud(string email, CloudConfig? cloud = null, string? password = null)
    {
        cloud ??= LoadCloudConfig();
        // The email is lowercased before sending, so the server and the returned status see the
        // normalised form.
        email = email.Trim().ToLowerInvariant();
        var resp = PostCloud(cloud, "/v1/activate", new { email, password = password ?? "", machine_id = GetMachineId() });
        // FromCloud false marks a transport failure; Activate relies on this flag to tell an
        // unreachable service from a rejection. No status file is written here.
        if (!resp.Reached)
            return new LicenseStatus
            {
                Ok = false,
                Message = resp.Message,
                Email = email,
                Path = LicensePaths.EntitlementPath,
                FromCloud = false
            };

        if (!resp.Ok || resp.Entitlement is null)
        {
            // A rejection still records plan and renewal details in UI meta so the interface can
            // show them.
            WriteUiMeta(resp);
            return new LicenseStatus
            {
                Ok = false,
                Message = resp.Message,
                Email = email,
                Path = LicensePaths.EntitlementPath,
                FromCloud = true
            };
        }

        // The entitlement is verified before saving, so a bad signature never replaces the
        // existing file.
        if (!VerifySignature(resp.Entitlement))
            return Fail("Cloud returned entitlement with invalid signature (HMAC mismatch).", ent: resp.Entitlement);

        Save(resp.Entitlement);
        WriteUiMeta(resp);
        // If the cloud is enabled, Check sends a heartbeat of its own, so a successful activation
        // makes a second request.
        return Check();
    }

    /// <summary>Re-check against the cloud, then run a full local check.</summary>
    public static LicenseStatus Heartbeat()
    {
        if (!File.Exists(LicensePaths.EntitlementPath))
            return Fail("No license to heartbeat.");
        // Reading and parsing sit outside any try, so malformed JSON throws to the caller.
        var ent = JsonSerializer.Deserialize<Entitlement>(File.ReadAllText(LicensePaths.EntitlementPath), JsonOpts);
        if (ent is null || string.IsNullOrWhiteSpace(ent.Email))
            return Fail("License corrupt.");
        var cloud = LoadCloudConfig();
        // Sent even when the cloud is disabled; an empty api_base comes back unreached without a
        // request being made.
        var hb = TryHeartbeat(ent.Email, cloud);
        // An unreachable service returns without writing a status file. Otherwise Check runs and
        // may send a second heartbeat.
        if (!hb.Reached)
            return new LicenseStatus
            {
                Ok = false,
                Message = hb.Message,
                Email = ent.Email,
                Path = LicensePaths.EntitlementPath
            };
        return Check();
    }

    /// <summary>Phase A: local license for one named seat (email + activation code).</summary>
    public static LicenseStatus ActivateDev(string email, string activationCode, int subscriptionDays = 31)
    {
        email = (email ?? "").Trim();
        activationCode = (activationCode ?? "").Trim();
        // Validation is repeated because this method is public and can be called directly.
        if (string.IsNullOrWhiteSpace(email) || !email.Contains('@'))
            return Fail("Enter a valid named-seat email.");
        if (!string.Equals(activationCode, DevActivationCode, StringComparison.OrdinalIgnoreCase))
            return Fail("Invalid activation code. Use cloud seat email, or DALDEVEX-DEV-ACTIVATE for local Phase A.");

        var now = DateTimeOffset.UtcNow;
        // SeatId hashes the trimmed email before lowercasing, so the same address in different
        // case gives different seat ids, while Email is stored lowercased. The id keeps the first
        // 12 hex characters of the SHA-256 digest.
        var ent = new Entitlement
        {
            Email = email.ToLowerInvariant(),
            SeatId = "seat-" + Convert.ToHexString(
                SHA256.HashData(Encoding.UTF8.GetBytes(email)))[..12].ToLowerInvariant(),
            OrgId = "org-local-phaseA",
            Product = "DaldeVex.Toolbar",
            Status = "active",
            IssuedUtc = now.ToString("o"),
            LastCheckUtc = now.ToString("o"),
            SubscriptionUntilUtc = now.AddDays(subscriptionDays).ToString("o"),
            GraceDays = 5,
            ActivationCode = DevActivationCode
        };
        // Signing comes last because Canonical covers every field set above; Signature itself is
        // not part of the signed text.
        ent.Signature = ComputeSignature(ent);
        Save(ent);
        return Check();
    }

    /// <summary>
    /// Only the entitlement is removed. Machine id, cloud config and UI meta stay, so an is_owner
    /// flag in meta persists into the next activation.
    /// </summary>
    public static void Deactivate()
    {
        if (File.Exists(LicensePaths.EntitlementPath))
            File.Delete(LicensePaths.EntitlementPath);
        WriteStatus(new LicenseStatus { Ok = false, Message = "License deactivated on this PC.", Path = LicensePaths.EntitlementPath });
    }

    public static void Save(Entitlement ent)
    {
        // Creates the directory before writing, so saving works on a first activation.
        Directory.CreateDirectory(LicensePaths.LicenseDir);
        File.WriteAllText(LicensePaths.EntitlementPath, JsonSerializer.Serialize(ent, JsonOpts));
    }

    /// <summary>
    /// Blank renewal and site values are replaced with defaults. Failures are swallowed, so a
    /// missing meta file never blocks activation.
    /// </summary>
    private static void WriteUiMeta(CloudCallResult resp)
    {
        try
        {
            var meta = new
            {
                plan_kind = resp.PlanKind,
                plan_label = resp.PlanLabel,
                days_remaining = resp.DaysRemaining,
                renew_url = string.IsNullOrWhiteSpace(resp.RenewUrl) ? "https://www.toolbar-vendor.example/buy/" : resp.RenewUrl,
                website = string.IsNullOrWhiteSpace(resp.Website) ? "https://www.toolbar-vendor.example" : resp.Website,
                is_trial = resp.IsTrial,
                is_owner = resp.IsOwner,
                subscription_until_utc = resp.SubscriptionUntilUtc,
                message = resp.Message,
                updated_utc = DateTimeOffset.UtcNow.ToString("o")
            };
            File.WriteAllText(LicensePaths.UiMetaPath, JsonSerializer.Serialize(meta, JsonOpts));
        }
        catch
        {
            /* best-effort UI meta */
        }
    }

    /// <summary>
    /// Keys are case-insensitive when the file exists. Numbers that fit Int32 become int and others
    /// become double, which matters because WriteStatus only uses an int days_remaining. A missing
    /// file or any error gives an empty dictionary.
    /// </summary>
    public static Dictionary<string, object?> ReadUiMeta()
    {
        try
        {
            if (!File.Exists(LicensePaths.UiMetaPath))
                return new Dictionary<string, object?>();
            var raw = File.ReadAllText(LicensePaths.UiMetaPath);
            using var doc = JsonDocument.Parse(raw);
            var dict = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in doc.RootElement.EnumerateObject())
            {
                dict[p.Name] = p.Value.ValueKind switch
                {
                    JsonValueKind.String => p.Value.GetString(),
                    JsonValueKind.Number => p.Value.TryGetInt32(out var i) ? i : p.Value.GetDouble(),
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    _ => p.Value.ToString()
                };
            }
            return dict;
        }
        catch
        {
            return new Dictionary<string, object?>();
        }
    }

    /// <summary>
    /// Reached separates a transport failure from a server answer. PostCloud sets RenewUrl and
    /// Website to empty when absent, so these defaults apply only to results built elsewhere.
    /// </summary>
    private sealed class CloudCallResult
    {
        public bool Reached { get; init; }
        public bool Ok { get; init; }
        public string Message { get; init; } = "";
        public Entitlement? Entitlement { get; init; }
        public int? DaysRemaining { get; init; }
        public string PlanKind { get; init; } = "";
        public string PlanLabel { get; init; } = "";
        public bool IsTrial { get; init; }
        public bool IsOwner { get; init; }
        public string RenewUrl { get; init; } = "https://www.toolbar-vendor.example/buy/";
        public string Website { get; init; } = "https://www.toolbar-vendor.example";
        public string SubscriptionUntilUtc { get; init; } = "";
    }

    /// <summary>
    /// The file is saved only when the reply is ok, carries an entitlement and that entitlement
    /// verifies. An ok reply without a valid entitlement leaves the file untouched but still
    /// returns Ok.
    /// </summary>
    private static CloudCallResult TryHeartbeat(string email, CloudConfig cloud)
    {
        var resp = PostCloud(cloud, "/v1/heartbeat", new { email, machine_id = GetMachineId() });
        if (!resp.Reached)
            return resp;

        if (resp.Ok && resp.Entitlement is not null && VerifySignature(resp.Entitlement))
        {
            Save(resp.Entitlement);
            WriteUiMeta(resp);
        }
        return resp;
    }

    /// <summary>
    /// Each call blocks on a new HttpClient. If the body is not a JSON object, the lookups below
    /// throw and the result is reported as unreachable.
    /// </summary>
    private static CloudCallResult PostCloud(CloudConfig cloud, string path, object body)
    {
        try
        {
            var baseUrl = (cloud.ApiBase ?? "").TrimEnd('/');
            if (string.IsNullOrWhiteSpace(baseUrl))
                return new CloudCallResult { Reached = false, Message = "Cloud api_base empty." };

            // The timeout is clamped: TimeoutMs 0 gives 500 ms and 60000 gives 15000 ms.
            using var http = new HttpClient { Timeout = TimeSpan.FromMilliseconds(Math.Clamp(cloud.TimeoutMs, 500, 15000)) };
            using var resp = http.PostAsJsonAsync($"{baseUrl}{path}", body).GetAwaiter().GetResult();
            var raw = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            // An empty body parses as an empty object, so the defaults below apply rather than a
            // parse error.
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(raw) ? "{}" : raw);
            var root = doc.RootElement;
            // Only a literal JSON true counts; a string "true" or a 1 is treated as not ok.
            var ok = root.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True;
            var msg = root.TryGetProperty("message", out var mEl) ? mEl.GetString() ?? "" : resp.ReasonPhrase ?? "";
            Entitlement? ent = null;
            if (root.TryGetProperty("entitlement", out var entEl) && entEl.ValueKind == JsonValueKind.Object)
            {
                ent = JsonSerializer.Deserialize<Entitlement>(entEl.GetRawText(), JsonOpts);
            }
            // A failing HTTP status without any message falls back to its numeric code, for
            // example Cloud HTTP 503.
            if (!resp.IsSuccessStatusCode && string.IsNullOrWhiteSpace(msg))
                msg = $"Cloud HTTP {(int)resp.StatusCode}";

            int? days = null;
            if (root.TryGetProperty("days_remaining", out var dEl) && dEl.TryGetInt32(out var d))
                days = d;

            // Ok requires both a 2xx status and ok true, so a 200 reply with ok false is a denial.
            return new CloudCallResult
            {
                Reached = true,
                Ok = ok && resp.IsSuccessStatusCode,
                Message = string.IsNullOrWhiteSpace(msg) ? (ok ? "OK" : "Cloud denied.") : msg,
                Entitlement = ent,
                PlanKind = root.TryGetProperty("plan_kind", out var pkEl) ? pkEl.GetString() ?? "" : "",
                PlanLabel = root.TryGetProperty("plan_label", out var plEl) ? plEl.GetString() ?? "" : "",
                DaysRemaining = days,
                IsTrial = root.TryGetProperty("is_trial", out var tEl) && tEl.ValueKind == JsonValueKind.True,
                IsOwner = root.TryGetProperty("is_owner", out var oEl) && oEl.ValueKind == JsonValueKind.True,
                RenewUrl = root.TryGetProperty("renew_url", out var ruEl) ? ruEl.GetString() ?? "" : "",
                Website = root.TryGetProperty("website", out var wEl) ? wEl.GetString() ?? "" : "",
                SubscriptionUntilUtc = root.TryGetProperty("subscription_until_utc", out var suEl) ? suEl.GetString() ?? "" : ""
            };
        }
        catch (Exception ex)
        {
            return new CloudCallResult { Reached = false, Ok = false, Message = "Cloud unreachable: " + ex.Message };
        }
    }

    /// <summary>
    /// The status file is written unless the caller opts out, so most failures leave a snapshot
    /// behind.
    /// </summary>
    private static LicenseStatus Fail(
        string message,
        bool writeStatusFile = true,
        Entitlement? ent = null,
        DateTimeOffset? cacheExpires = null)
    {
        var cs = new LicenseStatus
        {
            Ok = false,
            Message = message,
            Email = ent?.Email ?? "",
            SeatId = ent?.SeatId ?? "",
            CacheExpiresUtc = cacheExpires,
            Path = LicensePaths.EntitlementPath
        };
        if (writeStatusFile) WriteStatus(cs);
        return cs;
    }

    private static void WriteStatus(LicenseStatus st)
    {
        // Days and plan label from UI meta take precedence over values computed here, even when
        // that meta is older than the status.
        int? daysOut = null;
        string planOut = "";
        string renewOut =
            "https://www.toolbar-vendor.example/buy/";

        var meta0 = ReadUiMeta();

        if (meta0.TryGetValue("days_remaining", out var dv) && dv is int ddd)
            daysOut = ddd;

        if (meta0.TryGetValue("plan_label", out var pl) && pl is string pls)
            planOut = pls;

        if (meta0.TryGetValue("renew_url", out var ru) && ru is string rus &&
            !string.IsNullOrWhiteSpace(rus))
            renewOut = rus;

        if (daysOut is null && st.CacheExpiresUtc.HasValue)
        {
            // Days are rounded up and floored at zero: 2.1 days left gives 3, and an expired
            // window gives 0.
            const int daysFloor = 0;
            var daysGrace =
                (int)Math.Ceiling(
                    (st.CacheExpiresUtc.Value -
                     DateTimeOffset.UtcNow).TotalDays);

            daysOut =
                Math.Max(
                    daysFloor,
                    daysGrace);
        }

        // The generic label applies only to successful statuses with no plan label in meta.
        if (string.IsNullOrWhiteSpace(planOut) && st.Ok)
            planOut =
                daysOut.HasValue
                    ? $"Licensed — {daysOut.Value} day(s) grace/period remaining"
                    : "Licensed";

        var snap = new
        {
            ok = st.Ok,
            message = st.Message,
            email = st.Email,
            seat_id = st.SeatId,
            cache_expires_utc = st.CacheExpiresUtc?.ToString("o"),
            path = st.Path,
            from_cloud = st.FromCloud,
            checked_utc = DateTimeOffset.UtcNow.ToString("o"),
            days_remaining = daysOut,
            plan_label = planOut,
            renew_url = renewOut
        };

        // Unlike the meta writers, this write is not wrapped, so an IO error propagates to the
        // caller.
        File.WriteAllText(
            LicensePaths.StatusPath,
            JsonSerializer.Serialize(snap, JsonOpts));
    }

    /// <summary>
    /// RoundtripKind keeps the offset from the round-trip strings written by this class. On failure
    /// dto stays at its default, which callers may still use.
    /// </summary>
    private static bool TryParseUtc(string? s, out DateTimeOffset dto)
    {
        dto = default;
        if (string.IsNullOrWhiteSpace(s)) return false;
        return DateTimeOffset.TryParse(s, null, System.Globalization.DateTimeStyles.RoundtripKind, out dto);
    }

    /// <summary>
    /// Field order and the pipe separator define what is signed, so changing either invalidates
    /// every stored entitlement. Only Email and Status are normalised; every other field must match
    /// exactly.
    /// </summary>
    private static string Canonical(Entitlement e) =>
        string.Join("|",
            e.Schema,
            e.Email.Trim().ToLowerInvariant(),
            e.SeatId,
            e.OrgId,
            e.Product,
            e.Status.ToLowerInvariant(),
            e.IssuedUtc,
            e.LastCheckUtc,
            e.SubscriptionUntilUtc,
            e.GraceDays.ToString(),
            e.ActivationCode);

    /// <summary>
    /// Produces 64 lowercase hex characters from the 32-byte HMAC.
    /// </summary>
    public static string ComputeSignature(Entitlement e)
    {
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(PhaseSecret));
        var bytes = hmac.ComputeHash(Encoding.UTF8.GetBytes(Canonical(e)));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    /// <summary>
    /// A blank signature fails outright. The given value is trimmed and lowercased first, so
    /// uppercase hex from a server still matches. The length test returns early, before the
    /// fixed-time comparison of equal-length values.
    /// </summary>
    public static bool VerifySignature(Entitlement e)
    {
        if (string.IsNullOrWhiteSpace(e.Signature)) return false;
        var expected = ComputeSignature(e);
        var given = e.Signature.Trim().ToLowerInvariant();
        if (expected.Length != given.Length) return false;
        return CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(expected),
            Encoding.UTF8.GetBytes(given));
    }
}
