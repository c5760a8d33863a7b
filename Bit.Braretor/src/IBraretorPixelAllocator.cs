namespace Bit.Braretor;

/// <summary>Supplies and takes back the byte arrays that hold image pixels.</summary>
public interface IBraretorPixelAllocator
{
    /// <summary>Returns an array of at least <paramref name="length"/> bytes; it may hold stale data.</summary>
    byte[] Rent(int length);

    /// <summary>Gives an array obtained from <see cref="Rent"/> back.</summary>
    void Return(byte[] array);
}
