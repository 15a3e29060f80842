/*
 * The main chat window. It loads a session with the saved LorvalixID token, lists conversations
 * and keeps them current from the client's socket events. Every client event is moved onto the
 * dispatcher. There it either updates a listed conversation in place or, for a conversation not in
 * the list, reloads the overview through RefreshAsync. Open room windows are kept by conversation
 * id so that new and edited messages reach them. After each change, the unread counts are summed
 * and sent out through the static TotalUnreadChanged event. Nothing works until StartAsync has set
 * _session, _token and _encodedUser; until then the handlers return early or report that BCQ is
 * not connected.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace CalvaVan;

/// <summary>
/// The chat (BCQ) home: own number and status, the conversation list and the rail of actions.
/// The rail creates it at start and hides it at once, so it loads and counts unread messages in
/// the background; closing it only hides it.
/// </summary>
public partial class BcqWindow : Window
{
    /// <summary>
    /// One client serves the whole window, and room and action windows receive this same instance.
    /// </summary>
    private readonly BcqClient _client = new();
    /// <summary>
    /// Bound to ConversationList. ShowConversations rebuilds it in sorted order, clearing the items
    /// and adding them again rather than moving them.
    /// </summary>
    private readonly ObservableCollection<BcqConversation> _conversations = new();
    /// <summary>
    /// Room windows by conversation id. New and changed messages of a conversation go to its
    /// window; a hidden window stays here and is shown again.
    /// </summary>
    private readonly Dictionary<int, BcqRoomWindow> _rooms = new();
    /// <summary>
    /// Muted conversation ids, kept across reloads of the list.
    /// </summary>
    private readonly HashSet<int> _mutedConversations = new();
    /// <summary>
    /// Null until StartAsync succeeds; most handlers treat null as not connected.
    /// </summary>
    private BcqSession? _session;
    private string _token = "";
    /// <summary>
    /// The user id escaped for URLs, passed to every client call that names this user.
    /// </summary>
    private string _encodedUser = "";
    /// <summary>
    /// Stops a second StartAsync from starting while one is still awaiting, since both showing and
    /// activating the window can start it.
    /// </summary>
    private bool _starting;

    /// <summary>
    /// Static, so listeners need no reference to the window. It carries the sum of every listed
    /// UnreadCount.
    /// </summary>
    public static event Action<int>? TotalUnreadChanged;

    public BcqWindow()
    {
        InitializeComponent();
        ConversationList.ItemsSource = _conversations;
        // The client raises its events on the socket's thread.
        _client.MessageCreated += message => Dispatcher.InvokeAsync(() => MessageCreatedAsync(message));
        _client.MessageUpdated += message => Dispatcher.InvokeAsync(() => RoomFor(message)?.UpdateMessage(message));
        _client.PresenceUpdated += identity => Dispatcher.InvokeAsync(() => PresenceUpdated(identity));
        _client.ConversationUpdated += conversation => Dispatcher.InvokeAsync(() => ConversationUpdatedAsync(conversation));
        // Any status other than exactly "Connected" shows the offline text.
        _client.ConnectionStatusChanged += status => Dispatcher.InvokeAsync(() => StatusText.Text = status == "Connected" ? "" : "BCQ is offline. Reconnecting...");
        _client.SessionReady += () => Dispatcher.InvokeAsync(ReadyAsync);
        // The rail's first Show comes before Loaded and starts quietly; a later Show without a
        // session asks for the LorvalixID.
        IsVisibleChanged += async (_, _) =>
        {
            if (IsVisible && _session is null && !_starting)
            {
                await StartAsync(IsLoaded);
            }
        };
        // Chat clicked again while this window shows (after signing in from its notice): Show
        // changes nothing, activation starts it.
        Activated += async (_, _) =>
        {
            if (_session is null && !_starting)
            {
                await StartAsync(false);
            }
        };
        // Closed follows only a real close, because Close_Click hides the window instead; the
        // client is disposed only then.
        Closed += (_, _) => _ = _client.DisposeAsync().AsTask();
    }

    /// <summary>
    /// Loads the session with the saved LorvalixID token, then connects the socket. The connection
    /// is not awaited: it completes only once the server answers, and the client reconnects by
    /// itself, so it is started once.
    /// </summary>
    private async Task StartAsync(bool askForLogin)
    {
        // The token is read fresh on every attempt, so signing in and then showing the window
        // again is enough to start.
        var token = DesktopSettingsStore.Load().LorvalixIdToken;
        if (string.IsNullOrWhiteSpace(token))
        {
            StatusText.Text = "Sign in with your LorvalixID to use BCQ.";
            if (askForLogin)
            {
                AccessNoticeWindow.LorvalixIdRequired(this).Show();
            }
            return;
        }

        _starting = true;
        try
        {
            StatusText.Text = "Connecting to BCQ...";
            var session = await _client.LoadSessionAsync(token);
            _token = token;
            _encodedUser = Uri.EscapeDataString(session.UserId.ToString());
            // _session is set before ShowConversations so the creator check there can compare
            // against this user's id.
            _session = session;
            IdentityPanel.DataContext = session.Identity;
            ShowConversations(session.Conversations);
            StatusText.Text = "";
            _ = _client.ConnectAsync(token);
        }
        catch (Exception error)
        {
            // _session stays null after a failure, so the next show or activation tries again.
            StatusText.Text = "BCQ could not load: " + error.Message;
        }
        finally
        {
            _starting = false;
        }
    }

    /// <summary>
    /// Rooms first, then direct chats by their contact's availability and name.
    /// </summary>
    private void ShowConversations(IEnumerable<BcqConversation> conversations)
    {
        // OrderBy on a bool puts false first, so every non-DIRECT conversation comes before the
        // direct ones. Among direct chats the lower StatusRank comes first. Rooms, which have no
        // DirectContact, all rank 0 and fall to name order.
        var ordered = conversations
            .OrderBy(item => item.Type == "DIRECT")
            .ThenBy(item => item.DirectContact?.Identity?.StatusRank ?? 0)
            .ThenBy(item => item.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();
        _conversations.Clear();
        foreach (var conversation in ordered)
        {
            // Mute is reapplied from the id set on every rebuild, so a refreshed list keeps each
            // mute.
            conversation.SetNotificationMuted(_mutedConversations.Contains(conversation.Id));
            // Room management is enabled only on conversations this user created.
            conversation.SetRoomManagement(conversation.CreatedByUserId == _session?.UserId);
            _conversations.Add(conversation);
        }
        RaiseTotalUnread();
    }

    private void RaiseTotalUnread() => TotalUnreadChanged?.Invoke(_conversations.Sum(item => item.UnreadCount));

    private async Task RefreshAsync()
    {
        if (_session is null)
        {
            return;
        }
        try
        {
            // Replaces the whole list with the server's overview, unread counts included. A
            // failure keeps the current list and shows the error.
            ShowConversations(await _client.GetOverviewAsync(_encodedUser, _token));
        }
        catch (Exception error)
        {
            StatusText.Text = error.Message;
        }
    }

    /// <summary>
    /// bcq_ready follows every (re)connect: unread counts may have changed meanwhile, and rooms
    /// whose messages failed to load load them again.
    /// </summary>
    private async Task ReadyAsync()
    {
        await RefreshAsync();
        // The rooms are copied first because a room can close and remove itself from _rooms while
        // the awaits run.
        foreach (var room in _rooms.Values.ToList())
        {
            await room.RetryFailedLoadAsync();
        }
    }

    private BcqRoomWindow? RoomFor(BcqMessage message) => _rooms.GetValueOrDefault(message.ConversationId);

    private async Task MessageCreatedAsync(BcqMessage message)
    {
        var room = RoomFor(message);
        // The open room receives the message before any other check, including this user's own
        // messages.
        room?.ReceiveMessage(message);
        var conversation = _conversations.FirstOrDefault(item => item.Id == message.ConversationId);
        if (conversation is null)
        {
            // A new direct chat, or one removed from the list before: the overview brings it
            // with its unread count.
            await RefreshAsync();
            return;
        }
        // Messages this user sent never raise the unread count or play a sound.
        if (message.SenderIdentity?.UserId == _session?.UserId)
        {
            return;
        }
        // A visible room means the message is seen, so it is marked read at once instead of being
        // counted.
        if (room?.IsVisible == true)
        {
            await MarkReadAsync(conversation);
            return;
        }
        // For example, a count of 2 becomes 3, the sound plays unless the conversation is muted,
        // and the new total is raised.
        conversation.UnreadCount++;
        if (!conversation.IsNotificationMuted)
        {
            System.Media.SystemSounds.Asterisk.Play();
        }
        RaiseTotalUnread();
    }

    private void PresenceUpdated(BcqIdentity identity)
    {
        if (_session?.Identity is { } own && own.UserId == identity.UserId)
        {
            own.Availability = identity.Availability;
        }
        foreach (var conversation in _conversations)
        {
            if (conversation.DirectContact?.Identity is { } other && other.UserId == identity.UserId)
            {
                other.Availability = identity.Availability;
            }
        }
        // Rebuilt from a copy because ShowConversations clears _conversations before adding the
        // items back. The rebuild re-sorts the direct chats by their updated contacts.
        ShowConversations(_conversations.ToList());
    }

    private async Task ConversationUpdatedAsync(BcqConversation updated)
    {
        var existing = _conversations.FirstOrDefault(item => item.Id == updated.Id);
        if (existing is null)
        {
            await RefreshAsync();
        }
        else
        {
            // A known conversation is patched in place, so the bindings and its room window keep
            // the same object.
            existing.ApplyRoomDetails(updated);
        }
    }

    /// <summary>
    /// Opens (or shows again) the room window of a conversation and marks it read.
    /// </summary>
    private async void OpenConversation(BcqConversation conversation)
    {
        if (_session is null)
        {
            return;
        }
        var listed = _conversations.FirstOrDefault(item => item.Id == conversation.Id);
        // A conversation missing from the list, such as one returned by OpenDirectAsync, is added
        // and the list is re-sorted.
        if (listed is null)
        {
            ShowConversations(_conversations.Append(conversation).ToList());
            listed = conversation;
        }
        if (!_rooms.TryGetValue(listed.Id, out var room))
        {
            room = new BcqRoomWindow(_client, _encodedUser, _token, _session.UserId, listed) { Owner = this };
            // Because the room is removed on Closed, a closed room is built anew next time, while
            // a hidden one is shown again.
            room.Closed += (_, _) => _rooms.Remove(listed.Id);
            _rooms[listed.Id] = room;
        }
        room.Show();
        room.Activate();
        await MarkReadAsync(listed);
    }

    private async Task MarkReadAsync(BcqConversation conversation)
    {
        // Zeroed locally before the server call, so the badge clears at once. If the call fails,
        // the error is shown and the count stays at zero.
        conversation.UnreadCount = 0;
        RaiseTotalUnread();
        try
        {
            await _client.MarkConversationReadAsync(_encodedUser, conversation.Id, _token);
        }
        catch (Exception error)
        {
            StatusText.Text = error.Message;
        }
    }

    private void ShowAction(BcqActionKind kind, BcqContact? contact = null, BcqConversation? room = null)
    {
        // Help is the only action allowed before a session exists.
        if (_session is null && kind != BcqActionKind.Help)
        {
            StatusText.Text = "BCQ is not connected yet.";
            return;
        }
        // RefreshAsync is passed twice: once as it is, and once wrapped to fit a callback that
        // takes an argument.
        new BcqActionWindow(_client, _encodedUser, _token, kind, OpenConversation, RefreshAsync, contact, ContactSaved,
            async _ => await RefreshAsync(), room, RoomSaved) { Owner = this }.Show();
    }

    private void ContactSaved(BcqContact contact)
    {
        // Every direct conversation with the same EffectiveUserId gets the saved contact, so the
        // list updates without a reload.
        foreach (var conversation in _conversations.Where(item => item.DirectContact?.EffectiveUserId == contact.EffectiveUserId))
        {
            conversation.SetDirectContact(contact);
        }
    }

    private void RoomSaved(BcqConversation room) =>
        _conversations.FirstOrDefault(item => item.Id == room.Id)?.ApplyRoomDetails(room);

    /// <summary>
    /// Removes a conversation locally after a leave or hide has succeeded. Closing its room window
    /// also drops it from _rooms through the Closed handler.
    /// </summary>
    private void Forget(BcqConversation conversation)
    {
        _conversations.Remove(conversation);
        if (_rooms.TryGetValue(conversation.Id, out var room))
        {
            room.Close();
        }
        RaiseTotalUnread();
    }

    public async Task OpenMessageDirectAsync(BcqMessage message)
    {
        try
        {
            var conversation = await _client.OpenDirectAsync(_encodedUser, message.SenderIdentity!.BcqNumber, _token);
            // Refreshes first so the direct chat is listed with the server's state before it
            // opens.
            await RefreshAsync();
            OpenConversation(conversation);
        }
        catch (Exception error)
        {
            StatusText.Text = error.Message;
        }
    }

    public void AddMessageContact(BcqMessage message) =>
        ShowAction(BcqActionKind.AddContact, contact: new BcqContact { Identity = message.SenderIdentity });

    public async void BlockMessageUser(BcqMessage message)
    {
        try
        {
            await _client.BlockUserAsync(_encodedUser, message.SenderIdentity!.BcqNumber, _token);
            StatusText.Text = $"BCQ {message.SenderIdentity.BcqNumber} can no longer send you direct messages.";
        }
        catch (Exception error)
        {
            StatusText.Text = error.Message;
        }
    }

    private void Action_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string kind })
        {
            // Each rail button's Tag holds a BcqActionKind name. Enum.Parse throws for any other
            // string.
            ShowAction(Enum.Parse<BcqActionKind>(kind));
        }
    }

    private void Conversation_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement { Tag: BcqConversation conversation })
        {
            OpenConversation(conversation);
        }
    }

    private static BcqConversation? RowOf(object sender) => (sender as FrameworkElement)?.Tag as BcqConversation;

    private void Mute_Click(object sender, RoutedEventArgs e)
    {
        if (RowOf(sender) is not { } conversation)
        {
            return;
        }
        // The mute is only local: no server call is made, just the flag and the id set that
        // survives reloads.
        conversation.SetNotificationMuted(!conversation.IsNotificationMuted);
        if (conversation.IsNotificationMuted)
        {
            _mutedConversations.Add(conversation.Id);
        }
        else
        {
            _mutedConversations.Remove(conversation.Id);
        }
    }

    private void EditRoom_Click(object sender, RoutedEventArgs e)
    {
        if (RowOf(sender) is { } conversation)
        {
            ShowAction(BcqActionKind.EditRoom, room: conversation);
        }
    }

    private void LeaveRoom_Click(object sender, RoutedEventArgs e)
    {
        // Only conversations with a RoomNumber can be left. The room is forgotten only after the
        // confirmed leave succeeds.
        if (RowOf(sender) is not { RoomNumber: { } number } conversation)
        {
            return;
        }
        new AccessNoticeWindow("LEAVE ROOM", conversation.DisplayName, "Leave this room? You can join again with its room ID.", "Leave", async () =>
        {
            try
            {
                await _client.LeaveRoomAsync(_encodedUser, number, _token);
                Forget(conversation);
            }
            catch (Exception error)
            {
                StatusText.Text = error.Message;
            }
        }, true) { Owner = this }.ShowDialog();
    }

    private void Contact_Click(object sender, RoutedEventArgs e)
    {
        // Rows without a DirectContact, such as rooms, do nothing here.
        if (RowOf(sender) is { DirectContact: { } contact })
        {
            ShowAction(BcqActionKind.AddContact, contact: contact);
        }
    }

    private async void HideDirect_Click(object sender, RoutedEventArgs e)
    {
        if (RowOf(sender) is not { } conversation)
        {
            return;
        }
        try
        {
            await _client.HideDirectAsync(_encodedUser, conversation.Id, _token);
            Forget(conversation);
        }
        catch (Exception error)
        {
            StatusText.Text = error.Message;
        }
    }

    private void CopyNumber_Click(object sender, RoutedEventArgs e)
    {
        if (_session?.Identity is not { } identity)
        {
            return;
        }
        Clipboard.SetText(identity.BcqNumber.ToString());
        new BcqCopyNoticeWindow { Owner = this }.Show();
    }

    private void Availability_Click(object sender, RoutedEventArgs e)
    {
        if (_session?.Identity is not { } identity)
        {
            return;
        }
        var menu = new ContextMenu
        {
            PlacementTarget = (Button)sender,
            Background = new SolidColorBrush(Color.FromRgb(21, 7, 17)),
            Foreground = new SolidColorBrush(Color.FromRgb(255, 155, 203)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(255, 20, 147)),
        };
        // Each entry pairs the value sent to the server with its label, and the current
        // availability is shown checked.
        foreach (var (value, label) in new[] { ("AVAILABLE", "Available"), ("AWAY", "Away"), ("DO NOT DISTURB", "Do not disturb"), ("APPROACH ME", "Approach me") })
        {
            var item = new MenuItem { Header = label, IsChecked = identity.Availability == value };
            item.Click += async (_, _) =>
            {
                try
                {
                    await _client.SetAvailabilityAsync(_encodedUser, value, _token);
                    // The local identity changes only after the server accepts the new value.
                    identity.Availability = value;
                }
                catch (Exception error)
                {
                    StatusText.Text = error.Message;
                }
            };
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    /// <summary>
    /// Hiding keeps the client connected and the unread counting running.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e) => Hide();
}
