/*
 * Keeps one licence key as the whole text of a single file, giving null when the file is absent
 * and creating the folder before writing.
 */
using System.IO;

namespace CaptureStudio.Core.Licensing;

/// <summary>Keeps the key in a user-profile file.</summary>
public sealed class FileLicenceStore : ILicenceStore
{
	private readonly string _path;

	public FileLicenceStore(string path) => _path = path;

	public string? Load()
	{
		// Null means no stored key, which LicenceService.Evaluate turns into the free edition.
		if (!File.Exists(_path)) return null;
		return File.ReadAllText(_path);
	}

	public void Save(string licenceKey)
	{
		Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
		File.WriteAllText(_path, licenceKey);
	}

	public void Delete()
	{
		if (File.Exists(_path)) File.Delete(_path);
	}
}
