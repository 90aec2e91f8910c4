namespace Lorbetec.App.Sip;

/// <summary>One SIP call as the UI mirrors it.</summary>
public sealed class PhoneCall
{
    // The end kinds the library reports with an Ended phase, besides 0 for a plain hang-up: the
    // call's security could not be trusted, nobody answered in time, or it failed outright.
    public const int Insecure = 1;
    public const int Timeout = 2;
    public const int Failed = 3;

    /// <summary>
    /// Id can only be set when the object is created; every other field can change later.
    /// </summary>
    public required int Id { get; init; }
    public string Name { get; set; } = "";
    public string Number { get; set; } = "";
    public int Phase { get; set; }
    public int SipCode { get; set; }
    public bool Secure { get; set; }
    public bool Held { get; set; }
    public int EndKind { get; set; }
    /// <summary>
    /// Stays null until a value is assigned.
    /// </summary>
    public DateTimeOffset? ConnectedAt { get; set; }

    public bool RemovalArmed { get; set; }
}
