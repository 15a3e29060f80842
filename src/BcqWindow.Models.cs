/*
 * Defines the data shapes for a BCQ chat client and one small notice window. Each response wrapper
 * class maps one top-level JSON key through System.Text.Json's JsonPropertyName attributes, and
 * the entity classes (conversation, contact, block, identity, message, attachment) map the
 * snake_case fields inside those keys. Properties marked JsonIgnore are computed from the mapped
 * fields for WPF bindings. Conversation, identity and message implement INotifyPropertyChanged and
 * raise events for the computed properties that depend on a changed field. For conversations, the
 * private state should be changed through the Set and Apply methods, because the plain setters
 * raise no events.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Media;

namespace CalvaVan;

/// <summary>
/// Immutable bundle of the same three values that BcqSessionResponse carries, with the conversation
/// list exposed read-only.
/// </summary>
public sealed record BcqSession(
    int UserId,
    BcqIdentity? Identity,
    IReadOnlyList<BcqConversation> Conversations);

/// <summary>
/// Conversations has no initializer, so it stays null when the JSON lacks the "conversations" key,
/// and readers must allow for that.
/// </summary>
public sealed class BcqSessionResponse
{
    [JsonPropertyName("id_user")]
    public int UserId { get; set; }

    [JsonPropertyName("identity")]
    public BcqIdentity? Identity { get; set; }

    [JsonPropertyName("conversations")]
    public List<BcqConversation> Conversations { get; set; }
}

public sealed class BcqIdentityResponse
{
    [JsonPropertyName("identity")]
    public BcqIdentity? Identity { get; set; }
}

public sealed class BcqConversationsResponse
{
    [JsonPropertyName("conversations")]
    public List<BcqConversation> Conversations { get; set; }
}

public sealed class BcqMessagesResponse
{
    [JsonPropertyName("messages")]
    public List<BcqMessage> Messages { get; set; }
}

public sealed class BcqMessageResponse
{
    [JsonPropertyName("message")]
    public BcqMessage? Message { get; set; }
}

public sealed class BcqAttachmentsResponse
{
    [JsonPropertyName("attachments")]
    public List<BcqAttachment> Attachments { get; set; }
}

public sealed class BcqContactsResponse
{
    [JsonPropertyName("contacts")]
    public List<BcqContact> Contacts { get; set; }
}

public sealed class BcqBlocksResponse
{
    [JsonPropertyName("blocks")]
    public List<BcqBlock> Blocks { get; set; }
}

public sealed class BcqContactResponse
{
    [JsonPropertyName("contact")]
    public BcqContact? Contact { get; set; }
}

public sealed class BcqConversationResponse
{
    [JsonPropertyName("conversation")]
    public BcqConversation? Conversation { get; set; }
}

/// <summary>
/// Reads a room returned under the "room" key into the same BcqConversation type used for direct
/// conversations.
/// </summary>
public sealed class BcqRoomResponse
{
    [JsonPropertyName("room")]
    public BcqConversation? Room { get; set; }
}

/// <summary>
/// Nullable, so a missing key and an explicit JSON null both leave it null rather than 0.
/// </summary>
public sealed class BcqReadResponse
{
    [JsonPropertyName("last_read_message_id")]
    public int? LastReadMessageId { get; set; }
}

/// <summary>
/// Models both direct and room conversations. The Type string ("DIRECT" or "ROOM", compared
/// case-sensitively) decides how the computed labels and permissions are derived.
/// </summary>
public sealed class BcqConversation : INotifyPropertyChanged
{
    /// <summary>
    /// Backing field shared by the DirectContact setter, which raises no event, and
    /// SetDirectContact, which notifies.
    /// </summary>
    private BcqContact? _directContact;
    private int _unreadCount;
    private bool _isNotificationMuted;
    /// <summary>
    /// Only set through SetRoomManagement and never read from JSON, so it starts false and
    /// CanEditRoom stays false until that call.
    /// </summary>
    private bool _canEditRoom;

    [JsonPropertyName("id_conversation")]
    public int Id { get; set; }

    [JsonPropertyName("conversation_type")]
    public string Type { get; set; } = "";

    [JsonPropertyName("room_name")]
    public string? RoomName { get; set; }

    [JsonPropertyName("room_topic")]
    public string? RoomTopic { get; set; }

    [JsonPropertyName("room_number")]
    public int? RoomNumber { get; set; }

    [JsonPropertyName("created_by_user_id")]
    public int CreatedByUserId { get; set; }

    /// <summary>
    /// The setter exists for deserialization and raises no change events. To refresh bound
    /// DisplayName and TypeLabel later, use SetDirectContact.
    /// </summary>
    [JsonPropertyName("direct_contact")]
    public BcqContact? DirectContact
    {
        get => _directContact;
        set => _directContact = value;
    }

    [JsonPropertyName("member_count")]
    public int MemberCount { get; set; }

    [JsonPropertyName("unread_count")]
    public int UnreadCount
    {
        get => _unreadCount;
        set
        {
            // The equality guard stops repeated assignments of the same count from raising events.
            // UnreadVisibility is also raised because it is derived from the count.
            if (_unreadCount == value)
                return;

            _unreadCount = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UnreadCount)));
            PropertyChanged?.Invoke(this, new(nameof(UnreadVisibility)));
        }
    }

    [JsonPropertyName("last_message")]
    public BcqMessage? LastMessage { get; set; }

    /// <summary>
    /// Any Type other than "DIRECT" falls to the room branch, and each branch has its own fallback
    /// text when its source is null.
    /// </summary>
    [JsonIgnore]
    public string DisplayName => Type == "DIRECT"
        ? DirectContact?.DisplayName ?? "Direct conversation"
        : RoomName ?? "BCQ room";

    /// <summary>
    /// For rooms, the label combines the participant count with the topic. For example, 1 member
    /// and a blank topic gives "1 PARTICIPANT | ROOM", and 3 members with topic "Hiking" gives "3
    /// PARTICIPANTS | Hiking". Other types show the contact's notes or "DIRECT". The null-forgiving
    /// operator holds because a non-blank Notes implies a non-null contact.
    /// </summary>
    [JsonIgnore]
    public string TypeLabel => Type == "ROOM"
        ? $"{MemberCount} {(MemberCount == 1 ? "PARTICIPANT" : "PARTICIPANTS")} | {(string.IsNullOrWhiteSpace(RoomTopic) ? "ROOM" : RoomTopic)}"
        : string.IsNullOrWhiteSpace(DirectContact?.Notes)
            ? "DIRECT"
            : DirectContact!.Notes!;

    /// <summary>
    /// True only for rooms whose RoomNumber lies in the inclusive range 100000–100002. A null
    /// RoomNumber fails the pattern.
    /// </summary>
    [JsonIgnore]
    public bool IsSystemRoom => Type == "ROOM"
                                && RoomNumber is >= 100000 and <= 100002;

    [JsonIgnore]
    public bool CanLeaveRoom => Type == "ROOM" && !IsSystemRoom;

    /// <summary>
    /// Needs all three conditions: the Type is ROOM, the flag was granted via SetRoomManagement,
    /// and the room is not a system room.
    /// </summary>
    [JsonIgnore]
    public bool CanEditRoom => Type == "ROOM" && _canEditRoom && !IsSystemRoom;

    [JsonIgnore]
    public Visibility UnreadVisibility => UnreadCount > 0
        ? Visibility.Visible
        : Visibility.Collapsed;

    /// <summary>
    /// Read-only, so mute changes must go through SetNotificationMuted to reach the UI.
    /// </summary>
    [JsonIgnore]
    public bool IsNotificationMuted => _isNotificationMuted;

    [JsonIgnore]
    public string NotificationSoundToolTip => IsNotificationMuted
        ? "Turn notification sound on"
        : "Turn notification sound off";

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Has no equality guard, so it raises all three events even when the same contact is passed
    /// again.
    /// </summary>
    public void SetDirectContact(BcqContact? contact)
    {
        _directContact = contact;
        PropertyChanged?.Invoke(this, new(nameof(DirectContact)));
        PropertyChanged?.Invoke(this, new(nameof(DisplayName)));
        PropertyChanged?.Invoke(this, new(nameof(TypeLabel)));
    }

    public void SetNotificationMuted(bool muted)
    {
        // Returns early when nothing changes, so the tooltip binding refreshes only on a real
        // toggle.
        if (_isNotificationMuted == muted)
            return;

        _isNotificationMuted = muted;
        PropertyChanged?.Invoke(this, new(nameof(IsNotificationMuted)));
        PropertyChanged?.Invoke(this, new(nameof(NotificationSoundToolTip)));
    }

    public void SetRoomManagement(bool canEdit)
    {
        if (_canEditRoom == canEdit)
            return;

        _canEditRoom = canEdit;
        PropertyChanged?.Invoke(this, new(nameof(CanEditRoom)));
    }

    /// <summary>
    /// Copies only the name, topic and member count; Type, RoomNumber, unread state and contact are
    /// kept. Change events are raised for the computed properties that read these fields, not for
    /// the copied properties themselves.
    /// </summary>
    public void ApplyRoomDetails(BcqConversation updated)
    {
        RoomName = updated.RoomName;
        RoomTopic = updated.RoomTopic;
        MemberCount = updated.MemberCount;
        PropertyChanged?.Invoke(this, new(nameof(DisplayName)));
        PropertyChanged?.Invoke(this, new(nameof(TypeLabel)));
        PropertyChanged?.Invoke(this, new(nameof(CanLeaveRoom)));
        PropertyChanged?.Invoke(this, new(nameof(IsSystemRoom)));
        PropertyChanged?.Invoke(this, new(nameof(CanEditRoom)));
    }
}

/// <summary>
/// The two user id fields come from different JSON keys, and EffectiveUserId picks between them.
/// </summary>
public sealed class BcqContact
{
    [JsonPropertyName("contact_user_id")]
    public int UserId { get; set; }

    [JsonPropertyName("id_user")]
    public int DirectUserId { get; set; }

    [JsonPropertyName("alias_name")]
    public string? AliasName { get; set; }

    [JsonPropertyName("notes")]
    public string? Notes { get; set; }

    [JsonPropertyName("is_contact")]
    public bool IsContact { get; set; }

    [JsonPropertyName("identity")]
    public BcqIdentity? Identity { get; set; }

    /// <summary>
    /// Prefers a positive contact_user_id and otherwise uses id_user. For example, UserId 0 and
    /// DirectUserId 42 gives 42.
    /// </summary>
    [JsonIgnore]
    public int EffectiveUserId => UserId > 0 ? UserId : DirectUserId;

    /// <summary>
    /// Counts as saved if any of three signals holds: the server flag, a positive contact user id,
    /// or a non-blank alias.
    /// </summary>
    [JsonIgnore]
    public bool IsSavedContact => IsContact || UserId > 0 || !string.IsNullOrWhiteSpace(AliasName);
    /// <summary>
    /// Shows the escaped icon character for saved contacts and a plain "+" for the rest.
    /// </summary>
    [JsonIgnore]
    public string ActionGlyph => IsSavedContact ? "\uE70F" : "+";

    /// <summary>
    /// Without an alias, this gives "BCQ " followed by the number, for example "BCQ 123". When
    /// Identity is null, the result is "BCQ " with a trailing space.
    /// </summary>
    [JsonIgnore]
    public string DisplayName => !string.IsNullOrWhiteSpace(AliasName)
        ? AliasName!
        : $"BCQ {Identity?.BcqNumber}";
}

public sealed class BcqBlock
{
    [JsonPropertyName("blocked_user_id")]
    public int UserId { get; set; }

    [JsonPropertyName("alias_name")]
    public string? AliasName { get; set; }

    [JsonPropertyName("identity")]
    public BcqIdentity? Identity { get; set; }

    [JsonIgnore]
    public string DisplayName => !string.IsNullOrWhiteSpace(AliasName)
        ? AliasName!
        : $"BCQ {Identity?.BcqNumber}";
}

/// <summary>
/// Carries a user's public number, name and availability. Availability drives three derived display
/// values.
/// </summary>
public sealed class BcqIdentity : INotifyPropertyChanged
{
    /// <summary>
    /// Used when the JSON omits "availability", so the status values start as Available.
    /// </summary>
    private string _availability = "AVAILABLE";

    [JsonPropertyName("id_user")]
    public int UserId { get; set; }

    [JsonPropertyName("bcq_number")]
    public int BcqNumber { get; set; }

    [JsonPropertyName("public_name")]
    public string? PublicName { get; set; }

    [JsonPropertyName("availability")]
    public string Availability
    {
        get => _availability;
        set
        {
            // The guard suppresses duplicate notifications. Otherwise, the raw value and all three
            // derived properties are announced together, because each reads Availability.
            if (_availability == value)
                return;

            _availability = value;
            foreach (var property in new[]
                     {
                         nameof(Availability),
                         nameof(StatusLabel),
                         nameof(StatusColor),
                         nameof(StatusRank)
                     })
            {
                PropertyChanged?.Invoke(this, new(property));
            }
        }
    }

    /// <summary>
    /// Matching is exact and case-sensitive, so any other spelling shows "Unknown".
    /// </summary>
    [JsonIgnore]
    public string StatusLabel => Availability switch
    {
        "APPROACH ME" => "Approach me",
        "AVAILABLE" => "Available",
        "AWAY" => "Away",
        "DO NOT DISTURB" => "Do not disturb",
        _ => "Unknown"
    };

    /// <summary>
    /// "DO NOT DISTURB" has no arm of its own and shares the default grey with unknown values.
    /// </summary>
    [JsonIgnore]
    public string StatusColor => Availability switch
    {
        "APPROACH ME" => "#FF1493",
        "AVAILABLE" => "#FF69B4",
        "AWAY" => "#AAAAAA",
        _ => "#808080"
    };

    /// <summary>
    /// Gives each status an ordering key from 0 to 4. Unrecognised values get 4 and so sort after
    /// every known status in ascending order.
    /// </summary>
    [JsonIgnore]
    public int StatusRank => Availability switch
    {
        "APPROACH ME" => 0,
        "AVAILABLE" => 1,
        "AWAY" => 2,
        "DO NOT DISTURB" => 3,
        _ => 4
    };

    public event PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>
/// A chat message as received, plus client-side flags and display properties. Likes and attachments
/// notify on change.
/// </summary>
public sealed class BcqMessage : INotifyPropertyChanged
{
    /// <summary>
    /// Starts as an empty list, and the setter replaces null with an empty list, so readers never
    /// see null here.
    /// </summary>
    private List<BcqAttachment> _attachments = [];
    private int _likeCount;
    private bool _likedByMe;

    [JsonPropertyName("id_message")]
    public int Id { get; set; }

    [JsonPropertyName("id_conversation")]
    public int ConversationId { get; set; }

    [JsonPropertyName("sender_alias")]
    public string? Sender { get; set; }

    [JsonPropertyName("message_text")]
    public string? Text { get; set; }

    [JsonPropertyName("message_type")]
    public string MessageType { get; set; } = "MESSAGE";

    [JsonPropertyName("created_at")]
    public string? CreatedAt { get; set; }

    [JsonPropertyName("sender_identity")]
    public BcqIdentity? SenderIdentity { get; set; }

    [JsonPropertyName("attachments")]
    public List<BcqAttachment> Attachments
    {
        get => _attachments;
        set
        {
            // Has no equality check, so every assignment raises the event, including one that
            // re-assigns the same list.
            _attachments = value ?? [];
            OnPropertyChanged(nameof(Attachments));
        }
    }

    [JsonPropertyName("is_deleted")]
    public bool IsDeleted { get; set; }

    [JsonPropertyName("like_count")]
    public int LikeCount
    {
        get => _likeCount;
        set
        {
            // Returns early on an unchanged count. LikeCountLabel is raised as well because it
            // hides a zero count.
            if (_likeCount == value)
                return;

            _likeCount = value;
            OnPropertyChanged(nameof(LikeCount));
            OnPropertyChanged(nameof(LikeCountLabel));
        }
    }

    [JsonPropertyName("liked_by_me")]
    public bool LikedByMe
    {
        get => _likedByMe;
        set
        {
            if (_likedByMe == value)
                return;

            _likedByMe = value;
            OnPropertyChanged(nameof(LikedByMe));
        }
    }

    /// <summary>
    /// Not part of the JSON. IsOwnMessage, IsDateDivider and DateLabel must be set in code after
    /// deserialization.
    /// </summary>
    [JsonIgnore]
    public bool IsOwnMessage { get; set; }

    [JsonIgnore]
    public bool IsDateDivider { get; set; }

    [JsonIgnore]
    public string? DateLabel { get; set; }

    /// <summary>
    /// A null or unparsable CreatedAt gives an empty label. A value parsed without a time-zone
    /// designator has an unspecified kind, which ToLocalTime treats as UTC.
    /// </summary>
    [JsonIgnore]
    public string TimeLabel => DateTime.TryParse(CreatedAt, out var createdAt)
        ? createdAt.ToLocalTime().ToString("HH:mm")
        : "";

    /// <summary>
    /// The comparison is false when SenderIdentity is null. With number 512, an own message reads
    /// "YOU [BCQ 512]", another sender "Mod" reads "Mod 512", and a blank sender reads "BCQ 512".
    /// Without a positive number, only the sender or "BCQ" is shown.
    /// </summary>
    [JsonIgnore]
    public string Header => SenderIdentity?.BcqNumber > 0
        ? IsOwnMessage
            ? $"YOU [BCQ {SenderIdentity.BcqNumber}]"
            : $"{(string.IsNullOrWhiteSpace(Sender) ? "BCQ" : Sender)} {SenderIdentity.BcqNumber}"
        : string.IsNullOrWhiteSpace(Sender) ? "BCQ" : Sender;

    [JsonIgnore]
    public string LikeCountLabel => LikeCount > 0 ? LikeCount.ToString() : "";

    /// <summary>
    /// Messages with a non-positive Id and SYSTEM messages (any letter case) cannot be liked.
    /// </summary>
    [JsonIgnore]
    public bool CanLike => Id > 0 && !MessageType.Equals("SYSTEM", StringComparison.OrdinalIgnoreCase);

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged(string propertyName)
        => PropertyChanged?.Invoke(this, new(propertyName));
}

/// <summary>
/// File metadata attached to a message. Kind selects which URL is used for previews and opening.
/// </summary>
public sealed class BcqAttachment
{
    [JsonPropertyName("storage_path")]
    public string? StoragePath { get; set; }

    [JsonPropertyName("content_type")]
    public string? ContentType { get; set; }

    [JsonPropertyName("file_size_bytes")]
    public long? FileSizeBytes { get; set; }

    [JsonPropertyName("file_name")]
    public string? FileName { get; set; }

    [JsonPropertyName("public_url")]
    public string? PublicUrl { get; set; }

    [JsonPropertyName("thumbnail_url")]
    public string? ThumbnailUrl { get; set; }

    [JsonPropertyName("stream_mp4_url")]
    public string? StreamMp4Url { get; set; }

    [JsonPropertyName("stream_embed_url")]
    public string? StreamEmbedUrl { get; set; }

    [JsonPropertyName("stream_status_label")]
    public string? StreamStatusLabel { get; set; }

    [JsonPropertyName("stream_encode_progress")]
    public decimal? StreamEncodeProgress { get; set; }

    [JsonPropertyName("stream_playable")]
    public bool StreamPlayable { get; set; }

    [JsonPropertyName("attachment_kind")]
    public string Kind { get; set; } = "FILE";

    [JsonPropertyName("allow_download")]
    public bool AllowDownload { get; set; }

    [JsonIgnore]
    public string Label => $"Filename: {FileName ?? "Attachment"}";

    /// <summary>
    /// Lower-cases the kind, so "IMAGE" becomes "[image]".
    /// </summary>
    [JsonIgnore]
    public string TypeLabel => $"[{Kind.ToLowerInvariant()}]";

    /// <summary>
    /// For videos that are not playable yet, the label shows a rounded percentage only when
    /// progress is strictly between 0 and 100. For example, 42.6 gives "Processing 43%". A progress
    /// of null, 0 or 100 gives the label without a percentage.
    /// </summary>
    [JsonIgnore]
    public string VideoStatusLabel => Kind.Equals("VIDEO", StringComparison.OrdinalIgnoreCase)
        ? StreamPlayable
            ? TypeLabel
            : StreamEncodeProgress is > 0 and < 100
                ? $"[video] Processing {StreamEncodeProgress:0}% | Come back when ready"
                : "[video] Processing | Come back when ready"
        : TypeLabel;

    /// <summary>
    /// Videos preview their thumbnail and images their public URL. Other kinds have no preview.
    /// </summary>
    [JsonIgnore]
    public string? PreviewUrl => Kind.Equals("VIDEO", StringComparison.OrdinalIgnoreCase)
        ? ThumbnailUrl
        : Kind.Equals("IMAGE", StringComparison.OrdinalIgnoreCase)
            ? PublicUrl
            : null;

    /// <summary>
    /// Videos open the MP4 stream when one exists and fall back to the public URL.
    /// </summary>
    [JsonIgnore]
    public string? OpenUrl => Kind.Equals("VIDEO", StringComparison.OrdinalIgnoreCase)
        ? StreamMp4Url ?? PublicUrl
        : PublicUrl;

    /// <summary>
    /// Collapsed whenever PreviewUrl is blank, which includes every kind other than VIDEO and
    /// IMAGE.
    /// </summary>
    [JsonIgnore]
    public Visibility PreviewVisibility => string.IsNullOrWhiteSpace(PreviewUrl)
        ? Visibility.Collapsed
        : Visibility.Visible;

    [JsonIgnore]
    public Visibility VideoPlaceholderVisibility => Kind.Equals("VIDEO", StringComparison.OrdinalIgnoreCase)
        ? Visibility.Visible
        : Visibility.Collapsed;
}

/// <summary>
/// Borderless, transparent, topmost notice centered in the screen work area. It closes itself three
/// seconds after loading.
/// </summary>
public sealed class BcqCopyNoticeWindow : Window
{
    private readonly System.Windows.Threading.DispatcherTimer _closeTimer;

    public BcqCopyNoticeWindow()
    {
        _closeTimer = new()
        {
            Interval = TimeSpan.FromSeconds(3)
        };

        Width = 290;
        Height = 64;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        WindowStartupLocation = WindowStartupLocation.Manual;
        // Centers within the work area. For example, a 1920-pixel-wide area starting at 0 gives
        // Left = (1920 − 290) / 2 = 815.
        Left = SystemParameters.WorkArea.Left + ((SystemParameters.WorkArea.Width - Width) / 2);
        Top = SystemParameters.WorkArea.Top + ((SystemParameters.WorkArea.Height - Height) / 2);

        var border = new System.Windows.Controls.Border
        {
            Background = new SolidColorBrush(Color.FromArgb(248, 5, 5, 6)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(190, 255, 20, 147)),
            BorderThickness = new(1),
            CornerRadius = new(7),
            Padding = new(14, 0, 14, 0),
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 26,
                ShadowDepth = 0,
                Opacity = 0.65,
                Color = Colors.Black
            },
            Child = new System.Windows.Controls.TextBlock
            {
                Text = "BCQ number copied to clipboard",
                Foreground = new SolidColorBrush(Color.FromRgb(255, 155, 203)),
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };

        Content = border;
        // The timer starts only once the window has loaded, so the three seconds count from
        // display. Stopping it on Closed keeps the tick from firing again after the window is
        // gone.
        _closeTimer.Tick += (_, _) => Close();
        Loaded += (_, _) => _closeTimer.Start();
        Closed += (_, _) => _closeTimer.Stop();
    }
}
