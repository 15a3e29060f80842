/*
 * Hosts one BCQ action in a borderless popup window: opening a direct chat, adding or editing a
 * contact, creating, joining or editing a room, listing contacts or blocked users, or showing
 * help. The constructor builds the rounded shell, a draggable header and a scrolling content
 * panel. On Loaded it places the window beside its owner and calls PopulateAsync, which clears the
 * content panel and builds the form or list for the chosen kind. Forms read input through
 * placeholder-aware text boxes, validate it, then run a client call through RunAsync, which turns
 * any exception into the shared status text. A successful action passes the resulting
 * conversation, contact or room to a caller-supplied callback and closes the window.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace CalvaVan;

/// <summary>
/// Each instance serves a single action kind for its whole lifetime, and its client, credentials
/// and callbacks are fixed at construction.
/// </summary>
public sealed class BcqActionWindow : Window
{
	/// <summary>
	/// The client, encoded user and token are passed unchanged to every client call this window
	/// makes.
	/// </summary>
	private readonly BcqClient _client;
	private readonly string _encodedUser;
	private readonly string _token;
	private readonly BcqActionKind _kind;
	private readonly Action<BcqConversation> _openConversation;
	/// <summary>
	/// Awaited after a direct chat is opened, a room is created or a room is joined, and before
	/// _openConversation is invoked with the result.
	/// </summary>
	private readonly Func<Task> _refreshHome;
	/// <summary>
	/// When set, the AddContact form is prefilled from it. If IsSavedContact is true, saving calls
	/// update instead of add.
	/// </summary>
	private readonly BcqContact? _prefilledContact;
	private readonly Action<BcqContact>? _contactSaved;
	/// <summary>
	/// Invoked with the direct conversation that is reopened after a successful unblock.
	/// </summary>
	private readonly Action<BcqConversation>? _conversationRestored;
	private readonly BcqConversation? _roomToEdit;
	private readonly Action<BcqConversation>? _roomSaved;
	/// <summary>
	/// Static, so a text size chosen in one help window carries over to every help window opened
	/// later in the same process. The clamp in MakeHelpTextButton keeps it between 11 and 22.
	/// </summary>
	private static int _helpFontSize = 11;
	private Button? _smallerHelpText;
	private Button? _largerHelpText;
	/// <summary>
	/// Bumped on each ShowBlocksAsync call, so a fetch that finishes after a newer one has started
	/// can tell that it is stale.
	/// </summary>
	private int _blocksVersion;
	/// <summary>
	/// Every form, list and status line is appended here. PopulateAsync clears it before each
	/// build.
	/// </summary>
	private readonly StackPanel _content = new() { Margin = new Thickness(12) };
	/// <summary>
	/// A separate panel for the contact rows, so a presence update can redraw only the rows without
	/// re-adding the description and status.
	/// </summary>
	private readonly StackPanel _contactRows = new();
	/// <summary>
	/// Starts empty, so a presence event that arrives before the contacts have loaded loops over
	/// nothing.
	/// </summary>
	private IReadOnlyList<BcqContact> _contacts = [];
	/// <summary>
	/// One status block is reused by every view. SetStatus changes its text and colour, and
	/// AddStatus appends it below the current content.
	/// </summary>
	private readonly TextBlock _status = new()
	{
		Foreground = new SolidColorBrush(Color.FromRgb(255, 105, 180)),
		FontSize = 11,
		TextWrapping = TextWrapping.Wrap
	};

	/// <summary>
	/// The optional parameters matter only for particular kinds: the prefilled contact and
	/// contactSaved for AddContact, conversationRestored for BlockedUsers, and roomToEdit and
	/// roomSaved for EditRoom.
	/// </summary>
	public BcqActionWindow(BcqClient client, string encodedUser, string token, BcqActionKind kind, Action<BcqConversation> openConversation, Func<Task> refreshHome, BcqContact? prefilledContact = null, Action<BcqContact>? contactSaved = null, Action<BcqConversation>? conversationRestored = null, BcqConversation? roomToEdit = null, Action<BcqConversation>? roomSaved = null)
	{
		_client = client;
		_encodedUser = encodedUser;
		_token = token;
		_kind = kind;
		_openConversation = openConversation;
		_refreshHome = refreshHome;
		_prefilledContact = prefilledContact;
		_contactSaved = contactSaved;
		_conversationRestored = conversationRestored;
		_roomToEdit = roomToEdit;
		_roomSaved = roomSaved;
		Title = ActionTitle;
		Width = 350;
		// The height depends on the kind: Help 520, Contacts and BlockedUsers 420, AddContact and
		// EditRoom 360, CreateRoom 320, and every other kind 250.
		Height = kind == BcqActionKind.Help ? 520 : kind is BcqActionKind.Contacts or BcqActionKind.BlockedUsers ? 420 : kind is BcqActionKind.AddContact or BcqActionKind.EditRoom ? 360 : kind == BcqActionKind.CreateRoom ?320: 250; MinWidth = 300; MinHeight = 210;
		// WPF requires WindowStyle None when AllowsTransparency is set. Together with the
		// transparent background, this leaves the rounded Border below as the only visible frame.
		// A manual startup location lets the Loaded handler set the position.
		WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = Brushes.Transparent; ResizeMode = ResizeMode.CanResizeWithGrip; WindowStartupLocation = WindowStartupLocation.Manual;
		// Keyed by type, so every ScrollBar in this window, including the one inside the content
		// ScrollViewer, picks up the pink style and the 6-pixel width.
		Resources[typeof(System.Windows.Controls.Primitives.ScrollBar)] = CreatePinkScrollBarStyle();
		Resources[System.Windows.SystemParameters.VerticalScrollBarWidthKey] = 6.0;

		var shell = new Border { Background = new SolidColorBrush(Color.FromArgb(245, 5, 5, 6)), BorderBrush = new SolidColorBrush(Color.FromArgb(180, 255, 20, 147)), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 30, ShadowDepth = 0, Opacity = .6, Color = Colors.Black } };
		var grid = new Grid();
		// The rows are the header, the divider, and the content that takes all remaining height.
		grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
		grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
		grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
		// Pressing anywhere on the header starts a window drag. DragWindow ignores presses that
		// begin inside a button.
		var header = new DockPanel { Background = Brushes.Transparent, Margin = new Thickness(12, 10, 12, 0) }; header.PreviewMouseLeftButtonDown += DragWindow;
		var close = MakeCloseButton(); close.Click += (_, _) => Close(); DockPanel.SetDock(close, Dock.Right); header.Children.Add(close);
		// The text-size buttons are docked right before the title is added. The title is the
		// DockPanel's last child, so it fills whatever space is left.
		if (kind == BcqActionKind.Help)
		{
			var accessibility = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 8, 0) };
			_smallerHelpText = MakeHelpTextButton(11, "Decrease text size", -1);
			_largerHelpText = MakeHelpTextButton(17, "Increase text size", 1);
			accessibility.Children.Add(_smallerHelpText); accessibility.Children.Add(_largerHelpText);
			DockPanel.SetDock(accessibility, Dock.Right); header.Children.Add(accessibility);
		}
		header.Children.Add(new TextBlock { Text = ActionTitle.ToUpperInvariant(), Foreground = Brushes.White, FontWeight = FontWeights.Bold, FontSize = 13, VerticalAlignment = VerticalAlignment.Center });
		Grid.SetRow(header, 0); grid.Children.Add(header);
		// In help the divider is created but not added, so row 1 stays empty and collapses to zero
		// height.
		var divider = new Border { Height = 1, Background = new SolidColorBrush(Color.FromRgb(255, 20, 147)), Margin = new Thickness(12, 8, 12, 4) }; Grid.SetRow(divider, 1); if (kind != BcqActionKind.Help) grid.Children.Add(divider);
		// AddContact disables vertical scrolling, so its form is laid out within the window's own
		// height instead of scrolling.
		var scroll = new ScrollViewer { VerticalScrollBarVisibility = kind == BcqActionKind.AddContact ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Content = _content, Margin = new Thickness(0, 2, 4, 12) };
		Grid.SetRow(scroll, 2); grid.Children.Add(scroll);
		// Help adds a fourth row holding a resize grip. The scroller's bottom margin drops to 0
		// because the grip's own margin provides the spacing.
		if (kind == BcqActionKind.Help)
		{
			grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			scroll.Margin = new Thickness(0, 2, 4, 0);
			var resize = new System.Windows.Controls.Primitives.Thumb { Height = 8, Margin = new Thickness(12, 6, 12, 8), HorizontalAlignment = HorizontalAlignment.Right, Cursor = Cursors.SizeNS,
				Template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse("<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" TargetType=\"Thumb\">\n    <Border Background=\"Transparent\">\n        <Border Width=\"48\" Height=\"2\" Background=\"#88FF1493\" CornerRadius=\"1\" HorizontalAlignment=\"Right\" VerticalAlignment=\"Center\"/>\n    </Border>\n</ControlTemplate>") };
			// The height follows the drag but never goes below MinHeight. For example, 520 dragged
			// by -400 gives 120, which is raised to 210.
			resize.DragDelta += (_, e) => Height = Math.Max(MinHeight, Height + e.VerticalChange);
			Grid.SetRow(resize, 3); grid.Children.Add(resize);
		}
		shell.Child = grid; Content = shell;
		// Only the contacts view listens for presence. It unsubscribes when the window closes, so
		// the client stops calling into a closed window.
		if (_kind == BcqActionKind.Contacts) { _client.PresenceUpdated += ContactPresenceUpdated; Closed += (_, _) => _client.PresenceUpdated -= ContactPresenceUpdated; }
		// The window sits 12 pixels left of its owner and top-aligned with it, with both
		// coordinates clamped at 0. For an owner at Left 200 and a window 350 wide: 200 - 350 - 12
		// = -162, which becomes 0. ActualWidth is used because the window has been measured by the
		// time Loaded fires.
		Loaded += async (_, _) => { if (Owner is not null) { Left = Math.Max(0, Owner.Left - ActualWidth - 12); Top = Math.Max(0, Owner.Top); } await PopulateAsync(); };
	}

	/// <summary>
	/// Help and any kind not listed here fall to the default title, matching the default branch in
	/// PopulateAsync.
	/// </summary>
	private string ActionTitle => _kind switch
	{
		BcqActionKind.DirectChat => "Open direct chat",
		BcqActionKind.Contacts => "BCQ contacts",
		BcqActionKind.AddContact => "Add contact",
		BcqActionKind.CreateRoom => "Create room",
		BcqActionKind.JoinRoom => "Join room",
		BcqActionKind.BlockedUsers => "Blocked users",
		BcqActionKind.EditRoom => "Edit room",
		_ => "BCQ help"
	};

	private static Style CreatePinkScrollBarStyle() => (Style)System.Windows.Markup.XamlReader.Parse("<Style xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\"\n       xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\"\n       TargetType=\"{x:Type ScrollBar}\">\n    <Setter Property=\"Width\" Value=\"6\"/>\n    <Setter Property=\"Background\" Value=\"#FF0C090C\"/>\n    <Setter Property=\"Template\">\n        <Setter.Value>\n            <ControlTemplate TargetType=\"{x:Type ScrollBar}\">\n                <Border Background=\"#FF0C090C\">\n                    <Track x:Name=\"PART_Track\" Orientation=\"{TemplateBinding Orientation}\" IsDirectionReversed=\"True\">\n                        <Track.DecreaseRepeatButton><RepeatButton Command=\"{x:Static ScrollBar.PageUpCommand}\" Background=\"Transparent\" BorderThickness=\"0\"/></Track.DecreaseRepeatButton>\n                        <Track.Thumb><Thumb Background=\"#FFFF1493\"><Thumb.Template><ControlTemplate TargetType=\"{x:Type Thumb}\"><Border Background=\"{TemplateBinding Background}\" CornerRadius=\"3\"/></ControlTemplate></Thumb.Template></Thumb></Track.Thumb>\n                        <Track.IncreaseRepeatButton><RepeatButton Command=\"{x:Static ScrollBar.PageDownCommand}\" Background=\"Transparent\" BorderThickness=\"0\"/></Track.IncreaseRepeatButton>\n                    </Track>\n                </Border>\n            </ControlTemplate>\n        </Setter.Value>\n    </Setter>\n</Style>")!;
	/// <summary>
	/// Clearing first means a repeat call, as made after an unblock, replaces the view rather than
	/// appending a second copy. Only the contacts and blocked-users views await a fetch here.
	/// </summary>
	private async Task PopulateAsync()
	{
		_content.Children.Clear();
		switch (_kind)
		{
			case BcqActionKind.DirectChat: AddNumberForm("Enter a BCQ number to start a private conversation.", "Open chat", OpenDirectAsync); break;
			case BcqActionKind.AddContact: AddContactForm(); break;
			case BcqActionKind.CreateRoom: CreateRoomForm(); break;
			case BcqActionKind.JoinRoom: AddTextForm("Enter a room number or an invite code.", "Room number or invite", "Join room", JoinRoomAsync); break;
			case BcqActionKind.Contacts: await ShowContactsAsync(); break;
			case BcqActionKind.BlockedUsers: await ShowBlocksAsync(); break;
			case BcqActionKind.EditRoom: EditRoomForm(); break;
			default: AddHelp(); ApplyHelpTextSize(); break;
		}
	}
	/// <summary>
	/// Only a positive integer reaches submit. Input such as "abc", "0" or "-5" sets the status
	/// message and makes no client call.
	/// </summary>
	private void AddNumberForm(string description, string buttonText, Func<int, Task> submit)
	{
		AddDescription(description);
		var input = MakeTextBox("BCQ number");
		var button = MakeButton(buttonText); button.Margin = new Thickness(0, 8, 0, 0);
		button.Click += async (_, _) => { if (!int.TryParse(InputValue(input), out var number) || number <= 0) { SetStatus("Enter a valid BCQ number."); return; } await RunAsync(() => submit(number)); };
		AddInputSection(input, button); AddStatus();
	}
	private void AddTextForm(string description, string placeholder, string buttonText, Func<string, Task> submit)
	{
		AddDescription(description);
		var input = MakeTextBox(placeholder);
		var button = MakeButton(buttonText); button.Margin = new Thickness(0, 8, 0, 0);
		// An empty, whitespace-only or untouched placeholder value produces "<placeholder> is
		// required." without calling submit.
		button.Click += async (_, _) => { var value = InputValue(input); if (string.IsNullOrWhiteSpace(value)) { SetStatus($"{placeholder} is required."); return; } await RunAsync(() => submit(value)); };
		AddInputSection(input, button); AddStatus();
	}
	private void AddContactForm()
	{
		AddDescription("Save a BCQ number with a private name that only appears in your contacts list.");
		var numberInput = MakeTextBox("BCQ number");
		// A prefilled number is shown white, read-only and dimmed, so the number cannot be changed
		// while the name and notes can.
		if (_prefilledContact?.Identity?.BcqNumber is > 0)
		{
			numberInput.Text = _prefilledContact.Identity.BcqNumber.ToString(); numberInput.Foreground = Brushes.White;
			numberInput.IsReadOnly = true; numberInput.Opacity = .65;
		}
		var localNameInput = MakeTextBox("Local contact name");
		var descriptionInput = MakeTextBox("Private description");
		if (!string.IsNullOrWhiteSpace(_prefilledContact?.AliasName)) { localNameInput.Text = _prefilledContact.AliasName; localNameInput.Foreground = Brushes.White; }
		if (!string.IsNullOrWhiteSpace(_prefilledContact?.Notes)) { descriptionInput.Text = _prefilledContact.Notes; descriptionInput.Foreground = Brushes.White; }
		// The label reads "Save contact" only for an already saved contact, and "Add contact"
		// otherwise.
		var button = MakeButton(_prefilledContact?.IsSavedContact == true ? "Save contact" : "Add contact"); button.Margin = new Thickness(0, 8, 0, 0);
		// The number is validated even when it is read-only.
		button.Click += async (_, _) => { if (!int.TryParse(InputValue(numberInput), out var number) || number <= 0) { SetStatus("Enter a valid BCQ number."); return; } await RunAsync(() => SaveContactAsync(number, InputValue(localNameInput), InputValue(descriptionInput))); };
		AddInputSection(MakeLabel("BCQ number"), numberInput, MakeLabel("Local contact name (optional)"), localNameInput, MakeLabel("Private description (optional)"), descriptionInput, button); AddStatus();
	}
	private async Task OpenDirectAsync(int bcqNumber)
	{ var conversation = await _client.OpenDirectAsync(_encodedUser, bcqNumber, _token); await _refreshHome(); _openConversation(conversation); Close(); }
	private async Task SaveContactAsync(int bcqNumber, string localName, string description)
	{
		// Blank name or notes become null instead of an empty string before they are sent.
		var name = string.IsNullOrWhiteSpace(localName) ? null : localName; var notes = string.IsNullOrWhiteSpace(description) ? null : description;
		// An update targets the prefilled contact's EffectiveUserId and ignores the number in the
		// box. An add uses the typed number.
		var contact = _prefilledContact?.IsSavedContact == true ? await _client.UpdateContactAsync(_encodedUser, _prefilledContact.EffectiveUserId, name, notes, _token) : await _client.AddContactAsync(_encodedUser, bcqNumber, name, notes, _token);
		_contactSaved?.Invoke(contact); Close();
	}
	private void CreateRoomForm()
	{
		AddDescription("Name your new private BCQ room and add a short description.");
		var nameInput = MakeTextBox("Room name"); nameInput.MaxLength = 160;
		var topicInput = MakeTextBox("Room description"); topicInput.MaxLength = 500;
		var button = MakeButton("Create room"); button.Margin = new Thickness(0, 8, 0, 0);
		button.Click += async (_, _) => { var name = InputValue(nameInput); if (string.IsNullOrWhiteSpace(name)) { SetStatus("Room name is required."); return; } await RunAsync(() => CreateRoomAsync(name, InputValue(topicInput))); };
		AddInputSection(MakeLabel("Room name"), nameInput, MakeLabel("Short description (optional)"), topicInput, button); AddStatus();
	}
	private async Task CreateRoomAsync(string name, string description)
	{ var conversation = await _client.CreateRoomAsync(_encodedUser, name, _token, description); await _refreshHome(); _openConversation(conversation); Close(); }
	private void EditRoomForm()
	{
		// Without a room whose number is positive, nothing is built and the window shows empty
		// content.
		if (_roomToEdit?.RoomNumber is not > 0) return;
		AddDescription("Change this room's name and description.");
		// The guard above ensures RoomNumber has a positive value at this point, which the
		// null-forgiving Value relies on.
		var roomNumber = MakeTextBox("Room ID"); roomNumber.Text = _roomToEdit.RoomNumber!.Value.ToString(); roomNumber.Foreground = Brushes.White;
		roomNumber.IsReadOnly = true; roomNumber.Opacity = .65;
		var copyNumber = MakeButton("Copy"); copyNumber.Width = 68; copyNumber.Margin = new Thickness(8, 0, 0, 0);
		copyNumber.Click += (_, _) => Clipboard.SetText(_roomToEdit.RoomNumber!.Value.ToString());
		var numberRow = new Grid();
		numberRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		numberRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		numberRow.Children.Add(roomNumber); Grid.SetColumn(copyNumber, 1); numberRow.Children.Add(copyNumber);
		var nameInput = MakeTextBox("Room name"); nameInput.Text = _roomToEdit.RoomName ?? ""; nameInput.Foreground = Brushes.White;
		var topicInput = MakeTextBox("Room description");
		if (!string.IsNullOrWhiteSpace(_roomToEdit.RoomTopic)) { topicInput.Text = _roomToEdit.RoomTopic; topicInput.Foreground = Brushes.White; }
		var button = MakeButton("Save room"); button.Margin = new Thickness(0, 8, 0, 0);
		// Unlike SaveContactAsync, the description is sent as typed, so a blank description goes
		// out as an empty string.
		button.Click += async (_, _) =>
		{
			var roomName = InputValue(nameInput);
			if (string.IsNullOrWhiteSpace(roomName)) { SetStatus("Room name is required."); return; }
			await RunAsync(async () =>
			{
				var room = await _client.UpdateRoomAsync(_encodedUser, _roomToEdit.RoomNumber!.Value, roomName, InputValue(topicInput), _token);
				_roomSaved?.Invoke(room);
				Close();
			});
		};
		AddInputSection(MakeLabel("Room ID"), numberRow, MakeLabel("Room name"), nameInput, MakeLabel("Room description (optional)"), topicInput, button);
		AddStatus();
	}
	/// <summary>
	/// A value that parses as an integer is treated as a room number, and anything else as an
	/// invite code. For example, "1234" joins room 1234, while "ab12" is sent as an invite.
	/// </summary>
	private async Task JoinRoomAsync(string value)
	{ var conversation = int.TryParse(value, out var number) ? await _client.JoinRoomAsync(_encodedUser, number, _token) : await _client.JoinByInviteAsync(_encodedUser, value, _token); await _refreshHome(); _openConversation(conversation); Close(); }
	/// <summary>
	/// An empty list shows "No contacts yet." without adding the row panel. A failed fetch puts the
	/// exception message in the status line.
	/// </summary>
	private async Task ShowContactsAsync()
	{
		AddDescription("Your saved BCQ contacts.");
		try
		{
			var contacts = await _client.GetContactsAsync(_encodedUser, _token);
			if (contacts.Count == 0) { SetStatus("No contacts yet."); AddStatus(); return; }
			_contacts = contacts;
			_content.Children.Add(_contactRows);
			RenderContacts();
			AddStatus();
		}
		catch (Exception error) { SetStatus(error.Message); AddStatus(); }
	}

	/// <summary>
	/// Invoke runs the update on the window's dispatcher thread, whichever thread raises the event.
	/// The matching contact's availability is overwritten in place and all rows are redrawn.
	/// </summary>
	private void ContactPresenceUpdated(BcqIdentity identity)
	{
		Dispatcher.Invoke(() =>
		{
			foreach (var item in _contacts)
				if (item.Identity?.UserId == identity.UserId)
					item.Identity.Availability = identity.Availability;
			RenderContacts();
		});
	}

	private void RenderContacts()
	{
		_contactRows.Children.Clear();
		// Contacts are ordered by status rank, with contacts lacking an identity ranked 4, then by
		// display name ignoring case.
		foreach (var contact in _contacts.OrderBy(item => item.Identity?.StatusRank ?? 4).ThenBy(item => item.DisplayName, StringComparer.OrdinalIgnoreCase))
		{
			var button = MakeButton("");
			var contactLine = new TextBlock { TextWrapping = TextWrapping.Wrap };
			// Without an alias the line reads "BCQ 123". With an alias it reads "Name  [BCQ 123]".
			contactLine.Inlines.Add(string.IsNullOrWhiteSpace(contact.AliasName) ? $"BCQ {contact.Identity?.BcqNumber}" : $"{contact.DisplayName}  [BCQ {contact.Identity?.BcqNumber}]");
			contactLine.Inlines.Add(new Run("  " + (contact.Identity?.StatusLabel ?? "Unknown"))
			{
				Foreground = (Brush)new BrushConverter().ConvertFromString(contact.Identity?.StatusColor ?? "#808080")!,
				FontSize = 10
			});
			button.Content = contactLine;
			button.HorizontalContentAlignment = HorizontalAlignment.Left; button.Margin = new Thickness(0, 0, 0, 6);
			// Each handler captures its own contact. A contact without an identity opens number 0.
			button.Click += async (_, _) => await RunAsync(() => OpenDirectAsync(contact.Identity?.BcqNumber ?? 0));
			_contactRows.Children.Add(button);
		}
	}
	private async Task ShowBlocksAsync()
	{
		AddDescription("Blocked users cannot start direct chats with you.");
		// Capturing the version before the await lets the check below discard results from a
		// superseded call.
		var version = ++_blocksVersion;
		try
		{
			var blocks = await _client.GetBlocksAsync(_encodedUser, _token);
			// A second Unblock repopulated the panel meanwhile; only the newest list is shown.
			if (version != _blocksVersion) return;
			// No blocks means only a status message is shown and no rows are built.
			if (blocks.Count == 0) { SetStatus("No blocked users."); AddStatus(); return; }
			foreach (var block in blocks)
			{
				var row = new Border { Background = new SolidColorBrush(Color.FromRgb(12, 9, 12)), BorderBrush = new SolidColorBrush(Color.FromArgb(170, 255, 20, 147)), BorderThickness = new Thickness(1), Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(0, 0, 0, 6) };
				var rowGrid = new Grid(); rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
				// Unblocking first removes the block. Then, if the user has a positive number, it
				// reopens the direct chat and passes it to _conversationRestored. Finally it
				// rebuilds the whole list through PopulateAsync, which bumps the version. A
				// failure at any step stops the sequence and shows the error.
				var unblock = MakeButton("Unblock"); unblock.Width = 72; unblock.Click += async (_, _) => await RunAsync(async () => { await _client.UnblockAsync(_encodedUser, block.UserId, _token); if (block.Identity?.BcqNumber is > 0) { var conversation = await _client.OpenDirectAsync(_encodedUser, block.Identity.BcqNumber, _token); _conversationRestored?.Invoke(conversation); } await PopulateAsync(); });
				Grid.SetColumn(unblock, 1); rowGrid.Children.Add(unblock);
				// The left column stacks the display name over a dimmer "BCQ <number>" line. The
				// unblock button takes the auto-sized right column.
				rowGrid.Children.Add(new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children = { new TextBlock { Text = block.DisplayName, Foreground = Brushes.White, FontWeight = FontWeights.SemiBold, FontSize = 12 }, new TextBlock { Text = $"BCQ {block.Identity?.BcqNumber}", Foreground = new SolidColorBrush(Color.FromArgb(136, 255, 255, 255)), FontSize = 10, Margin = new Thickness(0, 2, 0, 0) } } });
				row.Child = rowGrid; _content.Children.Add(row);
			}
			AddStatus();
		}
		catch (Exception error) { SetStatus(error.Message); AddStatus(); }
	}
	/// <summary>
	/// Each section adds a bold heading followed by a normal-weight description. ApplyHelpTextSize
	/// tells the two apart by font weight.
	/// </summary>
	private void AddHelp()
	{
		AddHelpSection("YOUR BCQ NUMBER", "BCQ shares your BCQ number, not your username, app name, email, or other account details. Click your number in the main BCQ panel to copy it. Share it only with people you want to contact you.");
		AddHelpSection("DIRECT CHATS", "Use C on the left rail and enter a BCQ number to start a private one-to-one chat. You can also use the three-dot menu beside a room message to open a direct chat with that person. Direct chats can be removed from your own list without deleting them for the other person.");
		AddHelpSection("CONTACTS AND BLOCKING", "Use @ to view saved contacts and + to give a BCQ number a friendly name. That name is stored only on your own desktop and is never shared with the other person. From a room message, the three-dot menu can add the sender to contacts. Block direct messages from the same menu; shared room messages remain visible. Use the blocked-users button on the left rail to unblock someone.");
		AddHelpSection("ROOMS", "Use R to create a private room with a name and short description. The owner can edit its name and description from the pencil button. Share the room ID with someone so they can use > to join it. If you receive an invite code, enter it in the same Join room panel. The General BCQ rooms are always available; private rooms can be left with the exit button.");
		AddHelpSection("MESSAGES", "Select a conversation to open it. Use the heart to react to a message. The three-dot menu lets you start a direct chat, add a contact, or block direct messages; your own messages also have Delete message. The speaker button turns that conversation's notification sound on or off.");
		AddHelpSection("FILES", "Use + in a chat to select up to 4 files. The limit is 512 MB per file and 1 GB for a message. Images, audio, video, documents, ZIP and RAR files are supported. Executables, scripts, shortcuts, installers and macro-enabled documents are blocked. You can turn downloads on or off before sending. Video files are processed by Bunny before they can play.");
		AddHelpSection("STATUS AND ROOM ETIQUETTE", "Set Available, Away, Do not disturb, or Approach me from the status button. Direct chats are ordered by availability. In shared rooms, keep messages relevant, respect other members, and do not share private information or unsafe files.");
	}
	private void AddHelpSection(string heading, string text) { _content.Children.Add(new TextBlock { Text = heading, Foreground = new SolidColorBrush(Color.FromRgb(255, 105, 180)), FontSize = 10, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 4, 0, 4) }); AddDescription(text); }
	private void AddDescription(string text) => _content.Children.Add(new TextBlock { Text = text, Foreground = new SolidColorBrush(Color.FromRgb(220, 220, 220)), FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 12) });
	private static TextBlock MakeLabel(string text) => new() { Text = text, Foreground = new SolidColorBrush(Color.FromRgb(255, 105, 180)), FontSize = 10, Margin = new Thickness(0, 0, 0, 4) };
	/// <summary>
	/// All controls passed in are stacked, in order, inside one bordered panel that is appended to
	/// the content.
	/// </summary>
	private void AddInputSection(params UIElement[] children)
	{
		var stack = new StackPanel(); foreach (var child in children) stack.Children.Add(child); _content.Children.Add(new Border { Background = new SolidColorBrush(Color.FromRgb(21, 7, 17)), BorderBrush = new SolidColorBrush(Color.FromArgb(170, 255, 20, 147)), BorderThickness = new Thickness(1), Padding = new Thickness(10), Child = stack });
	}
	/// <summary>
	/// The margin is reset on every call, and the status always lands after whatever was added
	/// before.
	/// </summary>
	private void AddStatus() { _status.Margin = new Thickness(0, 10, 0, 0); _content.Children.Add(_status); }
	/// <summary>
	/// Success and failure differ only in the shade of pink.
	/// </summary>
	private void SetStatus(string text, bool success = false) { _status.Text = text; _status.Foreground = new SolidColorBrush(success ? Color.FromRgb(255, 155, 203) : Color.FromRgb(255, 105, 180)); }
	private static TextBox MakeTextBox(string placeholder)
	{
		// The placeholder is stored both as Text and as Tag. The dim pink foreground marks the
		// text as a placeholder rather than a typed value.
		var input = new TextBox { Height = 34, Padding = new Thickness(8, 6, 8, 6), Background = new SolidColorBrush(Color.FromRgb(12, 9, 12)), Foreground = new SolidColorBrush(Color.FromArgb(180, 255, 105, 180)), BorderBrush = new SolidColorBrush(Color.FromRgb(255, 20, 147)), BorderThickness = new Thickness(1), CaretBrush = new SolidColorBrush(Color.FromRgb(255, 20, 147)), ToolTip = placeholder, Tag = placeholder, Text = placeholder };
		// Focus clears the placeholder only while it is still showing, so typed text is kept.
		input.GotKeyboardFocus += (_, _) => { if (input.Text == placeholder) { input.Text = ""; input.Foreground = Brushes.White; } };
		// Leaving the box empty or whitespace-only restores the placeholder and its dim colour.
		input.LostKeyboardFocus += (_, _) => { if (string.IsNullOrWhiteSpace(input.Text)) { input.Text = placeholder; input.Foreground = new SolidColorBrush(Color.FromArgb(180, 255, 105, 180)); } };
		return input;
	}
	/// <summary>
	/// Text that equals the Tag counts as empty, which also applies if the user types the
	/// placeholder itself. Any other text is trimmed.
	/// </summary>
	private static string InputValue(TextBox input) => input.Text == input.Tag as string ? "" : input.Text.Trim();
	private static Button MakeButton(string text) => new() { Content = text, Height = 32, Padding = new Thickness(10, 5, 10, 5), Background = new SolidColorBrush(Color.FromRgb(12, 9, 12)), Foreground = Brushes.White, BorderBrush = new SolidColorBrush(Color.FromRgb(255, 20, 147)), BorderThickness = new Thickness(1), FontSize = 11, FontWeight = FontWeights.SemiBold, Cursor = Cursors.Hand };
	private Button MakeHelpTextButton(double fontSize, string label, int step)
	{
		// Both buttons show "A". Their font sizes, 11 and 17, are what distinguishes the decrease
		// button from the increase button.
		var button = MakeButton("A"); button.Width = 28; button.Height = 26; button.Padding = new Thickness(0); button.Margin = new Thickness(2, 0, 0, 0);
		button.FontSize = fontSize; button.HorizontalContentAlignment = HorizontalAlignment.Center; button.VerticalContentAlignment = VerticalAlignment.Center;
		button.ToolTip = label; AutomationProperties.SetName(button, label);
		// The step is clamped to the range 11 to 22. For example, at 22 another increase stays at
		// 22, and at 11 another decrease stays at 11.
		button.Click += (_, _) => { _helpFontSize = Math.Clamp(_helpFontSize + step, 11, 22); ApplyHelpTextSize(); };
		return button;
	}
	private void ApplyHelpTextSize()
	{
		// Only TextBlocks that are direct children of the content are resized. Bold headings are
		// set one point smaller than the text, so 14 gives headings of 13.
		foreach (var text in _content.Children.OfType<TextBlock>()) text.FontSize = text.FontWeight == FontWeights.Bold ? _helpFontSize - 1 : _helpFontSize;
		// Each button is disabled at its limit. Both are null in every window other than help.
		if (_smallerHelpText is not null) _smallerHelpText.IsEnabled = _helpFontSize > 11;
		if (_largerHelpText is not null) _largerHelpText.IsEnabled = _helpFontSize < 22;
	}
	private static Button MakeCloseButton() { var close = new Button { Content = "X" }; PanelChrome.ApplyCloseButton(close); return close; }
	/// <summary>
	/// The error appears in the status line and the window stays open, so the user can correct the
	/// input and retry.
	/// </summary>
	private async Task RunAsync(Func<Task> action) { try { await action(); } catch (Exception error) { SetStatus(error.Message); } }
	private void DragWindow(object sender, MouseButtonEventArgs e)
	{
		// DragMove requires the left button to be down. The source must be a DependencyObject so
		// the parent walk below can start from it.
		if (e.LeftButton != MouseButtonState.Pressed || e.OriginalSource is not DependencyObject source) return;
		// Walking up from the pressed element, any Button ancestor cancels the drag, so clicks on
		// the close and text-size buttons reach those buttons.
		for (var current = source; current is not null; current = PanelChrome.GetParent(current)) if (current is Button) return;
		DragMove();
	}
}
