namespace NorbeZa.Support;

/// <summary>
/// UK fastener library codes (ASTOR) and the default fastener specs.
/// </summary>
public static class FastenerCatalog
{
    public const string SupplierTd = "T&D Supplies";

    public const string SupplierFastech = "Fastec (Barrett)";

    /// <summary>Single-fastener mark prefix.</summary>
    public const string PrefixSingle = "bo";

    /// <summary>Assembly-level mark prefix when a column carries a fastener assembly.</summary>
    public const string PrefixAssembly = "BO";

    public const string StandardSet = "SET";

    /// <summary>ISO 10642 Hex-head socket countersunk.</summary>
    public const string StandardCsk = "CSK Screw EN ISO 10642";

    /// <summary>ISO 10642 Hex-head socket countersunk — Setless variant.</summary>
    public const string StandardCskSetless = "CSK Screw EN ISO 10642-Setless";

    public const string Grade88 = "8.8";

    public const string AssemblyStandard = "Standard";

    public const string AssemblySetless = "noNaW";

    public const string CoatingBzp = "BZP";

    public const string CoatingStainless = "Stainless";

    /// <summary>Fastener codes understood by the UK ASTOR local library — no hole-order extensions.</summary>
    public static readonly string[] UkLibraryStandards =
    {
        StandardSet,
        StandardCsk,
        StandardCskSetless,
    };

