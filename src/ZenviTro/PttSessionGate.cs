/*
 * Tracks push-to-talk state and a generation counter; each start or lock opens a generation with a
 * fresh cancellation token and invalidation task and starts base-context delivery for it. Stop
 * waits for that delivery before moving to Finalizing, and Cancel, Stop and SyncState leaving a
 * session bump the generation, so work carrying an old number is rejected. The ordered-transition
 * lock serializes Start, Stop and Lock, and Stop waits without the state lock held. This lets
 * Cancel, SyncState and TrySendContext still run during the wait, and Stop rechecks the generation
 * afterwards.
 */
namespace ZenviTro;

/// <summary>A bounded owner of the slot, generation, and agreed state; the bridge supplies each effect.</summary>
internal sealed class PttSessionGate(Action<PTTState, PTTState> stateChanged)
{
    /// <summary>
    /// Extra grace given to delivery after its token is cancelled; Stop finalizes once this also
    /// elapses.
    /// </summary>
    private static readonly TimeSpan TimedOutCaptureFlushTimeout = TimeSpan.FromMilliseconds(100);
    private long _generation;
    private PTTState _state;
    private readonly object _orderedTransitionLock = new();
    private readonly object _stateLock = new();
    /// <summary>
    /// Delivery task for the current generation; Task.CompletedTask whenever a transition closes
    /// the session.
    /// </summary>
    private Task _baseContextDelivery = Task.CompletedTask;
    /// <summary>
    /// Completed when the current generation ends, so Stop's wait returns early; continuations run
    /// asynchronously, not inline under the lock that completes it.
    /// </summary>
    private TaskCompletionSource<bool> _generationInvalidated = CreateInvalidationSource();
    private CancellationTokenSource _generationCancellation = new();

    /// <summary>Gets the current PTT state.</summary>
    internal PTTState State
    {
        get { lock (_stateLock) return _state; }
    }

    /// <summary>Gets the current session generation.</summary>
    internal long Generation
    {
        get { lock (_stateLock) return _generation; }
    }

    internal bool IsCurrentActive(long generation)
    {
        // True only while the passed generation is still the current one and the state is Active
        // or Locked.
        lock (_stateLock) return generation == _generation && _state is PTTState.Active or PTTState.Locked;
    }

    internal long Start(Action sendMessage, Func<long, CancellationToken, Task> startBaseContextDelivery)
    {
        lock (_orderedTransitionLock)
        {
            lock (_stateLock)
            {
                // The message is sent under both locks before the generation changes, so message
                // order matches transition order.
                sendMessage();
                InvalidateGenerationLocked();
                _generation++;
                SetStateLocked(PTTState.Active);
                // The starter's synchronous part runs under both locks and receives the new
                // generation and its token.
                _baseContextDelivery = startBaseContextDelivery(_generation, _generationCancellation.Token);
                return _generation;
            }
        }
    }

    internal bool Stop(TimeSpan baseContextFlushTimeout, Action sendMessage, long? expectedGeneration = null)
    {
        SessionSnapshot snapshot;

        lock (_orderedTransitionLock)
        {
            snapshot = CaptureSnapshot();
            if (snapshot.State is not (PTTState.Active or PTTState.Locked)
                || expectedGeneration.HasValue && expectedGeneration.Value != snapshot.Generation)
            {
                return false;
            }

            // WaitAny returns 0 when delivery finished, 1 when the generation was invalidated, and
            // -1 on timeout. For example, delivery still running after the timeout gives -1: the
            // token is cancelled, 100 ms more is waited, then the session finalizes anyway.
            if (Task.WaitAny(
                    [snapshot.BaseContextDelivery, snapshot.GenerationInvalidated],
                    baseContextFlushTimeout) is not 0)
            {
                lock (_stateLock)
                {
                    if (snapshot.Generation != _generation
                        || _state is not (PTTState.Active or PTTState.Locked))
                    {
                        return false;
                    }

                    _generationCancellation.Cancel();
                }

                Task.WaitAny(
                    [snapshot.BaseContextDelivery, snapshot.GenerationInvalidated],
                    TimedOutCaptureFlushTimeout);
            }

            // Cancel or SyncState may have closed this generation during the waits, so it is
            // checked again before finalizing.
            lock (_stateLock)
            {
                if (snapshot.Generation != _generation
                    || _state is not (PTTState.Active or PTTState.Locked))
                {
                    return false;
                }

                TransitionToNewGenerationLocked(sendMessage, PTTState.Finalizing);
                return true;
            }
        }
    }

