/*
 * Evaluate turns the counts and measurements from a handrail build stage into a
 * HandrailStageAudit, and Format renders that audit as a plain-text report. Evaluate collects
 * every problem into one failures list as it goes, and the audit's Pass is true only when that
 * list ends up empty. It also asks TopHandrailCalculator for loop-shape faults and
 * HandrailCapPlateCalculator for cap interface faults, and adds their messages to the same list.
 * Callers fill the input, call Evaluate, then optionally pass the result to Format.
 */
using NorbeZa.Models;

namespace NorbeZa.Calculations;

/// <summary>
/// Everything Evaluate reads comes from this object. By default both sides are expected and both
/// runoffs must reach 300 mm. Evaluate reads Dim directly and passes LoopLayout on without checking
/// them, so callers set both.
/// </summary>
public sealed class HandrailStageAuditInput
{
    public bool ExpectLeft { get; init; } = true;
    public bool ExpectRight { get; init; } = true;
    public NosingLayout LoopLayout { get; init; } = default!;
    public double RunoffBottomMm { get; init; } = 300.0;
    public double RunoffTopMm { get; init; } = 300.0;
    public HandrailDimAudit Dim { get; init; } = default!;
    public IReadOnlyList<HandrailSegment> Rails { get; init; } = Array.Empty<HandrailSegment>();
    public int TopRailsRequested { get; init; }
    public int TopRailsCreated { get; init; }
    /// <summary>True when top-mounted handrail posts exist and each needs an Ø16 pin.</summary>
    public bool TopMountPinsRequired { get; init; }
    /// <summary>
    /// When Acceptance is left unset, it fails with no messages, so the heights check fails
    /// silently in the failures list.
    /// </summary>
    public HandrailAcceptance Acceptance { get; init; } = new(false, Array.Empty<string>());
    public int LoopsRequested { get; init; }
    public int LoopsCreated { get; init; }
    public int PostsRequested { get; init; }
    public int PostsCreated { get; init; }
    /// <summary>
    /// Only DuplicatePostsRemaining affects the result; DuplicatePostsRemoved is copied through for
    /// reporting.
    /// </summary>
    public int DuplicatePostsRemaining { get; init; }
    public int DuplicatePostsRemoved { get; init; }
    public int KneeBaysRequested { get; init; }
    public int KneeBaysCreated { get; init; }
    public int KneeCutsRequested { get; init; }
    /// <summary>
    /// Native and fallback cuts are summed and compared against KneeCutsRequested.
    /// </summary>
    public int KneeCutsNative { get; init; }
    public int KneeCutsFallback { get; init; }
    public int CapPlatesRequested { get; init; }
    public int CapPlatesCreated { get; init; }
    public int PinsRequested { get; init; }
    public int PinsCreated { get; init; }
    public int InvalidProfiles { get; init; }
    public int ZeroLengthMembers { get; init; }
    public IReadOnlyList<HandrailCapDetail> Caps { get; init; } = Array.Empty<HandrailCapDetail>();
}

/// <summary>
/// Failed is the shortfall clamped at zero, but Pass also needs an exact match. For example, 4
/// requested and 5 created gives Failed 0 and Pass false.
/// </summary>
public readonly record struct HandrailCountCheck(int Requested, int Created, int Failed)
{
    public bool Pass => Failed == 0 && Created == Requested;
}

