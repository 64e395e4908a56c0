namespace RightAngle;

/// <summary>
/// Read-only stream over a zip entry's data that knows the entry's uncompressed length, which the
/// entry stream itself does not report. Disposing it disposes the entry stream.
/// </summary>
public class ZipReadStream : Stream
{
  public ZipReadStream(Stream inner, long length)
  {
    mInner = inner;
    mLength = length;
  }

  public override bool CanRead => true;
  public override bool CanSeek => false;
  public override bool CanWrite => false;
  public override long Length => mLength;

  /// <summary>
  /// The count of bytes read so far; it cannot be set.
  /// </summary>
  public override long Position
  {
    get => mPosition;
    set => throw new NotSupportedException();
  }

  public override int Read(byte[] buffer, int offset, int count)
  {
    int n = mInner.Read(buffer, offset, count);
    mPosition += n;
    return n;
  }

  public override void Flush() { }
  public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
  public override void SetLength(long value) => throw new NotSupportedException();
  public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

  protected override void Dispose(bool disposing)
  {
    if (disposing)
      mInner.Dispose();
    base.Dispose(disposing);
  }

  readonly Stream mInner;
  readonly long mLength;
  long mPosition;
}
