using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Channels;

namespace CalvaVan.Tests;

/// <summary>
/// The chat jobs through BcqClient against the stand-in, as two members (alice and bob).
/// </summary>
[Collection("stub")]
public sealed class ChatTests(StubServer stub)
{
    /// <summary>
    /// Every wait is bounded, so a missing event fails the test instead of hanging it.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);

    private sealed record Member(BcqClient Client, string Token, BcqSession Session)
    {
        public string Id => Session.UserId.ToString();
        public int Number => Session.Identity!.BcqNumber;
    }

    private async Task<Member> SignIn(string login)
    {
        var token = await stub.TokenFor(login);
        var client = new BcqClient();
        return new Member(client, token, await client.LoadSessionAsync(token));
    }

    /// <summary>
    /// Connects the member's socket and waits for bcq_ready.
    /// </summary>
    private static async Task Connect(Member member)
    {
        // Continuations run off the socket thread that raises SessionReady.
        var ready = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The handler is added before connecting, so a quick bcq_ready is not missed.
        member.Client.SessionReady += () => ready.TrySetResult();
        await member.Client.ConnectAsync(member.Token).WaitAsync(Wait);
        // ConnectAsync can finish before bcq_ready, so both are awaited.
        await ready.Task.WaitAsync(Wait);
    }

    private static async Task<T> Next<T>(Channel<T> channel) => await channel.Reader.ReadAsync().AsTask().WaitAsync(Wait);

    [Fact]
    public async Task DirectChatDeliversMessagesLikesDeletesPresenceAndReads()
    {
        var alice = await SignIn("alice");
        var bob = await SignIn("bob");
        Assert.Equal("Bob B", bob.Session.Identity!.PublicName);
        // Events from the socket thread are buffered here and read in arrival order.
        var events = Channel.CreateUnbounded<BcqMessage>();
        bob.Client.MessageCreated += message => events.Writer.TryWrite(message);
        bob.Client.MessageUpdated += message => events.Writer.TryWrite(message);
        var presence = Channel.CreateUnbounded<BcqIdentity>();
        bob.Client.PresenceUpdated += identity => presence.Writer.TryWrite(identity);
        await Connect(bob);

        // Only bob is connected; alice works through HTTP calls alone.
        var chat = await alice.Client.OpenDirectAsync(alice.Id, bob.Number, alice.Token);
        Assert.Equal("DIRECT", chat.Type);
        Assert.Equal(bob.Number, chat.DirectContact!.Identity!.BcqNumber);
        var sent = (await alice.Client.SendMessageAsync(alice.Id, chat.Id, "hello bob", alice.Token)).Message!;
        var arrived = await Next(events);
        Assert.Equal((sent.Id, "hello bob", alice.Number), (arrived.Id, arrived.Text, arrived.SenderIdentity!.BcqNumber));

        // The sender's like reaches bob as a count, not as bob's own like.
        var liked = (await alice.Client.ToggleMessageLikeAsync(alice.Id, chat.Id, sent.Id, alice.Token)).Message!;
        Assert.True(liked.LikedByMe);
        var likeSeen = await Next(events);
        // Bob sees alice's like as a count of 1, with LikedByMe false from his side.
        Assert.Equal((1, false), (likeSeen.LikeCount, likeSeen.LikedByMe));

        await alice.Client.DeleteMessageAsync(alice.Id, chat.Id, sent.Id, alice.Token);
        // A delete arrives as an update with IsDeleted set, and the message list no longer returns
        // it.
        Assert.True((await Next(events)).IsDeleted);
        Assert.DoesNotContain(await bob.Client.GetMessagesAsync(bob.Id, chat.Id, bob.Token), message => message.Id == sent.Id);

        await alice.Client.SetAvailabilityAsync(alice.Id, "AWAY", alice.Token);
        var away = await Next(presence);
        Assert.Equal((alice.Session.UserId, "AWAY"), (away.UserId, away.Availability));
        // The stub is shared across the collection, so alice is set back to available.
        await alice.Client.SetAvailabilityAsync(alice.Id, "AVAILABLE", alice.Token);

        await alice.Client.SendMessageAsync(alice.Id, chat.Id, "still there?", alice.Token);
        // The test only asks for some unread, not an exact count.
        Assert.True((await bob.Client.GetOverviewAsync(bob.Id, bob.Token)).Single(item => item.Id == chat.Id).UnreadCount > 0);
        await bob.Client.MarkConversationReadAsync(bob.Id, chat.Id, bob.Token);
        Assert.Equal(0, (await bob.Client.GetOverviewAsync(bob.Id, bob.Token)).Single(item => item.Id == chat.Id).UnreadCount);
        // Disposing closes bob's socket.
        await bob.Client.DisposeAsync();
    }

