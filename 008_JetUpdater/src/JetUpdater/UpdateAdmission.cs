/*
 * Counts active update operations and lets a caller enter a quiescing state only when none are
 * running. TryEnter returns a lease that holds one count until disposed, or null once quiescing
 * began; TryQuiesce succeeds only at zero, after which no lease is granted. All state changes
 * under one lock.
 */
namespace JetUpdater;

public sealed class UpdateAdmission
{
    private readonly object _gate = new();
    private int _active;
    private bool _quiescing;

    public bool IsQuiescing
    {
        get
        {
            lock (_gate)
                return _quiescing;
        }
    }

    public bool Busy
    {
        get
        {
            lock (_gate)
                return _active != 0;
        }
    }

    public IDisposable? TryEnter()
    {
        lock (_gate)
        {
            if (_quiescing)
                return null;
            _active++;
            return new Lease(this);
        }
    }

    public bool TryQuiesce()
    {
        lock (_gate)
        {
            if (_active != 0)
                return false;
            _quiescing = true;
            return true;
        }
    }

    private sealed class Lease : IDisposable
    {
        private UpdateAdmission? _owner;

        public Lease(UpdateAdmission owner) => _owner = owner;

        public void Dispose()
        {
            // Exchange makes Dispose idempotent: a second call finds null and does not decrement
            // again.
            var owner = Interlocked.Exchange(ref _owner, null);
            if (owner is not null)
                lock (owner._gate)
                    owner._active--;
        }
    }
}
