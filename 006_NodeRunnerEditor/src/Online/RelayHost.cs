using NodeRunner.Editor.Localization;

namespace NodeRunner.Editor.Online;

internal sealed partial class RelayHost
{
    /// <summary>
    /// Reads the relay until the host stops. A broken socket is reconnected with the same code
    /// and token for as long as the relay keeps the session (<see cref="Grace"/>); a final close,
    /// or no way back in time, ends the session with <see cref="Failure"/> set.
    /// </summary>
    private async Task Run()
    {
        while (!_stopped && _socket is { } socket)
        {
            try
            {
                await ReadLoop(socket).ConfigureAwait(false);
                return;
            }
            catch (Exception error) when (error is IOException or InvalidDataException or ObjectDisposedException)
            {
                if (_stopped) return;
                IsOnline = false;
                socket.Dispose();
                if (error is RelayClosedException { IsFinal: true } || !await ReconnectAsync().ConfigureAwait(false))
                {
                    if (_stopped) return;
                    Failure = error.Message;
                    CloseGuests(error.Message);
                    return;
                }
            }
        }
    }

    private async Task<bool> ReconnectAsync()
    {
        var until = DateTime.UtcNow + Grace;
        while (!_stopped && DateTime.UtcNow < until)
        {
            try
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                await ConnectAsync(timeout.Token).ConfigureAwait(false);
                return true;
            }
            catch (Exception error) when (error is IOException or OperationCanceledException or InvalidDataException)
            {
                await Task.Delay(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
            }
        }
        return false;
    }
}
