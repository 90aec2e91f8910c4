namespace Lorbetec.Core.Phone;

// What the registration state reports. A final SIP status of 300 or above reads
// as Failed, a 2xx as Online, and anything still pending as Connecting.
/// Current SIP registration state, normalized across stacks.
public enum RegistrationKind
{
    Online,
    Connecting,
    Failed,
    Offline,
}
