/*
 * Connection details for one SIP account, held as plain properties: text fields start empty, and
 * the non-empty defaults are UDP transport, port 5060 and a 600-second registration expiry.
 */
namespace MzansiCall.Models;

public sealed class SipSettings
{
    public string AccountName { get; set; } = "";
    public string SipServer { get; set; } = "";
    public string SipProxy { get; set; } = "";
    public string Username { get; set; } = "";
    public string Domain { get; set; } = "";
    public string Login { get; set; } = "";
    public string Password { get; set; } = "";
    public string Transport { get; set; } = "UDP";
    public int Port { get; set; } = 5060;
    public int RegistrationExpirySeconds { get; set; } = 600;
    public bool RegisterOnStartup { get; set; }
}
