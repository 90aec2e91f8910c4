namespace Lorbetec.App.Sip;

/// <summary>One SIP call as the UI mirrors it.</summary>
public sealed class PhoneCall
{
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
