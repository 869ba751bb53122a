namespace DalroVel.Multiplayer;

/// <summary>
/// One slot at a time; a ticket stays current only until the next TryBegin or Invalidate bumps the
/// version, so stale completions are ignored.
/// </summary>
internal sealed class DeferredRequestScope
{
    private long version;
    private long? pending;

    /// <summary>
    /// Acquire the scope's single slot. The version advances when a request
    /// begins or when the scope is invalidated.
    /// </summary>
    public bool TryBegin(out long ticket)
    {
        ticket = this.version;
        // When busy, the returned ticket is the current version and matches no new request.
        if (this.pending != null)
            return false;

        ticket = ++this.version;
        this.pending = ticket;
        return true;
    }

    public bool IsCurrent(long ticket)
    {
        // Both must match: Invalidate clears pending, and a later request reuses the slot with a
        // higher version.
        return this.pending == ticket && this.version == ticket;
    }

    public void Complete(long ticket)
    {
        // A ticket from before Invalidate no longer matches, so it can't release a newer request's
        // slot.
        if (this.pending == ticket)
            this.pending = null;
    }

    public void Invalidate()
    {
        this.version++;
        this.pending = null;
    }
}
