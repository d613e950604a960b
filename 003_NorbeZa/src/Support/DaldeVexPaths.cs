/*
 * Derives the directory and .cfg file paths of four packages from one fixed absolute lisp root.
 * Each property rebuilds its path with Path.Combine on every read.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace NorbeZa.Support;

/// <summary>Filesystem layout for DaldeVex AutoLISP packages under the lisp root.</summary>
public static class DaldeVexPaths
{
    /// <summary>
    /// Every directory and cfg path below is derived from this constant, so changing it moves all
    /// eight paths.
    /// </summary>
    public const string LispRoot = @"D:\Projects\Machine information\lisp";

    public static string ColumnDir => Path.Combine(LispRoot, "as_column");
    public static string BeamDir => Path.Combine(LispRoot, "as_beam");
    public static string PurlinDir => Path.Combine(LispRoot, "as_sec_beam");
    public static string BraceDir => Path.Combine(LispRoot, "as_brace");

    public static string ColumnCfg => Path.Combine(ColumnDir, "AS_COLUMN.cfg");
    public static string BeamCfg => Path.Combine(BeamDir, "AS_BEAM.cfg");
    public static string PurlinCfg => Path.Combine(PurlinDir, "AS_SEC_BEAM.cfg");
    public static string BraceCfg => Path.Combine(BraceDir, "AS_BRACE.cfg");
}
