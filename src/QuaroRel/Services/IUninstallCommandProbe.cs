namespace QuaroRel.Services;

/// <summary>
/// The probe that answers "does the file the registry points at exist?" — seam for
/// tests.
/// </summary>
public interface IUninstallCommandProbe
{
    /// <summary>
    /// Used to decide whether a registry uninstall command still points at a real file.
    /// </summary>
    bool FileExists(string path);
}
