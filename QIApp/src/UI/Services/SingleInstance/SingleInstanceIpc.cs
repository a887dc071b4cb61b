using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text;

namespace QI.App.UI.Services;

/// <summary>
/// The per-user lease, an exclusively locked file in the user's temporary folder, and the pipe
/// between client instances. The owner serves messages; every other instance sends them to it.
/// Each end learns the other's process id from the operating system and deals only with a peer
/// that <c>isVerifiedPeer</c> accepts.
/// </summary>
/// <remarks>
/// A message goes as a 4-byte little-endian length and its UTF-8 bytes; the owner answers one
/// byte, 1 when a handler accepted it, 0 when none did.
/// </remarks>
public sealed class SingleInstanceIpc : ISingleInstanceIpc
{
    private const int MaxMessageBytes = 64 * 1024;
    private static readonly TimeSpan RequestReadTimeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan ServerRetryDelay = TimeSpan.FromMilliseconds(200);

    private readonly ClientInstanceIdentity _identity;
    private readonly Func<int, bool> _isVerifiedPeer;
    private readonly bool _acquireLease;
    private readonly CancellationTokenSource _stop = new();
    private readonly ConcurrentDictionary<Task, byte> _unanswered = new();
    private readonly Lock _gate = new();
    private FileStream? _lease;
    private Task? _server;
    private NamedPipeServerStream? _listening;
    private bool _disposed;

    /// <param name="acquireLease">
    /// True for a process that may become the owner; false for one that only sends to the owner
    /// and never takes the lease.
    /// </param>
    public SingleInstanceIpc(ClientInstanceIdentity identity, Func<int, bool> isVerifiedPeer, bool acquireLease)
    {
        _identity = identity ?? throw new ArgumentNullException(nameof(identity));
        _isVerifiedPeer = isVerifiedPeer ?? throw new ArgumentNullException(nameof(isVerifiedPeer));
        _acquireLease = acquireLease;
        if (acquireLease)
            _lease = TryTakeLease();
    }

    public event Func<string, bool>? MessageReceived;

    /// <summary>
    /// True when this process holds the lease. An instance that may own takes the lease here as soon
    /// as it is free, for example after the former owner exited.
    /// </summary>
    public bool OwnsLease
    {
        get
        {
            lock (_gate)
            {
                if (_lease is null && _acquireLease && !_disposed)
                    _lease = TryTakeLease();
                return _lease is not null;
            }
        }
    }

