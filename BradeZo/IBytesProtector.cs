namespace BradeZo;

/// <summary>Szyfrowanie zawartości cache licencji (patrz <see cref="BytesProtector"/>).</summary>
public interface IBytesProtector
{
    byte[] Protect(byte[] plaintext);
    /// <summary>
    /// Takes what Protect produced and returns the original plaintext.
    /// </summary>
    byte[] Unprotect(byte[] payload);
}