    public static bool IsUkLibraryStandard(string standard)
    {
        // A null standard is treated as empty and never matches.
        var s = (standard ?? "").Trim();
        foreach (var ok in UkLibraryStandards)
        {
            if (ok.Equals(s, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    /// <summary>
    /// The record compares all fields for equality, whereas EqualKey compares the item number only.
    /// </summary>
    public sealed record Spec(
        string Id,
        string ItemNumber,
        string OrderDescription,
        string Supplier,
        double DiameterMm,
        double LengthMm,
        bool StandardSetless,
        bool Stainless,
        bool Iso10642Csk = false)
    {
        public string SizeLabel => FastenerCatalog.SizeLabel(DiameterMm, LengthMm);

        /// <summary>Astor "Standard": setless CSK when setless; CSK for ISO 10642 or stainless rows; SET otherwise.</summary>
        public string Standard
        {
            get
            {
                // Setless takes precedence over both the Stainless and Iso10642Csk flags.
                if (StandardSetless)
                    return StandardCskSetless;

                // Stainless forces the CSK code even when Iso10642Csk is false.
                return Iso10642Csk || Stainless ? StandardCsk : StandardSet;
            }
        }

        public string Grade => Grade88;

        /// <summary>Astor "Assembly" — Standard, or noNaW (no nut nor washer) when setless.</summary>
        public string Assembly => StandardSetless ? AssemblySetless : AssemblyStandard;

        public string Coating => Stainless ? CoatingStainless : CoatingBzp;

        /// <summary>Workbook column "UK (ASTOR) Standard value" — same string as <see cref="Standard"/>.</summary>
        public string AstorStandard => Standard;

        /// <summary>UK library key — same string as <see cref="AstorStandard"/>.</summary>
        public string UkLibraryKey => AstorStandard;
    }

    /// <summary>M12x75 CSK 8.8 BZP — steel base floor tabs.</summary>
    public static readonly Spec FloorCskM12x75 = new(
        "floor.csk.m12x75",
        "FX-M12x75-CSK",
        "M12x75 CSK Multi Floor Fix",
        SupplierTd,
        12, 75,
        StandardSetless: true,
        Stainless: false,
        Iso10642Csk: false);

    /// <summary>M10x70 SET 8.8 BZP — bolted pull-top wall and PFC flanges.</summary>
    public static readonly Spec SetM10x70 = new(
        "set.m10x70",
        "FX-M10x70-SET",
        "M10x70 S/Screw & Nylocs",
        SupplierTd,
        10, 70,
        StandardSetless: false,
        Stainless: false);

    /// <summary>M16x70 SET 8.8 BZP — intermediate stringer doublers on face near tube axis.</summary>
    public static readonly Spec SetM16x70 = new(
        "set.m16x70",
        "FX-M16x70-SET",
        "M16x70 S/Screw & Nut",
        SupplierTd,
        16, 70,
        StandardSetless: false,
        Stainless: false);

    /// <summary>M16x50 SET 8.8 BZP — intermediate stringer doublers above a bolted pull flange (clears 70 mm host stiffeners).</summary>
    public static readonly Spec SetM16x50 = new(
        "set.m16x50",
        "FX-M16x50-SET",
        "M16x50 S/Screw & Nut",
        SupplierTd,
        16, 50,
        StandardSetless: false,
        Stainless: false);

    /// <summary>M8x25 CSK 8.8 BZP — ISO 10642 CSK; UK code "CSK Screw EN ISO 10642".</summary>
    public static readonly Spec CskM8x25 = new(
        "csk.m8x25",
        "FX-M8x25-CSK",
        "M8x25 CSK SET 8.8 BZP",
        SupplierTd,
        8, 25,
        StandardSetless: false,
        Stainless: false,
        Iso10642Csk: true);

    /// <summary>M5x30 CSK 8.8 BZP Setless — post strap screw holes.</summary>
    public static readonly Spec CskM5x30Setless = new(
        "wall.csk.m5x30",
        "FX-M5x30-CSK",
        "M5x30 CSK Setless BZP",
        SupplierTd,
        5, 30,
        StandardSetless: true,
        Stainless: false);

    /// <summary>M10x70 CSK Stainless — FOH fixings (Fastec / Barrett).</summary>
    public static readonly Spec CskM10x70Stainless = new(
        "foh.csk.m10x70",
        "FX-M10x70-CSK-SS",
        "M10x70 C/Sunk Stainless & Nylocs",
        SupplierFastech,
        10, 70,
        StandardSetless: false,
        Stainless: true,
        Iso10642Csk: true);

    /// <summary>
    /// Mark numbers in SingleMarkFor follow this order: bo1 is FloorCskM12x75 and bo7 is
    /// CskM10x70Stainless. Reordering or inserting entries renumbers existing marks.
    /// </summary>
    public static IReadOnlyList<Spec> All { get; } =
    [
        FloorCskM12x75,
        SetM10x70,
        SetM16x70,
        SetM16x50,
        CskM8x25,
        CskM5x30Setless,
        CskM10x70Stainless,
    ];

    /// <summary>Pick a default fastener from diameter, standard designation and flange layout.</summary>
    /// <param name="capThroughFlange">When true, an M16 resolves to the shorter M16×50 bolt.</param>
    public static Spec Resolve(double diameterMm, string standard, bool capThroughFlange = false, bool fohStainless = false)
    {
        // The diameter is rounded to whole millimetres before matching, so 9.6 gives 10 and 16.4
        // gives 16. Math.Round rounds halves to even, so 12.5 gives 12.
        int d = (int)Math.Round(diameterMm);
        bool setless = IsSetless(standard);
        bool csk = IsCsk(standard);

        // The FOH stainless case comes first, so any M10 on an FOH fixing resolves to the
        // stainless row whatever the standard text says, even setless.
        if (fohStainless && d == 10)
            return CskM10x70Stainless;

        // The setless rows are checked before the CSK rows because IsCsk is also true for setless
        // designations.
        if (setless && d == 12)
            return FloorCskM12x75;

        if (setless && d == 5)
            return CskM5x30Setless;

        // A setless M8 or M10 skips these CSK rows and falls through to the diameter-only
        // fallbacks below.
        if (csk && !setless && d == 8)
            return CskM8x25;

        if (csk && !setless && d == 10)
            return fohStainless ? CskM10x70Stainless : SetM10x70;

        // These fallbacks ignore the standard. Any other diameter ends at SetM10x70, so an M20
        // resolves to FX-M10x70-SET.
        if (d == 10) return SetM10x70;
        if (d == 16) return capThroughFlange ? SetM16x50 : SetM16x70;
        if (d == 8) return CskM8x25;
        if (d == 12) return FloorCskM12x75;
        if (d == 5) return CskM5x30Setless;
        return SetM10x70;
    }

    public static Spec Lookup(string itemNumber, double diameterMm, string standard, bool capThroughFlange = false, bool fohStainless = false)
    {
        var item = (itemNumber ?? "").Trim();
        // A blank item number skips the scan. A non-blank number that is not in All also falls
        // back to Resolve.
        if (item.Length > 0)
        {
            foreach (var spec in All)
            {
                if (spec.ItemNumber.Equals(item, StringComparison.OrdinalIgnoreCase))
                    return spec;
            }
        }

        return Resolve(diameterMm, standard, capThroughFlange, fohStainless);
    }

    public static bool IsFohLayer(string layerName) =>
        (layerName ?? "").StartsWith("FOH", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// SizeLabel(16, 50) gives "M16×50", with a multiplication sign. It therefore never matches the
    /// "x" spelling used in the item numbers.
    /// </summary>
    public static string SizeLabel(double diameterMm, double lengthMm) =>
        $"M{Math.Round(diameterMm):0}×{Math.Round(lengthMm):0}";

    /// <summary>Stable key for workbook bin equality — ItemNumber alone (standard is stored separately).</summary>
    public static string EqualKey(Spec spec) =>
        spec.ItemNumber.Trim().ToUpperInvariant();

    /// <summary>Inquiry/ITEMCODES mark for a workbook ItemNumber (bo1, bo2, …).</summary>
    public static string SingleMarkFor(string itemNumber)
    {
        var item = (itemNumber ?? "").Trim();
        for (var k = 0; k < All.Count; k++)
        {
            if (All[k].ItemNumber.Equals(item, StringComparison.OrdinalIgnoreCase))
                return PrefixSingle + (k + 1).ToString();
        }

        // Every unknown non-blank item number shares the next mark, currently bo8. A blank number
        // gives the bare prefix "bo".
        return item.Length > 0 ? PrefixSingle + (All.Count + 1).ToString() : PrefixSingle;
    }

    /// <summary>Inquiry mark for assembly-level fastener elements (BO1, BO2, …).</summary>
    public static string AssemblyMarkFor(string itemNumber) =>
        SingleMarkFor(itemNumber).ToUpperInvariant();

    public static bool IsSetless(string standard)
    {
        var s = (standard ?? "").Trim();
        // This also matches the assembly code "noNaW", so an Assembly value passed as the standard
        // counts as setless.
        return s.Contains("Setless", StringComparison.OrdinalIgnoreCase)
            || s.Contains(AssemblySetless, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>True for any CSK standard designation (either the captive CSK or the setless CSK).</summary>
    public static bool IsCsk(string standard)
    {
        var s = (standard ?? "").Trim();
        // These are plain substring tests. StandardCskSetless contains both "CSK" and "10642", so
        // it is CSK here too. "SET" alone is not.
        return s.Contains("10642", StringComparison.OrdinalIgnoreCase)
            || s.Contains("CSK", StringComparison.OrdinalIgnoreCase)
            || s.Contains("Countersunk", StringComparison.OrdinalIgnoreCase)
            || s.Contains("Countersink", StringComparison.OrdinalIgnoreCase);
    }
}
