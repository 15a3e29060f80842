// STAND-IN for the ZalriMex shared-sessions API (/api/v1/desktop/sessions), what the player's
// online sessions, publish pane and the rail's new-sessions badge call: the public list, package
// downloads (signed in unless the session is a demo), publishing a .bssession (multipart; one
// listing per package hash, a second upload of the same package is "duplicate") and likes per
// user. In memory.
'use strict';

const crypto = require('crypto');

const BASE = '/api/v1/desktop/sessions';
// Form fields the publisher sends about the bundle's content, listed back under the same names.
const COUNTS = ['track_count', 'local_audio_count', 'video_clip_count', 'video_clip_bytes'];
const FLAGS = ['overlay_enabled', 'contains_prompts'];
const TEXTS = ['session_summary', 'overlay_mode', 'background_video_source'];

module.exports = (app) => {
  const sessions = [];
  let nextId = 1;

  function find(id) {
    const session = sessions.find(s => s.session_id === id);
    if (!session) throw new app.HttpError(404, 'No such session.', 'not_found');
    return session;
  }

  function view(session, user) {
    const { fileUrl, likes, ...fields } = session;
    return {
      ...fields,
      download_url: `${app.baseUrl}${BASE}/${session.session_id}/download`,
      like_count: likes.size,
      liked_by_me: !!user && likes.has(user.id),
    };
  }

  app.route('GET', BASE, (req, res, ctx) => {
    app.json(res, 200, { sessions: sessions.slice().reverse().map(s => view(s, ctx.user)) });
  });

  app.route('POST', BASE, async (req, res, ctx) => {
    const user = app.requireUser(ctx);
    const form = await app.multipart(req);
    const file = form.files.find(f => f.field === 'package');
    const title = String(form.fields.title || '').trim();
    if (!file || file.data.length === 0) throw new app.HttpError(400, 'Attach the session package.', 'no_package');
    if (!title) throw new app.HttpError(400, 'A title is required.', 'no_title');

    const hash = crypto.createHash('sha256').update(file.data).digest('hex');
    const existing = sessions.find(s => s.package_hash === hash);
    if (existing) {
      app.json(res, 200, { status: 'duplicate', session_id: existing.session_id });
      return;
    }

    const now = new Date().toISOString();
    const session = {
      session_id: String(nextId++),
      uploader_lorvalix_id: user.login,
      title,
      description: String(form.fields.description || '').trim(),
      tags: String(form.fields.tags || '').trim(),
      is_demo: false,
      package_hash: hash,
      file_size_bytes: file.data.length,
      download_count: 0,
      published_at: now,
      created_at: now,
      fileUrl: app.storeFile(file.data, 'application/zip', file.fileName),
      likes: new Set(),
    };
    for (const name of COUNTS) session[name] = Math.max(0, parseInt(form.fields[name], 10) || 0);
    for (const name of FLAGS) session[name] = form.fields[name] === 'true';
    for (const name of TEXTS) session[name] = String(form.fields[name] || '');
    sessions.push(session);
    app.json(res, 201, { status: 'published', session_id: session.session_id });
  });

  app.route('GET', `${BASE}/:id/download`, (req, res, ctx) => {
    const session = find(ctx.params.id);
    if (!session.is_demo) app.requireUser(ctx);
    const file = app.storedFile(session.fileUrl);
    session.download_count++;
    app.send(res, 200, file.contentType, file.data);
  });

  const setLike = liked => (req, res, ctx) => {
    const user = app.requireUser(ctx);
    const session = find(ctx.params.id);
    if (liked) session.likes.add(user.id);
    else session.likes.delete(user.id);
    app.json(res, 200, { liked_by_me: liked, like_count: session.likes.size });
  };
  app.route('POST', `${BASE}/:id/like`, setLike(true));
  app.route('DELETE', `${BASE}/:id/like`, setLike(false));
};
