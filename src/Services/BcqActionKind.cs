namespace CalvaVan.Services;

/// <summary>What a BCQ command should do.</summary>
public enum BcqActionKind
{
    /// <summary>
    /// Members take default values from zero in declaration order, so inserting one shifts every
    /// later value.
    /// </summary>
    DirectChat,
    Contacts,
    AddContact,
    CreateRoom,
    JoinRoom,
    BlockedUsers,
    Help,
    EditRoom,
}
