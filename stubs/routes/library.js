// STAND-IN for the ZalriMex web API's hypno library and playlists: the site's audio files
// (/api/v1/desktop/audio/files, and /api/v1/audio/files for the rail), creator files (some locked
// behind creator tiers, which then carry no audio_url), the audio bytes (short generated WAV tones)
// and the cloud playlists (public list, the signed-in owner's list, create, update). A small
// catalogue and two public playlists are seeded at load; everything else lives in memory.
'use strict';

const SAMPLE_RATE = 8000;

// A mono 16-bit PCM WAV of a faded sine tone.
function toneWav(frequency, seconds) {
  const samples = SAMPLE_RATE * seconds;
  const data = Buffer.alloc(44 + samples * 2);
  data.write('RIFF', 0);
  data.writeUInt32LE(36 + samples * 2, 4);
  data.write('WAVEfmt ', 8);
  data.writeUInt32LE(16, 16);
  data.writeUInt16LE(1, 20);
  data.writeUInt16LE(1, 22);
  data.writeUInt32LE(SAMPLE_RATE, 24);
  data.writeUInt32LE(SAMPLE_RATE * 2, 28);
  data.writeUInt16LE(2, 32);
  data.writeUInt16LE(16, 34);
  data.write('data', 36);
  data.writeUInt32LE(samples * 2, 40);
  for (let i = 0; i < samples; i++) {
    const fade = Math.min(1, i / 800, (samples - i) / 800);
    data.writeInt16LE(Math.round(Math.sin(2 * Math.PI * frequency * i / SAMPLE_RATE) * 9000 * fade), 44 + i * 2);
  }
  return data;
}