    public void StartServer()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_lease is null)
                throw new InvalidOperationException("Only the lease owner serves the single-instance pipe.");
            _server ??= Task.Run(ServeAsync);
        }
    }

    public async Task<SingleInstanceSendResult> SendAsync(string message, TimeSpan connectTimeout, TimeSpan responseTimeout, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(message);
        // An elevated token owns what it makes as Administrators, so CurrentUserOnly would refuse it a
        // normal owner's pipe; the owner is verified below.
        var options = OperatingSystem.IsWindows() && ElevationHelper.IsRunningAsAdmin ? PipeOptions.None : PipeOptions.CurrentUserOnly;
        using var pipe = new NamedPipeClientStream(".", _identity.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous | options);
        try
        {
            await pipe.ConnectAsync(connectTimeout, cancellationToken).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            return new(SingleInstanceSendStatus.NoServer, null);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return new(SingleInstanceSendStatus.Failed, null);
        }
        // The owner is trusted only when the operating system names a process the verification accepts.
        var serverProcessId = PipePeerProcess.GetProcessId(pipe);
        if (serverProcessId is not { } ownerProcessId || !_isVerifiedPeer(ownerProcessId))
            return new(SingleInstanceSendStatus.Failed, serverProcessId);

        using var response = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        response.CancelAfter(responseTimeout);
        try
        {
            var body = Encoding.UTF8.GetBytes(message);
            var frame = new byte[4 + body.Length];
            BinaryPrimitives.WriteInt32LittleEndian(frame, body.Length);
            body.CopyTo(frame, 4);
            await pipe.WriteAsync(frame, response.Token).ConfigureAwait(false);
            var answer = new byte[1];
            // No answer at all means the owner refused this peer or broke off.
            if (await pipe.ReadAsync(answer, response.Token).ConfigureAwait(false) != 1)
                return new(SingleInstanceSendStatus.Failed, ownerProcessId);
            return new(answer[0] == 1 ? SingleInstanceSendStatus.Completed : SingleInstanceSendStatus.Busy, ownerProcessId);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return new(SingleInstanceSendStatus.Timeout, ownerProcessId);
        }
        catch (IOException)
        {
            return new(SingleInstanceSendStatus.Failed, ownerProcessId);
        }
    }

    public Task WaitForAcknowledgementAsync(CancellationToken cancellationToken = default)
        => Task.WhenAll(_unanswered.Keys).WaitAsync(cancellationToken);

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
                return;
            _disposed = true;
        }
        _stop.Cancel();
        // The pipe stops listening before the lease is released, so no two owners ever serve at once.
        lock (_gate)
        {
            _listening?.Dispose();
            _lease?.Dispose();
            _lease = null;
        }
    }

    private FileStream? TryTakeLease()
    {
        try
        {
            return new FileStream(
                Path.Combine(Path.GetTempPath(), _identity.LeaseName),
                FileMode.OpenOrCreate,
                FileAccess.ReadWrite,
                FileShare.None);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private async Task ServeAsync()
    {
        while (true)
        {
            NamedPipeServerStream? pipe = null;
            try
            {
                pipe = new NamedPipeServerStream(
                    _identity.PipeName,
                    PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                lock (_gate)
                {
                    if (_disposed)
                        throw new OperationCanceledException();
                    _listening = pipe;
                }
                await pipe.WaitForConnectionAsync(_stop.Token).ConfigureAwait(false);
                lock (_gate)
                    _listening = null;
            }
            catch (Exception exception) when (exception is OperationCanceledException or ObjectDisposedException)
            {
                pipe?.Dispose();
                return;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // A connection that broke off, or a pipe that could not be opened; waiting a moment
                // keeps a lasting fault from spinning.
                pipe?.Dispose();
                try
                {
                    await Task.Delay(ServerRetryDelay, _stop.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                continue;
            }
            var answer = AnswerAsync(pipe);
            _unanswered.TryAdd(answer, 0);
            _ = answer.ContinueWith(done => _unanswered.TryRemove(done, out _), TaskScheduler.Default);
        }
    }

    private async Task AnswerAsync(NamedPipeServerStream pipe)
    {
        await Task.Yield();
        using (pipe)
        {
            try
            {
                // A peer the verification refuses is not answered: its pipe is closed unread.
                if (PipePeerProcess.GetProcessId(pipe) is not { } clientProcessId || !_isVerifiedPeer(clientProcessId))
                    return;
                // Not tied to the server's stop: a message taken in is still answered.
                using var request = new CancellationTokenSource(RequestReadTimeout);
                var header = new byte[4];
                await pipe.ReadExactlyAsync(header, request.Token).ConfigureAwait(false);
                var length = BinaryPrimitives.ReadInt32LittleEndian(header);
                if (length is < 0 or > MaxMessageBytes)
                    return;
                var body = new byte[length];
                await pipe.ReadExactlyAsync(body, request.Token).ConfigureAwait(false);
                var accepted = Deliver(Encoding.UTF8.GetString(body));
                await pipe.WriteAsync(new[] { accepted ? (byte)1 : (byte)0 }, request.Token).ConfigureAwait(false);
                // On Windows the answer is drained to the peer before the pipe closes.
                if (OperatingSystem.IsWindows())
                    pipe.WaitForPipeDrain();
            }
            catch (Exception exception) when (exception is IOException or OperationCanceledException or ObjectDisposedException)
            {
            }
        }
    }

    /// <summary>Handlers are asked in the order they subscribed; the first that accepts takes the message.</summary>
    private bool Deliver(string message)
    {
        foreach (var handler in MessageReceived?.GetInvocationList() ?? [])
        {
            try
            {
                if (((Func<string, bool>)handler)(message))
                    return true;
            }
            catch (Exception)
            {
                // A failing handler counts as a refusal; the next one is asked.
            }
        }
        return false;
    }
}
