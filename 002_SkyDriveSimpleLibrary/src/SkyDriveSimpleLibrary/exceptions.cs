using System;

/// <summary>
/// Why separates unexpected server replies from rejected credentials, so callers can react to each
/// differently.
/// </summary>
public class PassportException : ApplicationException
{

    public enum Reason
    {
        Protocol, // Unexpected response from server
        Authentication, // Wrong username or password
    }
    public Reason Why;

    public PassportException(Reason reason, string msg) : base(msg)
    {
        Why = reason;
    }
}
