/*
 * A named, timestamped copy of one set of SIP account settings.
 */
namespace MzansiCall.Models;

public sealed class SipProfile
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public DateTime UpdatedAt { get; set; }
    public SipSettings Sip { get; set; } = new();
}
