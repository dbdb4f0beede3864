namespace CaptureStudio.Core.Licensing;

/// <summary>
/// Where the one licence key of this copy is kept. Each platform decides the place, so the
/// service only asks for it through this.
/// </summary>
/// <remarks>A platform store may throw <see cref="System.Security.Cryptography.CryptographicException"/>
/// when its store refuses; the Licence page reports that rather than losing the key
/// silently.</remarks>
public interface ILicenceStore
{
    /// <summary>The stored key as it was saved, or null when there is none.</summary>
    string? Load();

    void Save(string licenceKey);

    /// <summary>Removes the key; nothing happens when there is none.</summary>
    void Delete();
}
