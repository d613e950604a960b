/*
 * Reads stair, section and recipe settings and regulation presets from JSON files in a
 * Configuration folder beside the executing assembly. When a file is missing or holds the JSON
 * literal null, it falls back to values set in code. Regulation presets come from the first source
 * that yields at least one preset: a folder named by an environment variable, then a compliance
 * pack, then a plain preset dictionary, then the built-in set. File-based presets pass through
 * KeyRegulationRules, and GetRegulationRuleSet then picks one preset by name with fallbacks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using NorbeZa.Models;

namespace NorbeZa.Configuration
{
    /// <summary>
    /// Loads tunable stair and section default values from JSON configuration.
    /// </summary>
    public static class DefaultsLoader
    {
        /// <summary>
        /// Every deserialization here shares these options. Property names match regardless of
        /// case, so "maxRiseMm" binds to MaxRiseMm. Comments inside the JSON are skipped, and a
        /// trailing comma after the last item is accepted instead of failing. A single static
        /// instance is reused because an options object caches type metadata after its first use.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true
        };

        /// <summary>
        /// Returns the built-in defaults when the file is missing or holds null. Properties absent
        /// from the file keep their initializer values, because the serializer creates the object
        /// through its parameterless constructor and sets only the properties present. Malformed
        /// JSON is not caught here, so a JsonException reaches the caller.
        /// </summary>
        public static StairDefaults LoadStairDefaults()
        {
            var path = ResolveConfigPath("StairDefaults.json");
            if (!File.Exists(path))
                return StairDefaults.CreateBuiltIn();

            var json = File.ReadAllText(path);
            return JsonSerializer.Deserialize<StairDefaults>(json, JsonOptions) ?? StairDefaults.CreateBuiltIn();
        }

        /// <summary>
        /// Follows the same flow as LoadStairDefaults, for SectionDefaults. A missing file or a
        /// null document gives the built-in object, and any property the file leaves out keeps the
        /// value set in SectionDefaults.
        /// </summary>
        public static SectionDefaults LoadSectionDefaults()
        {
            var path = ResolveConfigPath("SectionDefaults.json");
            if (!File.Exists(path))
                return SectionDefaults.CreateBuiltIn();

            var json = File.ReadAllText(path);
            return JsonSerializer.Deserialize<SectionDefaults>(json, JsonOptions) ?? SectionDefaults.CreateBuiltIn();
        }

        /// <summary>
        /// There is no built-in fallback here: a missing file, or one holding null, gives null, so
        /// callers must handle a null recipe.
        /// </summary>
        public static NorlatraLockedRecipe LoadNorlatraLockedRecipe()
        {
            var path = ResolveConfigPath("NorlatraLockedRecipe.json");
            if (!File.Exists(path))
                return null;

            var json = File.ReadAllText(path);
            return JsonSerializer.Deserialize<NorlatraLockedRecipe>(json, JsonOptions);
        }

        /// <summary>
        /// Loads preset rule sets by name (e.g. "Part M", "Part K", "Company"). Prefers Mater Data packs via
        /// <c>GARMENIX_COMPLIANCE_RULES_PATH</c>, then solution <c>Configuration/ComplianceRules.json</c>, then<c>RegulationRules.json</c>.
        /// </summary>
        public static IReadOnlyDictionary<string, RegulationRuleSet> LoadRegulationRules()
        {
            // The first source yielding at least one preset wins. A null or empty result moves on
            // to the next source, so a file that is present but has no presets is treated like a
            // missing one.
            var mater = TryLoadFromMaterComplianceFolder();
            if (mater != null && mater.Count > 0)
                return mater;

            var unified = TryLoadComplianceRulesPack(ResolveConfigPath("ComplianceRules.json"));
            if (unified != null && unified.Count > 0)
                return unified;

            var path = ResolveConfigPath("RegulationRules.json");
            if (File.Exists(path))
            {
                var json = File.ReadAllText(path);
                // Here the file's top level is itself the preset dictionary, keyed by preset name,
                // rather than a pack object with a Presets property.
                var loaded = JsonSerializer.Deserialize<Dictionary<string, RegulationRuleSet>>(json, JsonOptions);
                if (loaded != null && loaded.Count > 0)
                    return KeyRegulationRules(loaded);
            }

            // Reached only when no file source produced presets. The built-in set always has three
            // entries, so this method never returns an empty dictionary. This path skips
            // KeyRegulationRules, so the result has no Custom key; GetRegulationRuleSet still maps
            // "Custom" to Company through its own branch.
            return CreateBuiltInRegulationRules();
        }

        /// <summary>
        /// Loads <c>ComplianceRules.json</c>-shaped pack (deserializes to <see cref="ComplianceRulesPack"/>). Returns <c>null</c> if missing.
        /// </summary>
        public static ComplianceRulesPack LoadComplianceRulesPack(string path = null)
        {
            // With no path given, it reads the same Configuration/ComplianceRules.json that
            // LoadRegulationRules tries second. A missing file gives null rather than an empty
            // pack, and so does a document holding null.
            path ??= ResolveConfigPath("ComplianceRules.json");
            if (!File.Exists(path))
                return null;

            var json = File.ReadAllText(path);
            return JsonSerializer.Deserialize<ComplianceRulesPack>(json, JsonOptions);
        }

        /// <summary>
        /// Returns null when the pack file is missing, deserializes to null or has no presets,
        /// which tells LoadRegulationRules to try the next source.
        /// </summary>
        private static IReadOnlyDictionary<string, RegulationRuleSet> TryLoadComplianceRulesPack(string path)
        {
            var pack = LoadComplianceRulesPack(path);
            var presets = pack?.Presets;
            if (presets == null || presets.Count == 0)
                return null;

            // The entries are copied into a new case-insensitive dictionary, so lookups work
            // whatever comparer the deserializer gave the Presets dictionary.
            return KeyRegulationRules(pack.Presets);
        }

        /// <summary>
        /// Reads Mater Data–style folder: stairs_ad_m_vol2 + stairs_ad_k.
        /// </summary>
        private static IReadOnlyDictionary<string, RegulationRuleSet> TryLoadFromMaterComplianceFolder()
        {
            // Returns null, so the next source is tried, when the variable is unset, blank, or
            // names a folder that does not exist.
            var folder = global::System.Environment.GetEnvironmentVariable("GARMENIX_COMPLIANCE_RULES_PATH");
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
                return null;

            var partMPath = Path.Combine(folder, "stairs_ad_m_vol2_england.json");
            var partKPath = Path.Combine(folder, "stairs_ad_k_england.json");
            // Both files are required. If either is absent, this whole source is skipped rather
            // than mixing one file with built-in values.
            if (!File.Exists(partMPath) || !File.Exists(partKPath))
                return null;

            // Only a JsonException (malformed text or a value that cannot bind) or a
            // KeyNotFoundException (a GetProperty path that is absent) becomes null here. Other
            // exceptions, such as those from reading a value of the wrong kind as a number, are
            // not caught.
            try
            {
                // Both documents are disposed when the try block exits. Everything needed from
                // them is read before then, and Part M is deserialized from copied raw text, so
                // nothing depends on them afterwards.
                using var mDoc = JsonDocument.Parse(File.ReadAllText(partMPath));
                using var kDoc = JsonDocument.Parse(File.ReadAllText(partKPath));
                var mRoot = mDoc.RootElement;
                // The object under garmenix_part_m_preset is deserialized straight into
                // RegulationRuleSet, so its property names must match RegulationRuleSet's,
                // ignoring case.
                if (!mRoot.TryGetProperty("garmenix_part_m_preset", out var mPartEl))
                    return null;

                var mPart = JsonSerializer.Deserialize<RegulationRuleSet>(mPartEl.GetRawText(), JsonOptions);
                if (mPart == null)
                    return null;
                // A zero or negative post-centre limit is replaced by 1400, the value the built-in
                // Part M and Part K presets use.
                if (mPart.MaxHandrailPostCentresMm <= 0)
                    mPart.MaxHandrailPostCentresMm = 1400;

                var kRoot = kDoc.RootElement;
                // Part K is assembled field by field from stair_types.private and
                // flight_and_geometry.max_risers_per_flight.value. Any missing step in these paths
                // throws KeyNotFoundException, which drops the whole folder source.
                var priv = kRoot.GetProperty("stair_types").GetProperty("private");
                var kRisers = kRoot.GetProperty("flight_and_geometry").GetProperty("max_risers_per_flight").GetProperty("value").GetInt32();

                // MaxHandrailPostCentresMm is set to 1400 here rather than read from the file.
                var partK = new RegulationRuleSet
                {
                    PresetName = "Part K",
                    Description = "England AD K private stair (from Mater Data stairs_ad_k_england.json)",
                    MinRiseMm = priv.GetProperty("min_rise_mm").GetDouble(),
                    MaxRiseMm = priv.GetProperty("max_rise_mm").GetDouble(),
                    MinGoingMm = priv.GetProperty("min_going_mm").GetDouble(),
                    MaxGoingMm = priv.GetProperty("max_going_mm").GetDouble(),
                    MaxPitchDegrees = priv.GetProperty("max_pitch_degrees").GetDouble(),
                    MinTwoRPlusGMm = priv.GetProperty("min_two_r_plus_g_mm").GetDouble(),
                    MaxTwoRPlusGMm = priv.GetProperty("max_two_r_plus_g_mm").GetDouble(),
                    MaxRisersPerFlight = kRisers,
                    MaxHandrailPostCentresMm = 1400
                };

                // Neither file supplies a Company preset, so it always comes from a freshly built
                // built-in dictionary.
                var companyBuiltIn = CreateBuiltInRegulationRules()["Company"];

                // Passing the result through KeyRegulationRules also adds a Custom key that refers
                // to this same Company object.
                return KeyRegulationRules(new Dictionary<string, RegulationRuleSet>(StringComparer.OrdinalIgnoreCase)
                {
                    ["Part M"] = mPart,
                    ["Part K"] = partK,
                    ["Company"] = companyBuiltIn
                });
            }
            catch (JsonException)
            {
                return null;
            }
            catch (KeyNotFoundException)
            {
                return null;
            }
        }

        /// <summary>
        /// Copies presets into a new dictionary with ordinal case-insensitive keys, so "part m" and
        /// "Part M" find the same entry. A blank PresetName is set to its key, which changes the
        /// object passed in. If two keys differ only by case, the one enumerated later overwrites
        /// the earlier. Example: {"company": {PresetName ""}} gives keys "company" and "Custom",
        /// both pointing to one object whose PresetName is "company".
        /// </summary>
        private static IReadOnlyDictionary<string, RegulationRuleSet> KeyRegulationRules(IReadOnlyDictionary<string, RegulationRuleSet> loaded)
        {
            var dict = new Dictionary<string, RegulationRuleSet>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in loaded)
            {
                if (string.IsNullOrWhiteSpace(kv.Value.PresetName))
                    kv.Value.PresetName = kv.Key;
                dict[kv.Key] = kv.Value;
            }

            // Custom is the same object as Company, not a copy, so a change made through either
            // key shows in both. A Custom entry already present is kept as it is.
            if (dict.TryGetValue("Company", out var alias) && !dict.ContainsKey("Custom"))
                dict["Custom"] = alias;

            return dict;
        }

        /// <summary>
        /// Tries, in order: a trimmed exact-name match, case-insensitive when the rules came from
        /// this class; then Company for "Custom" or names starting "Custom stair"; then Part M;
        /// then the first entry. With rules null, presets are reloaded from disk on every call.
        /// Examples: " part k " gives Part K, "Custom stair 2" gives Company, and null, "" or "Part
        /// X" give Part M.
        /// </summary>
        public static RegulationRuleSet GetRegulationRuleSet(string presetName, IReadOnlyDictionary<string, RegulationRuleSet> rules = null)
        {
            rules ??= LoadRegulationRules();

            if (!string.IsNullOrWhiteSpace(presetName) && rules.TryGetValue(presetName.Trim(), out var selected))
                return selected;

            // This branch matters for names such as "Custom stair 1", which are not keys. It also
            // covers dictionaries with no Custom alias, such as the one
            // CreateBuiltInRegulationRules returns.
            var normalized = presetName?.Trim() ?? string.Empty;
            if (normalized.Equals("Custom", System.StringComparison.OrdinalIgnoreCase)
                || normalized.StartsWith("Custom stair", System.StringComparison.OrdinalIgnoreCase))
            {
                if (rules.TryGetValue("Company", out var custom))
                    return custom;
            }

            if (rules.TryGetValue("Part M", out var partM))
                return partM;

            // Reached only when there is no Part M key. The dictionary must hold at least one
            // entry, since First throws on an empty sequence.
            return rules.Values.First();
        }

        /// <summary>
        /// Builds new objects on every call, so a caller that changes a returned rule set does not
        /// affect later calls. The dictionary is case-insensitive but has no Custom key.
        /// </summary>
        public static IReadOnlyDictionary<string, RegulationRuleSet> CreateBuiltInRegulationRules()
        {
            // Company sets MaxPitchDegrees to null, so it gives no pitch limit value. Its rise
            // range (1–500) and going range (1–2000) are far wider than those of Part M and Part
            // K.
            return new Dictionary<string, RegulationRuleSet>(StringComparer.OrdinalIgnoreCase)
            {
                ["Part M"] = new RegulationRuleSet
                {
                    PresetName = "Part M",
                    Description = "AD M / AD K general access style",
                    MinRiseMm = 150,
                    MaxRiseMm = 170,
                    MinGoingMm = 250,
                    MaxGoingMm = 400,
                    MaxPitchDegrees = 38,
                    MinTwoRPlusGMm = 550,
                    MaxTwoRPlusGMm = 700,
                    MaxRisersPerFlight = 12,
                    MaxHandrailPostCentresMm = 1400
                },
                ["Part K"] = new RegulationRuleSet
                {
                    PresetName = "Part K",
                    Description = "AD K private stair",
                    MinRiseMm = 150,
                    MaxRiseMm = 220,
                    MinGoingMm = 220,
                    MaxGoingMm = 300,
                    MaxPitchDegrees = 42,
                    MinTwoRPlusGMm = 550,
                    MaxTwoRPlusGMm = 700,
                    MaxRisersPerFlight = 16,
                    MaxHandrailPostCentresMm = 1400
                },
                ["Company"] = new RegulationRuleSet
                {
                    PresetName = "Company",
                    Description = "Custom stair — special case; checks vs Part M for info; Create allowed on FAIL; auto split max 16/flight",
                    MinRiseMm = 1,
                    MaxRiseMm = 500,
                    MinGoingMm = 1,
                    MaxGoingMm = 2000,
                    MaxPitchDegrees = null,
                    MinTwoRPlusGMm = 1,
                    MaxTwoRPlusGMm = 5000,
                    MaxRisersPerFlight = 16,
                    MaxHandrailPostCentresMm = 5000
                }
            };
        }

        /// <summary>
        /// Returns the executing assembly's directory combined with Configuration and fileName,
        /// such as &lt;dir&gt;/Configuration/StairDefaults.json. It does not check that the file
        /// exists; each caller does that.
        /// </summary>
        private static string ResolveConfigPath(string fileName)
        {
            var assemblyLocation = Assembly.GetExecutingAssembly().Location;
            var root = Path.GetDirectoryName(assemblyLocation);
            // AppContext.BaseDirectory is used when no directory can be taken from the assembly
            // location.
            if (string.IsNullOrEmpty(root))
                root = global::System.AppContext.BaseDirectory;

            return Path.Combine(root, "Configuration", fileName);
        }
    }

    /// <summary>
    /// Root object for <c>Configuration/ComplianceRules.json</c>-style packs.
    /// </summary>
    public sealed class ComplianceRulesPack
    {
        /// <summary>
        /// The loader reads only Presets from a pack. These metadata properties, SchemaVersion
        /// included, are deserialized but never checked here, and Nation is "England" when the file
        /// omits it.
        /// </summary>
        public int SchemaVersion { get; set; }
        public string SourcePackageId { get; set; } = string.Empty;
        public string SourcePackageVersion { get; set; } = string.Empty;
        public string Nation { get; set; } = "England";
        public string EffectiveDate { get; set; } = string.Empty;
        public string LastReviewed { get; set; } = string.Empty;
        public string Disclaimer { get; set; } = string.Empty;

        /// <summary>Preset id / label → rule set (see <see cref="RegulationRuleSet"/>).</summary>
        public Dictionary<string, RegulationRuleSet> Presets { get; set; } =
            new Dictionary<string, RegulationRuleSet>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Each initializer is the built-in default, so CreateBuiltIn and a JSON file lacking a
    /// property give the same value.
    /// </summary>
    public sealed class StairDefaults
    {
        public double FloorToFloorHeightMm { get; set; } = 4080;
        public double StairWidthMm { get; set; } = 1400;
        public double PreferredGoingMm { get; set; } = 250;
        public double MaximumRiserMm { get; set; } = 170;
        public double LandingLengthMm { get; set; } = 1400;
        /// <summary>
        /// "Part M" and the three names in RegulationPresets match the keys of
        /// CreateBuiltInRegulationRules. A JSON array for RegulationPresets replaces the whole list
        /// rather than adding to it.
        /// </summary>
        public string RegulationPreset { get; set; } = "Part M";
        public string[] RegulationPresets { get; set; } = new[] { "Part M", "Part K", "Company" };

        /// <summary>
        /// Returns a fresh instance each call, so changing it does not affect other callers.
        /// </summary>
        public static StairDefaults CreateBuiltIn()
        {
            return new StairDefaults();
        }
    }

    /// <summary>
    /// The initializers are the built-in section values; JSON overrides them one property at a
    /// time.
    /// </summary>
    public sealed class SectionDefaults
    {
        public double MezzNotchVerticalMm { get; set; } = 0;
        public double MezzNotchJogReferenceMm { get; set; } = 42.53;
        public double SupportAngleRotationDegrees { get; set; } = 0;
        public bool SupportAngleMirrored { get; set; }
        public bool DebugMode { get; set; } = false;
        public string StringerProfileName { get; set; } = string.Empty;
        public string StringerDefaultProfileClass { get; set; } = "I";
        public string StringerSectionType { get; set; } = "UB";
        public string StringerSectionName { get; set; } = "UB203x133x25";
        public string StringerOrientationAxis { get; set; } = "Y";
        public double StringerPlateThicknessMm { get; set; } = 10;
        public double StringerPlateDepthMm { get; set; } = 250;
        public double StringerNoseOffsetUpMm { get; set; } = 15;
        public double StringerBottomFrontPastNoseMm { get; set; } = 70;
        public double StringerBottomBearingMm { get; set; } = 250;
        public double StringerTopStubMm { get; set; } = 200;
        public bool CreateStringers { get; set; } = true;
        public bool CreateLandingLadderFrames { get; set; } = true;
        public double LandingLadderRailDepthMm { get; set; } = 50;
        public double LandingLadderRailThicknessMm { get; set; } = 10;
        public double LandingLadderEndInsetMm { get; set; } = 33;
        public int LandingLadderRibsPerHalf { get; set; } = 3;
        public double LandingLadderRibAlongRunMm { get; set; } = 50;

        public bool CreateLandingSupportColumns { get; set; } = true;
        /// <summary>
        /// The 80 and 5 here match the size string SHS80X5 below, but they are separate settings,
        /// so changing one in JSON leaves the others unchanged.
        /// </summary>
        public double LandingColumnShsSizeMm { get; set; } = 80;
        public double LandingColumnShsWallMm { get; set; } = 5;
        public double LandingColumnBasePlateSizeMm { get; set; } = 200;
        public double LandingColumnBasePlateThicknessMm { get; set; } = 10;
        public double LandingColumnEndPlateWidthMm { get; set; } = 220;
        public double LandingColumnEndPlateHeightMm { get; set; } = 120;
        public double LandingColumnEndPlateThicknessMm { get; set; } = 10;
        public string LandingColumnSectionType { get; set; } = "Sections_square_cold BS EN10210-2 1990";
        public string LandingColumnSectionSize { get; set; } = "SHS80X5";
        /// <summary>
        /// This default is LandingColumnSectionType and LandingColumnSectionSize joined by the
        /// separator also used in the brace, knee rail and handrail post profile names. It is
        /// stored separately, so overriding the type or size does not update it.
        /// </summary>
        public string LandingColumnProfileName { get; set; } = "Sections_square_cold BS EN10210-2 1990#@§@#SHS80X5";

        public bool CreateLandingColumnBrace { get; set; } = true;
        public double LandingColumnBraceWidthMm { get; set; } = 80;
        public double LandingColumnBraceThicknessMm { get; set; } = 10;
        public double LandingColumnBraceClearBelowStringerMm { get; set; } = 10;
        public string LandingColumnBraceSectionType { get; set; } = "Flat nach DIN";
        public string LandingColumnBraceSectionSize { get; set; } = "FL80X10";
        /// <summary>
        /// This default is the brace section type and size joined in the same way, and it is
        /// equally independent of them.
        /// </summary>
        public string LandingColumnBraceProfileName { get; set; } = "Flat nach DIN#@§@#FL80X10";

        public bool CreateFixingDownTabs { get; set; } = true;
        public double FixingDownTabSizeMm { get; set; } = 60;
        public double FixingDownTabThicknessMm { get; set; } = 10;
        public double FixingDownTabFilletRadiusMm { get; set; } = 15;
        public double LandingSplitOffsetTowardBackMm { get; set; } = 10;
        public double TreadPlateThicknessMm { get; set; } = 5;
        public double RearOverhangMm { get; set; } = 15;
        public double RearUpstandHeightMm { get; set; } = 45;
        public double TreadFoldAngleDegrees { get; set; } = 89;
        public double TreadFoldRadiusMm { get; set; } = 5;
        public double TreadFoldJustification { get; set; } = 1;
        public double NosingStripWidthMm { get; set; } = 55;
        public double TopTreadLengthMm { get; set; } = 200;
        public bool CreateMezzCleats { get; set; } = true;
        public string MezzHeadFixing { get; set; } = "WeldedBolted";
        public string MezzUbDesignation { get; set; } = "UB254x102x25";
        public double MezzBeamSetDownMm { get; set; } = 41;
        public double ChipboardThicknessMm { get; set; } = 38;
        public double FloorBoardGapMm { get; set; } = 3;

        public string SupportAngleSection { get; set; } = "RSA 50x50x5";
        public string SupportAngleSectionType { get; set; } = "Angle_eq BS EN10210-2 1990";
        public string SupportAngleSectionName { get; set; } = "RSEA 50x50x5";
        public string SupportAngleProfileName { get; set; } = "RSA50x50x5";
        public double SupportAngleLengthMm { get; set; } = 200;
        public double SupportAngleTopLengthMm { get; set; } = 150;

        public bool CreateNosingConstruction { get; set; } = true;
        public bool CreateTopHandrail { get; set; } = true;
        public double HandrailHeightAbovePitchMm { get; set; } = 900;
        public double HandrailHeightOnLandingMm { get; set; } = 1000;
        public double HandrailRunoffMm { get; set; } = 300;
        public double HandrailRunoffBottomMm { get; set; } = 300;  // bottom-end runout
        public double HandrailRunoffTopMm { get; set; } = 300;     // top-end runout
        public double HandrailDownturnMm { get; set; } = 150;
        public double HandrailKnuckleClearanceMm { get; set; } = 60;
        /// <summary>
        /// It has no initializer, so its default is 0.
        /// </summary>
        public double HandrailPostFinBelowNoseMm { get; set; }
        public string HandrailSectionName { get; set; } = "CHS 42.4";
        public string HandrailSectionType { get; set; } = "CircularHollow BS EN10210-2 1990";
        public string HandrailSectionSize { get; set; } = "Ch42.4x2.5";
        public string HandrailProfileName { get; set; } = "CHS42.4x2.5";
        public string MidRailSectionName { get; set; } = "CHS 33.7";
        public bool CreateKneeRail { get; set; } = true;
        public double KneeRailHeightAbovePitchMm { get; set; } = 450;
        public double KneeRailHeightOnLandingMm { get; set; } = 550;
        /// <summary>
        /// The 33.7 also appears in KeyRailSectionSize and KneeRailSectionName, but nothing keeps
        /// the three in step.
        /// </summary>
        public double KneeRailOuterDiameterMm { get; set; } = 33.7;
        public string KneeRailSectionType { get; set; } = "CircularHollow BS EN10210-2 1990";
        public string KneeRailSectionSize { get; set; } = "Ch33.7x3";
        public string KneeRailProfileName { get; set; } = "CircularHollow BS EN10210-2 1990#@§@#Ch33.7x3";
        public string PostSectionName { get; set; } = "SHS 50x50x4";
        public bool CreateHandrailPosts { get; set; } = true;
        public string HandrailPostSectionType { get; set; } = "UK Advance Celsius SHS";
        public string HandrailPostSectionSize { get; set; } = "SHSc50x4";
        /// <summary>
        /// This default is HandrailPostSectionType joined to HandrailPostSectionSize, and it is not
        /// derived from them.
        /// </summary>
        public string HandrailPostProfileName { get; set; } = "UK Advance Celsius SHS#@§@#SHSc50x4";
        /// <summary>SHS square side, mm.</summary>
        public double HandrailPostSizeMm { get; set; } = 50;
        /// <summary>SHS wall, mm.</summary>
        public double HandrailPostWallMm { get; set; } = 4;
        public double HandrailPostFinAlongMm { get; set; } = 50;
        public double HandrailPostFinHeightMm { get; set; } = 150;
        public double HandrailPostFinThicknessMm { get; set; } = 10;
        public double HandrailPostEndInsetMm { get; set; } = 50;
        public double HandrailPostRakeFinDropMm { get; set; } = 24;
        public double HandrailPostClearanceAboveFflMm { get; set; } = 15;
        public double HandrailPostBoltEdgeMm { get; set; } = 35;
        public double HandrailPostBoltPitchMm { get; set; } = 80;
        public double HandrailPostBoltDiameterMm { get; set; } = 10;
        /// <summary>Max post centres / span, mm.</summary>
        public double HandrailPostMaxCentresMm { get; set; } = 1400;
        public bool CreateTreadAntiRattleBolts { get; set; } = true;
        public double TreadAntiRattleBoltDiameterMm { get; set; } = 8;
        public string TreadAntiRattleBoltStandard { get; set; } = "CSK Screw EN ISO 10642";
        public string TreadAntiRattleBoltGrade { get; set; } = "8.8";
        public string TreadAntiRattleBoltAssembly { get; set; } = "Standard";
        public string TreadAntiRattleBoltCoating { get; set; } = "BZP";
        public double TreadAntiRattleScrewLengthMm { get; set; } = 25;
        public double TreadAntiRattleHoleToleranceMm { get; set; } = 1;

        public bool CreateHandrailWallBrackets { get; set; } = true;
        public string HandrailWallBracketBlockName { get; set; } = "Drawn";
        /// <summary>Block-reference scale (uniform).</summary>
        public double HandrailWallBracketScale { get; set; } = 1.0;
        /// <summary>Maximum centre-to-centre distance between successive intermediate brackets along the rail.</summary>
        public double HandrailWallBracketMaxCentresMm { get; set; } = 1000;
        public string MaterialName { get; set; } = "S355";
        /// <summary>
        /// This is a single free-text default; nothing in this file parses it or keeps it in step
        /// with the other values.
        /// </summary>
        public string FabricationNotes { get; set; } = "NORLATRA closed-riser: fixing tabs PL1; Durbar Z-fold; plate stringers SG3 head 170; mezz CLT M16 SET to UB254x102 default; landing ladder; C1 columns; RSA; top handrail CHS42.4x2.5; stringer posts Celsius SHS50x4 + EPS3.";

        /// <summary>
        /// Returns a fresh instance with every initializer value.
        /// </summary>
        public static SectionDefaults CreateBuiltIn()
        {
            return new SectionDefaults();
        }
    }

}
