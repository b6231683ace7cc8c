using System.Buffers;

namespace BriroRa.Core;

/// <summary>
/// The body of a response, read into a pooled buffer and handed to the parser as bytes. The buffer
/// goes back to the pool when the body is disposed.
/// </summary>
internal sealed class PooledBody : IDisposable
{
    private byte[] _buffer;
    private int _length;

    private PooledBody(byte[] buffer) => _buffer = buffer;

    public ReadOnlySpan<byte> Span => _buffer.AsSpan(0, _length);

    public static async Task<PooledBody> ReadAsync(Stream stream, CancellationToken ct)
    {
        // Rent may hand back a larger array than asked for, so all size checks use _buffer.Length.
        var body = new PooledBody(ArrayPool<byte>.Shared.Rent(256 * 1024));
        try
        {
            int read;
            while ((read = await stream.ReadAsync(body._buffer.AsMemory(body._length), ct).ConfigureAwait(false)) > 0)
            {
                body._length += read;
                // The buffer is grown as soon as it is full. A zero-length slice would make
                // ReadAsync return 0 and end the loop before the stream is drained.
                if (body._length >= body._buffer.Length)
                {
                    var grown = ArrayPool<byte>.Shared.Rent(body._buffer.Length * 2);
                    // Only the filled part is copied. The old array goes back to the pool after
                    // the copy, never before.
                    body._buffer.AsSpan(0, body._length).CopyTo(grown);
                    ArrayPool<byte>.Shared.Return(body._buffer);
                    body._buffer = grown;
                }
            }
            return body;
        }
        catch
        {
            // On failure or cancellation, the rented buffer is returned before the exception goes
            // on.
            body.Dispose();
            throw;
        }
    }

    public void Dispose()
    {
        // After the first call the buffer is the empty array, so a second Dispose does nothing and
        // never returns an array twice.
        if (_buffer.Length == 0) return;
        ArrayPool<byte>.Shared.Return(_buffer);
        _buffer = [];
        _length = 0;
    }
}
