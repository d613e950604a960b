namespace NorbeZa.Support;

/// <summary>
/// One pending main-thread re-apply after dialog-field edits.
/// While busy or already posted, no further post is accepted.
/// </summary>
public sealed class LiveUpdateQueue
{
    public bool Busy { get; private set; }

    public bool Posted { get; private set; }

    public bool CanSchedule => !Busy && !Posted;

    /// <summary>Claim the single post slot.</summary>
    public bool TryBeginPost()
    {
        // Both flags must be clear. The caller that gets true owns the single post.
        if (Busy || Posted) return false;
        Posted = true;
        return true;
    }

    /// <summary>Sets Busy; clearing it also releases the post slot.</summary>
    public void SetBusy(bool busy)
    {
        // Setting busy keeps Posted as it is. Clearing it resets both flags and reopens the slot.
        Busy = busy;
        if (!busy) Posted = false;
    }
}
