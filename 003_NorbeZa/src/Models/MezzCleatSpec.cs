using System.Collections.Generic;

namespace NorbeZa.Models;

/// <summary>
/// Mezz head fixing plate on a landing column (bracket or cleat, see <see cref="FixingKind"/>).
/// <para>
/// <see cref="WeldFaceY"/> is the column face the plate is welded to, <see cref="OutlineYz"/>
/// are the closed outline points as (Y run, Z up).
/// </para>
/// </summary>
public sealed class MezzCleatSpec
{
    public bool IsLeft { get; init; }
    /// <summary>Weld plane Y (nearest face of the landing column).</summary>
    public double WeldFaceY { get; init; }
    /// <summary>Frame of the owning landing ladder (U along run).</summary>
    public double MidX { get; init; }
    /// <summary>
    /// When unset, the run direction is +X and the plane origin is (0, 0).
    /// </summary>
    public bool HasPlanFrame { get; init; }
    public double RunDirX { get; init; } = 1;
    public double RunDirY { get; init; }
    public double PlaneOriginX { get; init; }
    public double PlaneOriginY { get; init; }
    /// <summary>Plate thickness along the run.</summary>
    public double ThicknessMm { get; init; }
    /// <summary>Z of the plate top edge.</summary>
    public double TopZ { get; init; }
    /// <summary>Plate height.</summary>
    public double HeightMm { get; init; }
    /// <summary>How far the nib protrudes.</summary>
    public double OutstandMm { get; init; }
    /// <summary>Hole slot width.</summary>
    public double SlotWidthMm { get; init; }
    /// <summary>Hole slot length.</summary>
    public double SlotLengthMm { get; init; }
    public double BoltDiameterMm { get; init; }
    /// <summary>Closed outline, (Y run, Z up) mm.</summary>
    public IReadOnlyList<ColumnPlatePointYz> OutlineYz { get; init; } = System.Array.Empty<ColumnPlatePointYz>();
    /// <summary>Bolt hole centres, same frame.</summary>
    public IReadOnlyList<ColumnPlatePointYz> BoltHolesYz { get; init; } = System.Array.Empty<ColumnPlatePointYz>();
    /// <summary>
    /// The same outline and bolt-hole lists describe the plate for either fixing kind.
    /// </summary>
    public MezzHeadFixingKind FixingKind { get; init; }
    /// <summary>Owning mezz head's UB designation; empty when not set.</summary>
    public string MezzUbDesignation { get; init; } = string.Empty;
}