/// <summary>
/// Every flag and count check here is filled by Evaluate. Pass equals Failures being empty.
/// </summary>
public sealed class HandrailStageAudit
{
    public bool LhPresent { get; init; }
    public bool RhPresent { get; init; }
    public bool TopRailGeometryPass { get; init; }
    public bool HeightsPass { get; init; }
    public bool BottomRunoffPass { get; init; }
    public bool TopRunoffPass { get; init; }
    public HandrailCountCheck Loops { get; init; }
    /// <summary>
    /// LoopShapePass defaults to true, so a hand-built audit counts as passing loop shape.
    /// </summary>
    public bool LoopShapePass { get; init; } = true;
    public bool DuplicatePostsPass { get; init; }
    public int DuplicatePostsRemoved { get; init; }
    public HandrailCountCheck KneeBays { get; init; }
    public HandrailCountCheck KneeCuts { get; init; }
    public int KneeCutsNative { get; init; }
    public int KneeCutsFallback { get; init; }
    public HandrailCountCheck CapPlates { get; init; }
    public HandrailCountCheck Pins { get; init; }
    public HandrailCountCheck RakingPostTopCuts { get; init; }
    public double RakingPostProjectionAboveMm { get; init; }
    public HandrailCountCheck RakingPinBottomCuts { get; init; }
    public HandrailCountCheck RakingPinTopCuts { get; init; }
    public HandrailCountCheck Posts { get; init; }
    public HandrailCountCheck TopRails { get; init; }
    public int InvalidProfiles { get; init; }
    public int ZeroLengthMembers { get; init; }
    public IReadOnlyList<string> Failures { get; init; } = Array.Empty<string>();
    public bool Pass { get; init; }
}