module.exports = (app) => {
  const files = [
    { id: 101, code: 'BS-101', title: 'First Drift', level: 'Beginner', seconds: 4, hz: 220 },
    { id: 102, code: 'BS-102', title: 'Soft Count', level: 'Beginner', seconds: 3, hz: 262 },
    { id: 103, code: 'BS-103', title: 'Deeper Steps', level: 'Intermediate', seconds: 5, hz: 294 },
    { id: 104, code: 'BS-104', title: 'Still Water', level: 'Intermediate', seconds: 4, hz: 330 },
    { id: 105, code: 'BS-105', title: 'Long Descent', level: 'Advanced', seconds: 6, hz: 349 },
    { id: 501, code: 'CR-501', title: 'Night Garden - Loop A', level: 'creator', creator_slug: 'mira-voice', pairing_description: 'Loop A', seconds: 4, hz: 392 },
    { id: 502, code: 'CR-502', title: 'Velvet Room', level: 'creator', creator_slug: 'mira-voice', required_tier_ids: [12], seconds: 5, hz: 440 },
    { id: 503, code: 'CR-503', title: 'Harbor Lights', level: 'creator', creator_slug: 'tomas-deep', required_tier_ids: [21, 22], seconds: 3, hz: 494 },
  ].map(file => ({ ...file, locked: (file.required_tier_ids || []).length > 0, audio: toneWav(file.hz, file.seconds) }));
  const byId = new Map(files.map(file => [file.id, file]));

  const audioUrl = (file) => (file.locked ? undefined : `${app.baseUrl}/media/audio/${file.id}.wav`);
  const fileJson = (file) => ({
    id: file.id,
    code: file.code,
    title: file.title,
    level: file.level,
    audio_url: audioUrl(file),
    locked: file.locked,
    creator_slug: file.creator_slug,
    pairing_description: file.pairing_description,
    required_tier_ids: file.required_tier_ids,
  });
  const listFiles = (creator) => (req, res) => {
    const list = files.filter(file => (file.level === 'creator') === creator).map(fileJson);
    app.json(res, 200, { total: list.length, files: list });
  };

  app.route('GET', '/api/v1/desktop/audio/files', listFiles(false));
  app.route('GET', '/api/v1/audio/files', listFiles(false));
  app.route('GET', '/api/v1/desktop/audio/creator-files', listFiles(true));
  app.route('GET', '/media/audio/:name', (req, res, ctx) => {
    const file = byId.get(Number.parseInt(ctx.params.name, 10));
    if (!file || file.locked) throw new app.HttpError(404, 'No such audio file.', 'not_found');
    app.send(res, 200, 'audio/wav', file.audio);
  });

  const playlists = [];
  let nextPlaylistId = 1;
  let nextItemId = 1;

  // Each track names one library file: creator_post_id for creator files, site_audio_file_id else.
  function readTracks(tracks) {
    if (!Array.isArray(tracks)) throw new app.HttpError(422, 'tracks must be a list.', 'invalid_tracks');
    return tracks.map((track, index) => {
      const creator = track.source_type === 'CREATOR_POST';
      const file = byId.get(creator ? track.creator_post_id : track.site_audio_file_id);
      if (!file || (file.level === 'creator') !== creator) {
        throw new app.HttpError(422, `Track ${index + 1} is not a library file.`, 'unknown_track');
      }
      return { itemId: nextItemId++, file, order: Number.isInteger(track.order) ? track.order : index + 1 };
    });
  }

  function applyBody(playlist, body) {
    const title = String(body.title ?? playlist.title ?? '').trim();
    if (!title) throw new app.HttpError(422, 'A playlist needs a title.', 'invalid_title');
    playlist.title = title;
    playlist.description = String(body.description ?? playlist.description ?? '');
    if (body.is_public !== undefined) playlist.isPublic = body.is_public === true;
    if (body.tracks !== undefined) playlist.tracks = readTracks(body.tracks);
  }

  const playlistJson = (playlist, includeTracks) => ({
    playlist_id: playlist.id,
    title: playlist.title,
    description: playlist.description,
    is_public: playlist.isPublic,
    owner_id: playlist.ownerId,
    tracks: includeTracks
      ? [...playlist.tracks].sort((a, b) => a.order - b.order).map(track => ({
        playlist_item_id: track.itemId,
        track_id: track.file.id,
        source_type: track.file.level === 'creator' ? 'CREATOR_POST' : 'SITE_AUDIO',
        order: track.order,
        title: track.file.title,
        audio_url: audioUrl(track.file),
        duration_seconds: track.file.seconds,
      }))
      : undefined,
  });

  const seed = (title, ids) => playlists.push({
    id: nextPlaylistId++, ownerId: null, title, description: 'Picked by ZalriMex.', isPublic: true,
    tracks: ids.map((id, i) => ({ itemId: nextItemId++, file: byId.get(id), order: i + 1 })),
  });
  seed('Evening Starter', [101, 102, 103]);
  seed('Creator Sampler', [501, 502, 104]);

  const base = '/api/v1/hypno-library/playlists';

  app.route('GET', base, (req, res, ctx) => {
    const includeTracks = ctx.query.get('include_tracks') === 'true';
    let list;
    if (ctx.query.get('owner_id') === 'me') {
      const user = app.requireUser(ctx);
      list = playlists.filter(playlist => playlist.ownerId === user.id);
    } else if (ctx.query.get('public') === 'true') {
      list = playlists.filter(playlist => playlist.isPublic);
    } else {
      throw new app.HttpError(400, 'Ask for public=true or owner_id=me.', 'bad_query');
    }
    app.json(res, 200, list.map(playlist => playlistJson(playlist, includeTracks)));
  });

  app.route('POST', base, async (req, res, ctx) => {
    const user = app.requireUser(ctx);
    const playlist = { id: 0, ownerId: user.id, isPublic: false, tracks: [] };
    applyBody(playlist, await app.readJson(req));
    playlist.id = nextPlaylistId++;
    playlists.push(playlist);
    app.json(res, 201, playlistJson(playlist, true));
  });

  app.route('PATCH', `${base}/:id`, async (req, res, ctx) => {
    const user = app.requireUser(ctx);
    const found = playlists.find(playlist => playlist.id === Number(ctx.params.id));
    if (!found) throw new app.HttpError(404, 'No such playlist.', 'not_found');
    if (found.ownerId !== user.id) throw new app.HttpError(403, 'This playlist belongs to someone else.', 'forbidden');
    const updated = { ...found };
    applyBody(updated, await app.readJson(req));
    Object.assign(found, updated);
    app.json(res, 200, playlistJson(found, true));
  });
};
