namespace MzansiCall.Models;

public sealed class ContactEntry
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string Number { get; set; } = "";
    public string Company { get; set; } = "";
    public string Notes { get; set; } = "";

    /// <summary>
    /// The line the contact list shows: "Name  •  Number", or the number alone without a name.
    /// </summary>
    public override string ToString()
        => string.IsNullOrWhiteSpace(Name) ? Number : $"{Name}  •  {Number}";
}
