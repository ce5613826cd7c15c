namespace IdleOnDuty;

/// <summary>The functions a session asks of the desktop host.</summary>
public interface IActivityOutput
{
    /// <summary>
    /// Runs one named action and reports whether it was sent, with a message.
    /// </summary>
    ActivityResult Execute(string action);
    void Advance();
    void Cancel();

    /// <summary>Keep the workstation awake while the routine runs.</summary>
    void KeepAwake();

    /// <summary>Receive the session configuration.</summary>
    void Configure(Configuration config);
}

public sealed record ActivityResult(bool Sent, string Message);
