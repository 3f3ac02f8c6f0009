namespace QuaroRel.Services;

/// <summary>
/// Modal prompts shown to the user. A port, so tests substitute a non-blocking
/// double — a real modal would wedge them.
/// </summary>
public interface IUserPrompt
{
    /// <summary>
    /// Ask the user to confirm; <paramref name="danger"/> marks a risky action.
    /// </summary>
    bool Confirm(string title, string message, bool danger = false);

    /// <summary>
    /// Show information to the user.
    /// </summary>
    void Inform(string title, string message);
}