public static class HandrailStageAuditCalculator
{
    public static HandrailStageAudit Evaluate(HandrailStageAuditInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        var failures = new List<string>();
        // Only segments at least 1 mm long count as present, so near-zero segments don't satisfy a
        // side.
        bool lhPresent = input.Rails.Any(s => s.IsLeft && s.LengthMm >= 1.0);
        bool rhPresent = input.Rails.Any(s => !s.IsLeft && s.LengthMm >= 1.0);
        if (input.ExpectLeft && !lhPresent) failures.Add("LH top rail missing");
        if (input.ExpectRight && !rhPresent) failures.Add("RH top rail missing");

        // At most the first six acceptance messages are copied, to keep the list short.
        bool heightsPass = input.Acceptance.Pass;
        if (!heightsPass)
            failures.AddRange(input.Acceptance.Failures.Take(6));

        // A NaN runoff always fails. The 1 mm tolerance means 299.2 + 1.0 = 300.2 ≥ 300 passes.
        bool bottomRunoffPass = !double.IsNaN(input.Dim.BottomRunoffPlanMm)
            && input.Dim.BottomRunoffPlanMm + 1.0 >= input.RunoffBottomMm;
        bool topRunoffPass = !double.IsNaN(input.Dim.TopRunoffPlanMm)
            && input.Dim.TopRunoffPlanMm + 1.0 >= input.RunoffTopMm;
        // A NaN runoff is formatted as text into the message, so it still appears in the report.
        if (!bottomRunoffPass) failures.Add($"bottom runoff {input.Dim.BottomRunoffPlanMm:0.#} (want ≥{input.RunoffBottomMm:0})");
        if (!topRunoffPass) failures.Add($"top runoff {input.Dim.TopRunoffPlanMm:0.#} (want ≥{input.RunoffTopMm:0})");

        // Unlike the later count checks, this one is not guarded by Requested > 0. Any mismatch
        // adds a failure, even when nothing was requested.
        var loops = Count(input.LoopsRequested, input.LoopsCreated);
        if (!loops.Pass) failures.Add($"loop returns {loops.Created}/{loops.Requested}");

        // Both numeric arguments are fixed literals, so changing the input runoff values does not
        // change this check. Each returned fault becomes its own failure.
        var loopShape = TopHandrailCalculator.DescribeTopMountLoopFaults(
            input.Rails, input.LoopLayout, 42.4, 300.0);
        bool loopShapePass = loopShape.Count == 0;
        foreach (string fault in loopShape)
            failures.Add(fault);

        // These two checks look at what was requested, not what was created. A pin count that
        // differs from the cap count fails only when caps were requested.
        if (input.TopMountPinsRequired && input.PinsRequested < 1)
            failures.Add("Ø16 pins requested 0 — each top-mounted post needs a pin");
        if (input.TopMountPinsRequired && input.CapPlatesRequested > 0
            && input.PinsRequested != input.CapPlatesRequested)
            failures.Add($"Ø16 pins requested {input.PinsRequested} (want {input.CapPlatesRequested}, one per cap)");

        bool dupOk = input.DuplicatePostsRemaining == 0;
        if (!dupOk) failures.Add($"duplicate posts remaining {input.DuplicatePostsRemaining}");

        var knees = Count(input.KneeBaysRequested, input.KneeBaysCreated);
        // The Requested > 0 guard means an unrequested item adds no failure message. The stored
        // count check still records its own Pass.
        if (input.KneeBaysRequested > 0 && !knees.Pass) failures.Add($"knee rail bays {knees.Created}/{knees.Requested}");

        // A cut made either way counts, so mixing native and fallback cuts can still meet the
        // request.
        int kneeCutsMade = input.KneeCutsNative + input.KneeCutsFallback;
        var cuts = Count(input.KneeCutsRequested, kneeCutsMade);
        if (input.KneeCutsRequested > 0 && !cuts.Pass) failures.Add($"knee rail cuts {cuts.Created}/{cuts.Requested}");

        var caps = Count(input.CapPlatesRequested, input.CapPlatesCreated);
        if (input.CapPlatesRequested > 0 && !caps.Pass) failures.Add($"cap plates {caps.Created}/{caps.Requested}");

        var pins = Count(input.PinsRequested, input.PinsCreated);
        if (input.PinsRequested > 0 && !pins.Pass) failures.Add($"Ø16 pins {pins.Created}/{pins.Requested}");

        if (input.InvalidProfiles > 0) failures.Add($"invalid profiles {input.InvalidProfiles}");
        if (input.ZeroLengthMembers > 0) failures.Add($"zero-length members {input.ZeroLengthMembers}");

        // topRails also feeds TopRailGeometryPass below.
        var topRails = Count(input.TopRailsRequested, input.TopRailsCreated);
        if (input.TopRailsRequested > 0 && !topRails.Pass) failures.Add($"top rails {topRails.Created}/{topRails.Requested}");

        var posts = Count(input.PostsRequested, input.PostsCreated);
        if (input.PostsRequested > 0 && !posts.Pass) failures.Add($"posts {posts.Created}/{posts.Requested}");

        // Interface fault messages are added as they come. The three raking count checks are only
        // recorded, so failures for them reach the list only through interfaces.Faults.
        var interfaces = HandrailCapPlateCalculator.AuditInterfaces(input.Caps);
        foreach (var f in interfaces.Faults) failures.Add(f);
        var rakingTop = Count(interfaces.PostTopTotal, interfaces.PostTopFitted);
        var pinBottom = Count(interfaces.PinBottomTotal, interfaces.PinBottomFitted);
        var pinTop = Count(interfaces.PinTopTotal, interfaces.PinTopFitted);

        return new HandrailStageAudit
        {
            LhPresent = lhPresent,
            RhPresent = rhPresent,
            TopRailGeometryPass = (lhPresent || !input.ExpectLeft) && (rhPresent || !input.ExpectRight) && topRails.Pass,
            HeightsPass = heightsPass,
            BottomRunoffPass = bottomRunoffPass,
            TopRunoffPass = topRunoffPass,
            Loops = loops,
            LoopShapePass = loopShapePass,
            DuplicatePostsPass = dupOk,
            DuplicatePostsRemoved = input.DuplicatePostsRemoved,
            KneeBays = knees,
            KneeCuts = cuts,
            KneeCutsNative = input.KneeCutsNative,
            KneeCutsFallback = input.KneeCutsFallback,
            CapPlates = caps,
            Pins = pins,
            RakingPostTopCuts = rakingTop,
            RakingPostProjectionAboveMm = interfaces.ProjectionAbovePlateMm,
            RakingPinBottomCuts = pinBottom,
            RakingPinTopCuts = pinTop,
            Posts = posts,
            TopRails = topRails,
            InvalidProfiles = input.InvalidProfiles,
            ZeroLengthMembers = input.ZeroLengthMembers,
            Failures = failures,
            Pass = failures.Count == 0,
        };
    }

