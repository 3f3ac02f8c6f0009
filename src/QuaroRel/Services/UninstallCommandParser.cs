using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using QuaroRel.Models;

namespace QuaroRel.Services;

/// <summary>Splits a registry UninstallString into the program to run and its arguments.</summary>
public static class UninstallCommandParser
{
    public static bool TryParse(string? text, [NotNullWhen(true)] out UninstallCommand? command)
    {
        command = null;
        var value = text?.Trim() ?? "";
        if (value.Length == 0)
        {
            return false;
        }

        var msi = Regex.Match(value, @"^""?[^""]*msiexec(\.exe)?""?\s.*?/[XI]\s*(?<code>\{[0-9A-F-]{36}\})", RegexOptions.IgnoreCase);
        if (msi.Success)
        {
            // Whatever the record asks (/I opens the maintenance UI), removal always runs /X.
            var code = msi.Groups["code"].Value.ToUpperInvariant();
            command = new UninstallCommand("msiexec.exe", $"/X{code}", IsMsi: true, code);
            return true;
        }

        string file, arguments;
        if (value[0] == '"')
        {
            var close = value.IndexOf('"', 1);
            file = close < 0 ? value[1..] : value[1..close];
            arguments = close < 0 ? "" : value[(close + 1)..];
        }
        else
        {
            // Unquoted paths may hold spaces, so the program ends at ".exe" rather than at the first space.
            var exe = value.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            var end = exe < 0 ? value.Length : exe + 4;
            file = value[..end];
            arguments = value[end..];
        }

        file = file.Trim();
        if (file.Length == 0)
        {
            return false;
        }

        command = new UninstallCommand(file, arguments.Trim(), IsMsi: false);
        return true;
    }
}
