/*
 * A single-method port: Open takes a target string and returns nothing.
 */
namespace QuaroRel.Services;

public interface IShellLauncher
{
    void Open(string target);
}