    /// <summary>
    /// Lines follow a fixed order, start with a blank line and are joined with "\n". Each line
    /// shows the audit flag or count check it reports.
    /// </summary>
    public static string Format(HandrailStageAudit a)
    {
        ArgumentNullException.ThrowIfNull(a);
        var lines = new List<string>
        {
            "",
            "GARNEFEN HANDRAIL AUDIT",
            "-----------------------",
            Line("Top rail geometry", a.TopRailGeometryPass),
            Line("900/1000 heights", a.HeightsPass),
            Line("Bottom runoff: 300 mm", a.BottomRunoffPass),
            Line("Top runoff: 300 mm", a.TopRunoffPass),
            CountLine("Loop returns", a.Loops),
            Line("Loop shape", a.LoopShapePass),
            a.DuplicatePostsPass ? $"Duplicate posts: 0 PASS (removed {a.DuplicatePostsRemoved})" : "Duplicate posts: FAIL",
            CountLine("Knee rail bays", a.KneeBays),
            CountLine("Knee rail cuts", a.KneeCuts) + (a.KneeCuts.Requested > 0
                ? $" (native {a.KneeCutsNative}, fallback {a.KneeCutsFallback})" : ""),
            CountLine("Cap plates", a.CapPlates),
            CountLine("Ø16 pins", a.Pins),
            CountLine("Raking post-top cuts", a.RakingPostTopCuts),
            a.RakingPostProjectionAboveMm <= 0.5
                ? "Raking post retained side: BELOW plate PASS"
                : "Raking post retained side: ABOVE plate FAIL",
            a.RakingPostProjectionAboveMm <= 0.5
                ? $"Raking post projection above plate: {a.RakingPostProjectionAboveMm:0.#} mm PASS"
                : $"Raking post projection above plate: {a.RakingPostProjectionAboveMm:0.#} mm FAIL",
            CountLine("Raking pin-bottom cuts", a.RakingPinBottomCuts),
            CountLine("Raking pin-top cuts", a.RakingPinTopCuts),
            a.InvalidProfiles == 0 ? "Invalid profiles: 0 PASS" : $"Invalid profiles: {a.InvalidProfiles} FAIL",
            a.ZeroLengthMembers == 0 ? "Zero-length handrail members: 0 PASS" : $"Zero-length handrail members: {a.ZeroLengthMembers} FAIL",
            "",
            a.Pass ? "HANDRAIL RESULT: PASS" : "HANDRAIL RESULT: FAIL",
        };
        // Only a failing audit lists reasons, and at most twelve of them, each indented under the
        // result line.
        if (!a.Pass)
        {
            foreach (string f in a.Failures.Take(12))
                lines.Add("  - " + f);
        }
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Failed is requested minus created, floored at zero. For example, (3, 5) gives Failed 0,
    /// while Pass still depends on the exact match.
    /// </summary>
    private static HandrailCountCheck Count(int requested, int created) =>
        new(requested, created, Math.Max(0, requested - created));

    /// <summary>
    /// Produces a line such as "Loop shape: PASS".
    /// </summary>
    private static string Line(string name, bool pass) => name + ": " + (pass ? "PASS" : "FAIL");

    /// <summary>
    /// Produces a line such as "Cap plates: 3/4 FAIL", using the count check's own Pass.
    /// </summary>
    private static string CountLine(string name, HandrailCountCheck c) =>
        $"{name}: {c.Created}/{c.Requested} {(c.Pass ? "PASS" : "FAIL")}";
}
