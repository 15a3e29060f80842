// STAND-IN for the chat (BCQ) server: its REST routes under /api/v4/bcq and its Socket.IO events,
// as BcqClient uses them (shared chat-protocol.md). Users are the core's (app.users, a BCQ number
// each); conversations, messages, uploaded attachments, contacts, blocks, rooms and presence are
// kept in memory. {u} in every route is the signed-in user's id; the bearer token names the user.
'use strict';

const crypto = require('crypto');

const AVAILABILITIES = ['APPROACH ME', 'AVAILABLE', 'AWAY', 'DO NOT DISTURB'];
const PAGE = 60;

module.exports = (app) => {
  const conversations = [];
  const messages = [];
  const uploads = new Map();      // storage_path -> { ownerId, conversationId, attachment }
  const contacts = new Map();     // userId -> Map(contactUserId -> { alias, notes })
  const blocks = new Map();       // userId -> Set(blockedUserId)
  const availability = new Map(); // userId -> availability
  let nextConversationId = 1;
  let nextMessageId = 1;
  let nextRoomNumber = 300001;
  const base = '/api/v4/bcq';
  const { HttpError } = app;

  const byId = (id) => app.users.find(user => user.id === id);
  const byNumber = (number) => {
    const user = app.users.find(item => item.number === Number(number));
    if (!user) throw new HttpError(404, 'No BCQ member has that number.', 'not_found');
    return user;
  };
  const contactsOf = (userId) => contacts.get(userId) || contacts.set(userId, new Map()).get(userId);
  const blocksOf = (userId) => blocks.get(userId) || blocks.set(userId, new Set()).get(userId);

  const identity = (user) => ({
    id_user: user.id,
    bcq_number: user.number,
    public_name: user.publicName,
    availability: availability.get(user.id) || 'AVAILABLE',
  });

  // Unsaved people carry contact_user_id 0, no alias and is_contact false.
  const contactJson = (viewer, other) => {
    const saved = contactsOf(viewer.id).get(other.id);
    return {
      contact_user_id: saved ? other.id : 0,
      id_user: other.id,
      alias_name: saved ? saved.alias : null,
      notes: saved ? saved.notes : null,
      is_contact: Boolean(saved),
      identity: identity(other),
    };
  };

  // liked_by_me and the sender's alias depend on who reads the message.
  const messageJson = (message, viewer) => {
    const sender = byId(message.senderId);
    const saved = contactsOf(viewer.id).get(sender.id);
    return {
      id_message: message.id,
      id_conversation: message.conversationId,
      sender_alias: (saved && saved.alias) || sender.publicName,
      message_text: message.deleted ? null : message.text,
      message_type: 'MESSAGE',
      created_at: message.createdAt,
      sender_identity: identity(sender),
      attachments: message.deleted ? [] : message.attachments,
      is_deleted: message.deleted,
      like_count: message.likes.size,
      liked_by_me: message.likes.has(viewer.id),
    };
  };

  const visibleMessages = (conversation) =>
    messages.filter(message => message.conversationId === conversation.id && !message.deleted);

  const conversationJson = (conversation, viewer) => {
    const shown = visibleMessages(conversation);
    const lastRead = conversation.lastRead.get(viewer.id) || 0;
    const direct = conversation.type === 'DIRECT';
    const last = shown[shown.length - 1];
    return {
      id_conversation: conversation.id,
      conversation_type: conversation.type,
      room_name: direct ? null : conversation.roomName,
      room_topic: direct ? null : conversation.roomTopic,
      room_number: direct ? null : conversation.roomNumber,
      // Only the owner learns the invite code (the client has no field for it).
      invite_code: !direct && conversation.createdBy === viewer.id ? conversation.inviteCode : undefined,
      created_by_user_id: conversation.createdBy,
      direct_contact: direct ? contactJson(viewer, byId([...conversation.members].find(id => id !== viewer.id))) : null,
      member_count: conversation.members.size,
      unread_count: shown.filter(message => message.id > lastRead && message.senderId !== viewer.id).length,
      last_message: last ? messageJson(last, viewer) : null,
    };
  };

  const listFor = (user) => conversations
    .filter(conversation => conversation.members.has(user.id) && !conversation.hiddenFor.has(user.id))
    .map(conversation => conversationJson(conversation, user));

  const emitEach = (userIds, event, payloadFor) => {
    for (const id of userIds) app.io.to(`user:${id}`).emit(event, payloadFor(byId(id)));
  };
  const emitConversation = (conversation) =>
    emitEach(conversation.members, 'bcq_conversation_updated', viewer => conversationJson(conversation, viewer));
  const emitMessage = (event, message, conversation) =>
    emitEach(conversation.members, event, viewer => messageJson(message, viewer));

  // The signed-in user, who must be the {u} of the route.
  const me = (ctx) => {
    const user = app.requireUser(ctx);
    if (ctx.params.u !== String(user.id)) throw new HttpError(403, 'This BCQ account is not yours.', 'forbidden');
    return user;
  };
  const memberConversation = (user, id) => {
    const conversation = conversations.find(item => item.id === Number(id));
    if (!conversation || !conversation.members.has(user.id)) {
      throw new HttpError(404, 'No such BCQ conversation.', 'not_found');
    }
    return conversation;
  };
  const roomByNumber = (number) => {
    const room = conversations.find(item => item.type === 'ROOM' && item.roomNumber === Number(number));
    if (!room) throw new HttpError(404, 'No BCQ room has that number.', 'not_found');
    return room;
  };
  const newConversation = (type, members, fields) => {
    const conversation = { id: nextConversationId++, type, members: new Set(members), hiddenFor: new Set(), lastRead: new Map(), createdBy: members[0], ...fields };
    conversations.push(conversation);
    return conversation;
  };
  const roomName = (body) => {
    const name = String(body.room_name || '').trim();
    if (!name) throw new HttpError(400, 'Room name is required.', 'invalid');
    return { roomName: name.slice(0, 160), roomTopic: String(body.room_topic || '').trim().slice(0, 500) || null };
  };
  const joinRoom = (res, user, room) => {
    room.members.add(user.id);
    emitConversation(room);
    app.json(res, 200, { room: conversationJson(room, user) });
  };

  app.route('GET', `${base}/session`, (req, res, ctx) => {
    const user = app.requireUser(ctx);
    app.json(res, 200, { id_user: user.id, identity: identity(user), conversations: listFor(user) });
  });

  app.route('GET', `${base}/conversations/:u`, (req, res, ctx) => app.json(res, 200, { conversations: listFor(me(ctx)) }));

  // Ascending by id: the newest page, or the page just before before_id.
  app.route('GET', `${base}/conversation/:u/:cid/messages`, (req, res, ctx) => {
    const user = me(ctx);
    const limit = Math.min(Number(ctx.query.get('limit')) || PAGE, PAGE);
    const before = Number(ctx.query.get('before_id')) || Infinity;
    const page = visibleMessages(memberConversation(user, ctx.params.cid)).filter(message => message.id < before).slice(-limit);
    app.json(res, 200, { messages: page.map(message => messageJson(message, user)) });
  });

  app.route('POST', `${base}/conversation/:u/:cid/messages`, async (req, res, ctx) => {
    const user = me(ctx);
    const conversation = memberConversation(user, ctx.params.cid);
    const body = await app.readJson(req);
    const text = String(body.content || '').trim();
    const attachments = (Array.isArray(body.attachments) ? body.attachments : []).map(item => {
      const upload = uploads.get(item && item.storage_path);
      if (!upload || upload.ownerId !== user.id || upload.conversationId !== conversation.id) {
        throw new HttpError(400, 'Upload the attachment to this conversation first.', 'invalid');
      }
      return upload.attachment;
    });
    if (!text && attachments.length === 0) throw new HttpError(400, 'Write a message or attach a file.', 'invalid');
    if (conversation.type === 'DIRECT') {
      const other = [...conversation.members].find(id => id !== user.id);
      if (blocksOf(other).has(user.id)) {
        throw new HttpError(403, 'This BCQ member does not accept direct messages from you.', 'blocked');
      }
    }
    const message = { id: nextMessageId++, conversationId: conversation.id, senderId: user.id, text, attachments, deleted: false, likes: new Set(), createdAt: new Date().toISOString() };
    messages.push(message);
    conversation.hiddenFor.clear();
    emitMessage('bcq_message_created', message, conversation);
    app.json(res, 200, { message: messageJson(message, user) });
  });

  const ownMessage = (ctx, user, mustBeSender) => {
    const conversation = memberConversation(user, ctx.params.cid);
    const message = visibleMessages(conversation).find(item => item.id === Number(ctx.params.mid));
    if (!message) throw new HttpError(404, 'No such BCQ message.', 'not_found');
    if (mustBeSender && message.senderId !== user.id) {
      throw new HttpError(403, 'Only your own messages can be deleted.', 'forbidden');
    }
    return { conversation, message };
  };

  app.route('POST', `${base}/conversation/:u/:cid/messages/:mid/like`, (req, res, ctx) => {
    const user = me(ctx);
    const { conversation, message } = ownMessage(ctx, user, false);
    if (!message.likes.delete(user.id)) message.likes.add(user.id);
    emitMessage('bcq_message_updated', message, conversation);
    app.json(res, 200, { message: messageJson(message, user) });
  });

  app.route('DELETE', `${base}/conversation/:u/:cid/messages/:mid`, (req, res, ctx) => {
    const { conversation, message } = ownMessage(ctx, me(ctx), true);
    message.deleted = true;
    emitMessage('bcq_message_updated', message, conversation);
    app.json(res, 200, {});
  });

  const kindOf = (contentType) => {
    const family = String(contentType).split('/')[0];
    return { image: 'IMAGE', video: 'VIDEO', audio: 'AUDIO' }[family] || 'FILE';
  };

  app.route('POST', `${base}/conversation/:u/:cid/attachments`, async (req, res, ctx) => {
    const user = me(ctx);
    const conversation = memberConversation(user, ctx.params.cid);
    const form = await app.multipart(req);
    const files = form.files.filter(file => file.field === 'files');
    if (files.length === 0) throw new HttpError(400, 'Choose a file to upload.', 'invalid');
    const attachments = files.map(file => {
      const publicUrl = app.storeFile(file.data, file.contentType, file.fileName);
      const kind = kindOf(file.contentType);
      const attachment = {
        storage_path: `bcq/${conversation.id}/${crypto.randomBytes(6).toString('hex')}/${file.fileName}`,
        content_type: file.contentType,
        file_size_bytes: file.data.length,
        file_name: file.fileName,
        public_url: publicUrl,
        thumbnail_url: null,
        stream_mp4_url: kind === 'VIDEO' ? publicUrl : null,
        stream_embed_url: null,
        stream_status_label: null,
        stream_encode_progress: null,
        stream_playable: kind === 'VIDEO',
        attachment_kind: kind,
        allow_download: form.fields.allow_download !== 'false',
      };
      uploads.set(attachment.storage_path, { ownerId: user.id, conversationId: conversation.id, attachment });
      return attachment;
    });
    app.json(res, 200, { attachments });
  });

  app.route('GET', `${base}/contacts/:u`, (req, res, ctx) => {
    const user = me(ctx);
    app.json(res, 200, { contacts: [...contactsOf(user.id).keys()].map(id => contactJson(user, byId(id))) });
  });

  const saveContact = (res, user, other, body) => {
    const clean = (value) => String(value || '').trim() || null;
    contactsOf(user.id).set(other.id, { alias: clean(body.local_name), notes: clean(body.notes) });
    app.json(res, 200, { contact: contactJson(user, other) });
  };

  app.route('POST', `${base}/contacts/:u`, async (req, res, ctx) => {
    const user = me(ctx);
    const body = await app.readJson(req);
    const other = byNumber(body.bcq_number);
    if (other.id === user.id) throw new HttpError(400, 'That is your own BCQ number.', 'invalid');
    saveContact(res, user, other, body);
  });

  app.route('PATCH', `${base}/contacts/:u/:id`, async (req, res, ctx) => {
    const user = me(ctx);
    const other = byId(Number(ctx.params.id));
    if (!other || !contactsOf(user.id).has(other.id)) throw new HttpError(404, 'No such contact.', 'not_found');
    saveContact(res, user, other, await app.readJson(req));
  });

  const blockJson = (user, other) => ({ blocked_user_id: other.id, alias_name: contactJson(user, other).alias_name, identity: identity(other) });

  app.route('GET', `${base}/blocks/:u`, (req, res, ctx) => {
    const user = me(ctx);
    app.json(res, 200, { blocks: [...blocksOf(user.id)].map(id => blockJson(user, byId(id))) });
  });

  app.route('POST', `${base}/blocks/:u`, async (req, res, ctx) => {
    const user = me(ctx);
    const other = byNumber((await app.readJson(req)).bcq_number);
    if (other.id === user.id) throw new HttpError(400, 'You cannot block yourself.', 'invalid');
    blocksOf(user.id).add(other.id);
    app.json(res, 200, { block: blockJson(user, other) });
  });

  app.route('DELETE', `${base}/blocks/:u/:id`, (req, res, ctx) => {
    blocksOf(me(ctx).id).delete(Number(ctx.params.id));
    app.json(res, 200, {});
  });

  // Opens the one direct conversation of two members, making it on first use.
  app.route('POST', `${base}/direct/:u`, async (req, res, ctx) => {
    const user = me(ctx);
    const other = byNumber((await app.readJson(req)).bcq_number);
    if (other.id === user.id) throw new HttpError(400, 'That is your own BCQ number.', 'invalid');
    if (blocksOf(other.id).has(user.id)) {
      throw new HttpError(403, 'This BCQ member does not accept direct messages from you.', 'blocked');
    }
    const conversation = conversations.find(item => item.type === 'DIRECT' && item.members.has(user.id) && item.members.has(other.id))
      || newConversation('DIRECT', [user.id, other.id], {});
    conversation.hiddenFor.delete(user.id);
    app.json(res, 200, { conversation: conversationJson(conversation, user) });
  });

  app.route('POST', `${base}/conversation/:u/:cid/hide`, (req, res, ctx) => {
    const user = me(ctx);
    const conversation = memberConversation(user, ctx.params.cid);
    if (conversation.type !== 'DIRECT') throw new HttpError(400, 'Only direct chats can be hidden.', 'invalid');
    conversation.hiddenFor.add(user.id);
    app.json(res, 200, {});
  });

  app.route('POST', `${base}/conversation/:u/:cid/read`, (req, res, ctx) => {
    const user = me(ctx);
    const conversation = memberConversation(user, ctx.params.cid);
    const shown = visibleMessages(conversation);
    const last = shown.length ? shown[shown.length - 1].id : 0;
    conversation.lastRead.set(user.id, last);
    app.json(res, 200, { last_read_message_id: last });
  });

  app.route('POST', `${base}/rooms/:u`, async (req, res, ctx) => {
    const user = me(ctx);
    const fields = roomName(await app.readJson(req));
    // Invite codes are never all digits: a number in the join form means a room number.
    const room = newConversation('ROOM', [user.id], { ...fields, roomNumber: nextRoomNumber++, inviteCode: 'INV-' + crypto.randomBytes(4).toString('hex') });
    app.json(res, 200, { room: conversationJson(room, user) });
  });

  app.route('POST', `${base}/rooms/:u/:n/join`, (req, res, ctx) => joinRoom(res, me(ctx), roomByNumber(ctx.params.n)));

  app.route('POST', `${base}/join/:u`, async (req, res, ctx) => {
    const user = me(ctx);
    const code = String((await app.readJson(req)).invite_code || '').trim();
    const room = conversations.find(item => item.type === 'ROOM' && item.inviteCode === code);
    if (!room) throw new HttpError(404, 'That invite code is not valid.', 'not_found');
    joinRoom(res, user, room);
  });

  app.route('POST', `${base}/rooms/:u/:n/leave`, (req, res, ctx) => {
    const user = me(ctx);
    const room = roomByNumber(ctx.params.n);
    if (!room.members.delete(user.id)) throw new HttpError(404, 'You are not in this room.', 'not_found');
    emitConversation(room);
    app.json(res, 200, {});
  });

  app.route('PATCH', `${base}/rooms/:u/:n`, async (req, res, ctx) => {
    const user = me(ctx);
    const room = roomByNumber(ctx.params.n);
    if (room.createdBy !== user.id) throw new HttpError(403, 'Only the room owner can edit it.', 'forbidden');
    Object.assign(room, roomName(await app.readJson(req)));
    emitConversation(room);
    app.json(res, 200, { room: conversationJson(room, user) });
  });

  // Presence goes to the member and everyone who shares a conversation with them or saved them.
  app.route('POST', `${base}/presence/:u`, async (req, res, ctx) => {
    const user = me(ctx);
    const value = (await app.readJson(req)).availability;
    if (!AVAILABILITIES.includes(value)) throw new HttpError(400, 'Unknown availability.', 'invalid');
    availability.set(user.id, value);
    const watchers = new Set([user.id]);
    conversations.filter(item => item.members.has(user.id)).forEach(item => item.members.forEach(id => watchers.add(id)));
    contacts.forEach((saved, owner) => { if (saved.has(user.id)) watchers.add(owner); });
    emitEach(watchers, 'bcq_presence_updated', () => identity(user));
    app.json(res, 200, { identity: identity(user) });
  });

  // The client joins with its token on every (re)connect; its events then go to its user's room.
  app.io.on('connection', (socket) => {
    socket.on('bcq_join', (payload) => {
      const user = app.userByToken(payload && payload.token);
      if (!user) return;
      socket.join(`user:${user.id}`);
      socket.emit('bcq_ready', { identity: identity(user) });
    });
  });
};
