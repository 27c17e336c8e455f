namespace Galvato.Core;

/// <summary>
/// A read-only view of <paramref name="inner"/> that throws <see cref="InvalidDataException"/>
/// once more than <paramref name="limit"/> bytes would be read. The inner stream stays open.
/// </summary>
public sealed class LimitedReadStream(Stream inner, long limit) : Stream
{
    public long BytesRead { get; private set; }

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => BytesRead; set => throw new NotSupportedException(); }

    public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

    public override int Read(Span<byte> buffer) => Count(inner.Read(buffer[..Allowed(buffer.Length)]));

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        => ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        => Count(await inner.ReadAsync(buffer[..Allowed(buffer.Length)], cancellationToken).ConfigureAwait(false));

    /// <summary>Asks for at most one byte past the limit, so an oversize body is noticed, not cut off.</summary>
    int Allowed(int requested) => (int)Math.Min(requested, Math.Max(0, limit - BytesRead + 1));

    int Count(int read)
    {
        BytesRead += read;
        if (BytesRead > limit) throw new InvalidDataException("Die Antwort überschreitet die zulässige Größe.");
        return read;
    }

    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
}
