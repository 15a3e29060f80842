using System.Windows.Input;

namespace CalvaVan.ViewModels;

/// <summary>Device frame: phone vs tablet.</summary>
public enum DeviceFrameMode
{
    /// <summary>
    /// Phone is zero, the default for any unset DeviceFrameMode.
    /// </summary>
    Phone,
    Tablet
}

/// <summary>Playlist modes.</summary>
public enum PlaylistMode
{
    /// <summary>
    /// Public is zero, so an unset PlaylistMode reads as Public.
    /// </summary>
    Public,
    PrivateOnline,
    PrivateDisk
}

/// <summary>Top-level companion mode.</summary>
public enum CompanionMode
{
    Phone,
    Player
}
