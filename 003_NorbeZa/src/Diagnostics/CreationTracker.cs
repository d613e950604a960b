using System;
using System.Collections.Generic;
using System.Linq;

namespace NorbeZa.Diagnostics;

/// <summary>Which stage is running and what it has made so far. Written down as it
/// goes, so that when AutoCAD falls over the log already says where it had got to.</summary>
public sealed class CreationTracker
{
    /// <summary>
    /// _records holds only stages that ended. _stageLog holds every BEGIN, END and FAIL line in the
    /// order they came.
    /// </summary>
    private readonly List<CreatedRecord> _records = new();
    private readonly List<string> _stageLog = new();

    public string FailedStage { get; private set; }

    public Exception Failure { get; private set; }

    public bool HasFailed => Failure is not null;

    public IReadOnlyList<CreatedRecord> Records => _records;

    public IReadOnlyList<string> StageLog => _stageLog;

    public void BeginStage(string stage)
    {
        var line = $"BEGIN {stage}";
        _stageLog.Add(line);
        // Append does nothing until StairRunLogger.Start has set a path, so stages before a run
        // starts stay only in memory.
        StairRunLogger.Append(line);
    }

    /// <param name="detail">One short phrase about WHICH object or count this stage
    /// settled, written after the count on the same line.</param>
    public void EndStage(string stage, int count, string detail = "")
    {
        var line = string.IsNullOrWhiteSpace(detail)
            ? $"END {stage} count={count}"
            : $"END {stage} count={count} {detail}";
        _stageLog.Add(line);
        _records.Add(new CreatedRecord(stage, count, detail));
        StairRunLogger.Append(line);
    }

    /// <summary>
    /// Only the latest failure is kept: a second Fail replaces both stage and exception.
    /// </summary>
    public void Fail(string stage, Exception ex)
    {
        FailedStage = stage;
        Failure = ex;
        var line = $"FAIL {stage}: {ex.GetType().Name}: {ex.Message}";
        _stageLog.Add(line);
        StairRunLogger.Append(line);
    }

    public string FormatSummary()
    {
        // Detail is left out. For example, two ended stages give "Stringer:2 | Treads:12".
        return string.Join(" | ", _records.Select(r => $"{r.Stage}:{r.Count}"));
    }
}

public readonly record struct CreatedRecord(string Stage, int Count, string Detail);
