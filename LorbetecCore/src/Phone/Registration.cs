/*
 * Turns a registration's state into a RegistrationKind, and a kind into a string key.
 */
namespace Lorbetec.Core.Phone;

public static class Registration
{
    public const int PjsipSuccess = 0;

    public static RegistrationKind Map(bool active, int? sipStatus, int? pjsipStatus)
    {
        if (!active) return RegistrationKind.Offline;
        // A SIP status of 300 or more fails even when PJSIP succeeded. A nonzero PJSIP status, or
        // a missing or 1xx SIP status, stays Connecting.
        if (sipStatus is >= 300) return RegistrationKind.Failed;
        if (pjsipStatus is not null && pjsipStatus != PjsipSuccess) return RegistrationKind.Connecting;
        return sipStatus is >= 200 and <= 299 ? RegistrationKind.Online : RegistrationKind.Connecting;
    }

    public static string StringKey(RegistrationKind kind) => kind switch
    {
        RegistrationKind.Online => "registration.registered",
        RegistrationKind.Failed => "registration.failed",
        RegistrationKind.Offline => "registration.unregistered",
        _ => "registration.registering",
    };
}
