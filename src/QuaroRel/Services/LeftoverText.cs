/*
 * Formats a byte count as B, KB, MB or GB text; for example, 1536 becomes "1.5 KB".
 */
namespace QuaroRel.Services;

/// <summary>Display text for leftover sizes.</summary>
public static class LeftoverText
{
    public static string FormatBytes(long bytes) =>
        bytes < 1024 ? $"{bytes} B" : bytes < 1 << 20 ? $"{bytes / 1024.0:0.#} KB" : bytes < 1 << 30 ? $"{bytes / 1048576.0:0.#} MB" : $"{bytes / 1073741824.0:0.#} GB";
}