    /// <summary>
    /// Takes only the state lock and does not check the state, so unless the generation mismatches
    /// it always sends, bumps the generation and goes Inactive.
    /// </summary>
    internal bool Cancel(Action sendMessage, long? expectedGeneration = null)
    {
        lock (_stateLock)
        {
            if (expectedGeneration.HasValue && expectedGeneration.Value != _generation)
            {
                return false;
            }

            TransitionToNewGenerationLocked(sendMessage, PTTState.Inactive);
            return true;
        }
    }

    internal long Lock(Action sendMessage, Func<long, CancellationToken, Task> startBaseContextDelivery)
    {
        lock (_orderedTransitionLock)
        {
            lock (_stateLock)
            {
                sendMessage();
                // Already in a session, the generation and its delivery are kept and only the
                // state becomes Locked.
                if (_state is not (PTTState.Active or PTTState.Locked))
                {
                    InvalidateGenerationLocked();
                    _generation++;
                    SetStateLocked(PTTState.Locked);
                    _baseContextDelivery = startBaseContextDelivery(_generation, _generationCancellation.Token);
                    return _generation;
                }

                SetStateLocked(PTTState.Locked);
                return _generation;
            }
        }
    }

    internal void SyncState(PTTState state)
    {
        lock (_stateLock)
        {
            // A delegation-tier message repeats the slot's state; a change back to
            // Inactive (the hotkey stopping recording directly) must close the
            // generation too, or late context would feed the start already in
            // flight. The same-state repeat (degradation when base-context delivery
            // fails) keeps the generation, so capture still completes.
            if (_state is (PTTState.Active or PTTState.Locked)
                && state is not (PTTState.Active or PTTState.Locked))
            {
                InvalidateGenerationLocked();
                _generation++;
                _baseContextDelivery = Task.CompletedTask;
            }

            SetStateLocked(state);
        }
    }

    internal bool TrySendContext(long generation, Action sendMessage)
    {
        // Checking and sending under one lock keeps a transition from slipping in between the
        // check and the send.
        lock (_stateLock)
        {
            if (generation != _generation || _state is not (PTTState.Active or PTTState.Locked))
            {
                return false;
            }

            sendMessage();
            return true;
        }
    }

    private SessionSnapshot CaptureSnapshot()
    {
        lock (_stateLock)
        {
            // Read under the state lock so the four values come from the same moment.
            return new SessionSnapshot(
                _generation,
                _state,
                _baseContextDelivery,
                _generationInvalidated.Task);
        }
    }

    private void TransitionToNewGenerationLocked(Action sendMessage, PTTState state)
    {
        sendMessage();
        InvalidateGenerationLocked();
        _generation++;
        _baseContextDelivery = Task.CompletedTask;
        SetStateLocked(state);
    }

    /// <summary>
    /// Completes the old invalidation task and cancels the old token, so both waiters and delivery
    /// holding them see the generation end.
    /// </summary>
    private void InvalidateGenerationLocked()
    {
        _generationInvalidated.TrySetResult(true);
        _generationInvalidated = CreateInvalidationSource();
        _generationCancellation.Cancel();
        _generationCancellation.Dispose();
        _generationCancellation = new CancellationTokenSource();
    }

    private void SetStateLocked(PTTState state)
    {
        var oldState = _state;
        _state = state;
        // The callback fires only on a real change and runs while the state lock is held.
        if (oldState != state) stateChanged(oldState, state);
    }

    private static TaskCompletionSource<bool> CreateInvalidationSource() =>
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    private sealed record SessionSnapshot(
        long Generation,
        PTTState State,
        Task BaseContextDelivery,
        Task GenerationInvalidated);
}
