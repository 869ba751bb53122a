// Stand-in for the game's Netcode library: plain synced fields with no network behind them.
// NeedsTick and ChildNeedsTick are settable, so a host or test can hold a field "still arriving".
using StardewValley;

namespace Netcode;

public interface INetSerializable {
    bool NeedsTick { get; set; }
    bool ChildNeedsTick { get; set; }
}

public interface INetObject<T> where T : INetSerializable {
    T NetFields { get; }
}

public class NetFields : INetSerializable {
    public bool NeedsTick { get; set; }
    public bool ChildNeedsTick { get; set; }
}

public class NetField<T> : NetFields {
    public T Value { get; set; }
}

public sealed class NetString : NetField<string> { }
public sealed class NetInt : NetField<int> { }
public sealed class NetBool : NetField<bool> { }
public sealed class NetLong : NetField<long> { }
public sealed class NetEnum<T> : NetField<T> where T : struct, Enum { }
public sealed class NetRef<T> : NetField<T> where T : class { }

public sealed class NetDictionary<TKey, TValue> : Dictionary<TKey, TValue>, INetSerializable where TKey : notnull {
    public bool NeedsTick { get; set; }
    public bool ChildNeedsTick { get; set; }
}

/// <summary>An event that runs its handlers as soon as it is fired.</summary>
public sealed class NetEvent0 : NetFields {
    public event Action onEvent;
    public void Fire() => onEvent?.Invoke();
}

/// <summary>
/// A lock shared by all players: a request is granted, or refused when another player holds it, on
/// the next Update.
/// </summary>
public sealed class NetMutex : NetFields {
    private const long Free = -1;
    private long owner = Free;
    private (Action Acquired, Action Failed)? request;

    public void RequestLock(Action acquired = null, Action failed = null) => request = (acquired, failed);

    public bool IsLocked() => owner != Free;

    public bool IsLockHeld() => owner == Game1.player.UniqueMultiplayerID;

    public void ReleaseLock() {
        if (IsLockHeld()) owner = Free;
    }

    public void Update(GameLocation location) {
        if (request is not { } pending) return;
        request = null;
        if (IsLocked() && !IsLockHeld()) {
            pending.Failed?.Invoke();
            return;
        }
        owner = Game1.player.UniqueMultiplayerID;
        pending.Acquired?.Invoke();
    }
}
