namespace Lorbetec.Core.Phone;

/// Current SIP registration state, normalized across stacks.
public enum RegistrationKind
{
    /// <summary>
    /// One state shared by all SIP stacks.
    /// </summary>
    Online,
    Connecting,
    Failed,
    Offline,
}
