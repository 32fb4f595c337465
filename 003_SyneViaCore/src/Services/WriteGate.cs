/*
 * Counts writes in progress so that a restore can seal the gate and wait for them to finish. Once
 * the gate is sealed, a new outermost write throws WriteBlockedException, but nested writes on an
 * async flow that already holds a lease still go through. SealAsync waits until the active count
 * reaches zero, and Open unseals the gate and wakes callers parked in WaitUntilOpenAsync. One lock
 * guards all state, and the completion sources run continuations asynchronously so that woken
 * callers never run inside the lock.
 */
using System.Threading;
using System.Threading.Tasks;

namespace SyneVia.Core.Services;

public sealed class WriteBlockedException : InvalidOperationException
{
    public WriteBlockedException(string message) : base(message) { }
}

public sealed class WriteGate
{
    private readonly object _sync = new();
    /// <summary>
    /// Nesting depth for the current async flow. Only the step from 0 to 1 adds to _activeWrites,
    /// and only the step from 1 to 0 subtracts from it.
    /// </summary>
    private readonly AsyncLocal<int> _depth = new();
    private int _activeWrites;
    private bool _sealed;
    private TaskCompletionSource? _drained;
    private TaskCompletionSource? _opened;

    public bool IsSealed { get { lock (_sync) return _sealed; } }
    public int ActiveWrites { get { lock (_sync) return _activeWrites; } }

    public IDisposable BeginWrite(string operation)
    {
        lock (_sync)
        {
            // Example: the gate is sealed while a flow holds depth 1. Its inner BeginWrite passes,
            // depth becomes 2, and _activeWrites stays the same.
            if (_sealed && _depth.Value == 0)
                throw new WriteBlockedException($"SYNEVIA está aplicando una restauración. No se puede {operation} hasta que termine o se reinicie la aplicación.");

            if (_depth.Value == 0)
                _activeWrites++;
            _depth.Value++;
            return new Lease(this);
        }
    }

    public async Task SealAsync(CancellationToken cancellationToken = default)
    {
        Task? drained = null;
        lock (_sync)
        {
            _sealed = true;
            // With nothing in flight, the seal takes effect at once and there is nothing to wait
            // for.
            if (_activeWrites == 0) return;
            // Concurrent SealAsync callers share one source, and only Open clears it.
            _drained ??= new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            drained = _drained.Task;
        }
        // Cancelling here only abandons the wait; the gate stays sealed.
        await drained.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    public void Open()
    {
        TaskCompletionSource? opened;
        lock (_sync)
        {
            _sealed = false;
            // Clearing this means the next seal creates a fresh, uncompleted source.
            _drained = null;
            opened = _opened;
            _opened = null;
        }
        opened?.TrySetResult();
    }

    public async Task WaitUntilOpenAsync(CancellationToken cancellationToken = default)
    {
        // The loop re-checks because the gate can be sealed again between Open signalling and this
        // waiter resuming.
        while (true)
        {
            Task wait;
            lock (_sync)
            {
                if (!_sealed) return;
                _opened ??= new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                wait = _opened.Task;
            }
            await wait.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    private void Release()
    {
        lock (_sync)
        {
            // Depth belongs to the async flow, so a lease disposed from a flow with depth 0 throws
            // here.
            if (_depth.Value <= 0)
                throw new InvalidOperationException("La puerta de escritura se liberó sin una adquisición previa.");
            _depth.Value--;
            if (_depth.Value != 0) return;

            _activeWrites--;
            if (_activeWrites < 0)
            {
                _activeWrites = 0;
                throw new InvalidOperationException("El contador de escrituras de la puerta quedó negativo.");
            }
            if (_sealed && _activeWrites == 0)
                _drained?.TrySetResult();
        }
    }

    private sealed class Lease : IDisposable
    {
        private WriteGate? _owner;
        public Lease(WriteGate owner) => _owner = owner;
        /// <summary>
        /// Interlocked.Exchange makes a second Dispose a no-op, so one lease never releases twice.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _owner, null)?.Release();
    }
}