    [Fact]
    public async Task AttachmentIsUploadedSentAndServed()
    {
        var alice = await SignIn("alice");
        var bob = await SignIn("bob");
        var chat = await alice.Client.OpenDirectAsync(alice.Id, bob.Number, alice.Token);
        var file = Path.Combine(Directory.CreateTempSubdirectory("bcq-").FullName, "photo.png");
        byte[] bytes = [137, 80, 78, 71, 1, 2, 3];
        File.WriteAllBytes(file, bytes);

        var uploaded = Assert.Single(await alice.Client.UploadAttachmentAsync(alice.Id, chat.Id, file, alice.Token, allowDownload: false));
        Assert.Equal(("IMAGE", "photo.png", false), (uploaded.Kind, uploaded.FileName, uploaded.AllowDownload));
        // A message with empty text and one attachment is sent.
        var sent = (await alice.Client.SendMessageAsync(alice.Id, chat.Id, "", alice.Token, [uploaded])).Message!;

        var seen = (await bob.Client.GetMessagesAsync(bob.Id, chat.Id, bob.Token)).Single(message => message.Id == sent.Id);
        var attachment = Assert.Single(seen.Attachments);
        using var http = new HttpClient();
        // The file is fetched with no Authorization header and must come back byte for byte.
        Assert.Equal(bytes, await http.GetByteArrayAsync(attachment.PublicUrl));
    }

    [Fact]
    public async Task ContactsAndBlocks()
    {
        var alice = await SignIn("alice");
        var bob = await SignIn("bob");

        var contact = await alice.Client.AddContactAsync(alice.Id, bob.Number, "Bobby", "gym", alice.Token);
        Assert.True(contact.IsSavedContact);
        // Passing null notes clears them.
        var edited = await alice.Client.UpdateContactAsync(alice.Id, contact.EffectiveUserId, "Robert", null, alice.Token);
        Assert.Equal(("Robert", null), (edited.AliasName, edited.Notes));
        Assert.Contains(await alice.Client.GetContactsAsync(alice.Id, alice.Token), item => item.DisplayName == "Robert");
        Assert.Equal("Robert", (await alice.Client.OpenDirectAsync(alice.Id, bob.Number, alice.Token)).DisplayName);

        // A refused POST shows the server's own words.
        await bob.Client.BlockUserAsync(bob.Id, alice.Number, bob.Token);
        // The exception's message is the server's own text.
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => alice.Client.OpenDirectAsync(alice.Id, bob.Number, alice.Token));
        Assert.Equal("This BCQ member does not accept direct messages from you.", refused.Message);
        var block = Assert.Single(await bob.Client.GetBlocksAsync(bob.Id, bob.Token));
        Assert.Equal(alice.Number, block.Identity!.BcqNumber);

        await bob.Client.UnblockAsync(bob.Id, block.UserId, bob.Token);
        Assert.Empty(await bob.Client.GetBlocksAsync(bob.Id, bob.Token));
        // This throws if the unblock did not take effect.
        await alice.Client.OpenDirectAsync(alice.Id, bob.Number, alice.Token);
    }

    [Fact]
    public async Task RoomsAreCreatedJoinedEditedAndLeft()
    {
        var alice = await SignIn("alice");
        var bob = await SignIn("bob");
        var updates = Channel.CreateUnbounded<BcqConversation>();
        bob.Client.ConversationUpdated += conversation => updates.Writer.TryWrite(conversation);
        await Connect(bob);

        var room = await alice.Client.CreateRoomAsync(alice.Id, "Night shift", alice.Token, "calm");
        var number = room.RoomNumber!.Value;
        // The creator is the first member.
        Assert.Equal(("ROOM", 1, alice.Session.UserId), (room.Type, room.MemberCount, room.CreatedByUserId));
        Assert.Equal(2, (await bob.Client.JoinRoomAsync(bob.Id, number, bob.Token)).MemberCount);
        // Each join gives bob one ConversationUpdated, which is read here to keep the channel in
        // step.
        await Next(updates);

        await bob.Client.LeaveRoomAsync(bob.Id, number, bob.Token);
        // A left room drops out of the overview.
        Assert.DoesNotContain(await bob.Client.GetOverviewAsync(bob.Id, bob.Token), item => item.Id == room.Id);
        Assert.Equal(room.Id, (await bob.Client.JoinByInviteAsync(bob.Id, await InviteCode(alice, room.Id), bob.Token)).Id);
        await Next(updates);

        // A member who did not create the room cannot edit it.
        await Assert.ThrowsAsync<HttpRequestException>(() => bob.Client.UpdateRoomAsync(bob.Id, number, "Mine now", "", bob.Token));
        Assert.Equal("Day shift", (await alice.Client.UpdateRoomAsync(alice.Id, number, "Day shift", "busy", alice.Token)).RoomName);
        var renamed = await Next(updates);
        // The update also carries the member count.
        Assert.Equal(("Day shift", "busy", 2), (renamed.RoomName, renamed.RoomTopic, renamed.MemberCount));
        await bob.Client.DisposeAsync();
    }

    /// <summary>
    /// The owner's invite code: the stand-in adds it to the owner's room data, which the program
    /// does not model.
    /// </summary>
    private async Task<string> InviteCode(Member owner, int roomId)
    {
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", owner.Token);
        // The raw overview is read as JSON, because the client's model leaves out invite_code.
        var body = await http.GetFromJsonAsync<JsonElement>($"{stub.BaseUrl}/api/v4/bcq/conversations/{owner.Id}");
        return body.GetProperty("conversations").EnumerateArray()
            .First(item => item.GetProperty("id_conversation").GetInt32() == roomId)
            .GetProperty("invite_code").GetString()!;
    }
}
