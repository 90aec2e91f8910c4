namespace Lorbetec.Core.Phone;

// What the registration state reports. A final SIP status of 300 or above reads
// as Failed, a 2xx as Online, and anything still pending as Connecting.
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
