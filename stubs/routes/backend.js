// STAND-IN for the launcher's local backend, the host program "bs-ui" / "bs-mcp" that CalvaVan
// starts or reuses on 127.0.0.1:<McpPort> (default 1337): start this server on that port to play
// its part. Its scripts are the audio files of the folder STUB_BACKEND_SCRIPTS names (none when
// unset), read on each request and served back from here. The LorvalixID session login takes the
// saved token as Bearer and answers whose session it is, from this server's sign-in (401 for an
// unknown token).
'use strict';

const fs = require('fs');
const path = require('path');

const AUDIO_TYPES = { '.mp3': 'audio/mpeg', '.wav': 'audio/wav', '.ogg': 'audio/ogg', '.m4a': 'audio/mp4' };

module.exports = (app) => {
  function scripts() {
    const folder = process.env.STUB_BACKEND_SCRIPTS;
    if (!folder || !fs.existsSync(folder)) return [];
    return fs.readdirSync(folder)
      .filter(name => AUDIO_TYPES[path.extname(name).toLowerCase()])
      .sort()
      .map(name => ({ id: name, title: path.parse(name).name, file: path.join(folder, name) }));
  }

  app.route('GET', '/api/scripts', (req, res) => {
    app.json(res, 200, scripts().map(script => ({
      id: script.id,
      title: script.title,
      audio_url: `${app.baseUrl}/api/scripts/${encodeURIComponent(script.id)}/audio`,
    })));
  });

  app.route('GET', '/api/scripts/:id/audio', (req, res, ctx) => {
    const script = scripts().find(s => s.id === ctx.params.id);
    if (!script) throw new app.HttpError(404, 'No such script.', 'not_found');
    app.send(res, 200, AUDIO_TYPES[path.extname(script.file).toLowerCase()], fs.readFileSync(script.file));
  });

  app.route('POST', '/api/session/login', (req, res, ctx) => {
    const user = app.requireUser(ctx);
    app.json(res, 200, { lorvalix_id: user.login, public_name: user.publicName });
  });
};
