// STAND-IN SERVER, not the real services. One small Node server that plays the part of what
// CalvaVan calls over the network and that can't be had here: the ZalriMex web API (library,
// playlists, shared sessions), the LorvalixID sign-in service, the chat (BCQ) server with its
// Socket.IO events, and the launcher's local backend. State is in memory and lost on exit.
//
//   node stubs/server.js --port 0 --user alice:1111 --user "bob:2222:Bob B"
//
// --port 0 takes any free port; the first line printed is "listening http://127.0.0.1:<port>".
// --user login:pin[:public name] seeds the user table (repeatable). Point the program at it with
// ZALRIMEX_DESKTOP_API_BASE=http://127.0.0.1:<port>.
//
// This file is the core (router, users and tokens, stored files, body parsing); every file in
// routes/ adds the routes of one service: module.exports = (app) => { app.route(...) }.
'use strict';

const crypto = require('crypto');
const fs = require('fs');
const http = require('http');
const path = require('path');
const Busboy = require('busboy');
const { Server } = require('socket.io');

function parseArgs(argv) {
  const options = { port: 5080, users: [] };
  for (let i = 0; i < argv.length; i++) {
    if (argv[i] === '--port') options.port = Number(argv[++i]);
    else if (argv[i] === '--user') options.users.push(argv[++i]);
  }
  return options;
}

class HttpError extends Error {
  constructor(status, message, code) {
    super(message);
    this.status = status;
    this.code = code || 'error';
  }
}

function createApp() {
  const routes = [];
  const files = new Map();
  let nextUserId = 1;

  const app = {
    HttpError,
    baseUrl: '',
    io: null,
    users: [],
    tokens: new Map(),

    // pattern: '/api/v1/x/:id'; handler(req, res, ctx) with ctx = { params, query, user, token }
    route(method, pattern, handler) {
      const names = [];
      const source = pattern.replace(/\/:([A-Za-z_]+)/g, (_, name) => {
        names.push(name);
        return '/([^/]+)';
      });
      routes.push({ method, regex: new RegExp('^' + source + '/?$'), names, handler });
    },

    addUser(login, pin, publicName) {
      const id = nextUserId++;
      const user = { id, login, pin: String(pin), publicName: publicName || login, number: 100000 + id * 7 };
      app.users.push(user);
      return user;
    },

    signIn(login, pin) {
      const user = app.users.find(u => u.login.toLowerCase() === String(login || '').trim().toLowerCase());
      if (!user || user.pin !== String(pin || '').trim()) return null;
      const token = crypto.randomBytes(24).toString('hex');
      app.tokens.set(token, user);
      return { token, user };
    },

    userByToken(token) {
      return token ? app.tokens.get(token) || null : null;
    },

    bearer(req) {
      const header = req.headers.authorization || '';
      const match = /^Bearer\s+(.+)$/i.exec(header);
      return match ? match[1].trim() : null;
    },

    // 401 unless the request carries a known bearer token.
    requireUser(ctx) {
      if (!ctx.user) throw new HttpError(401, 'Sign in with your LorvalixID first.', 'unauthorized');
      return ctx.user;
    },

    json(res, status, body) {
      app.send(res, status, 'application/json; charset=utf-8', Buffer.from(JSON.stringify(body)));
    },

    send(res, status, contentType, data) {
      res.writeHead(status, { 'Content-Type': contentType, 'Content-Length': data.length });
      res.end(data);
    },

    readRaw(req) {
      return new Promise((resolve, reject) => {
        const chunks = [];
        req.on('data', chunk => chunks.push(chunk));
        req.on('end', () => resolve(Buffer.concat(chunks)));
        req.on('error', reject);
      });
    },

    async readJson(req) {
      const raw = await app.readRaw(req);
      if (raw.length === 0) return {};
      try {
        return JSON.parse(raw.toString('utf8'));
      } catch {
        throw new HttpError(400, 'The request body is not JSON.', 'bad_json');
      }
    },

    // { fields: {name: value}, files: [{ field, fileName, contentType, data }] }
    multipart(req) {
      return new Promise((resolve, reject) => {
        let busboy;
        try {
          busboy = Busboy({ headers: req.headers, limits: { fileSize: 1024 * 1024 * 1024 } });
        } catch (error) {
          reject(new HttpError(400, 'Expected a multipart/form-data body.', 'bad_form'));
          return;
        }
        const result = { fields: {}, files: [] };
        busboy.on('field', (name, value) => { result.fields[name] = value; });
        busboy.on('file', (field, stream, info) => {
          const chunks = [];
          stream.on('data', chunk => chunks.push(chunk));
          stream.on('end', () => result.files.push({
            field,
            fileName: info.filename,
            contentType: info.mimeType || 'application/octet-stream',
            data: Buffer.concat(chunks),
          }));
        });
        busboy.on('close', () => resolve(result));
        busboy.on('error', reject);
        req.pipe(busboy);
      });
    },

    // Keeps bytes in memory and returns the absolute URL that serves them back.
    storeFile(data, contentType, fileName) {
      const id = crypto.randomBytes(8).toString('hex');
      const name = encodeURIComponent(fileName || 'file');
      files.set(id, { data, contentType: contentType || 'application/octet-stream' });
      return `${app.baseUrl}/files/${id}/${name}`;
    },

    // The bytes behind a URL made by storeFile, or null.
    storedFile(url) {
      const match = /\/files\/([0-9a-f]+)\//.exec(String(url || ''));
      return match ? files.get(match[1]) || null : null;
    },
  };

  app.route('GET', '/files/:id/:name', (req, res, ctx) => {
    const file = files.get(ctx.params.id);
    if (!file) throw new HttpError(404, 'No such file.', 'not_found');
    app.send(res, 200, file.contentType, file.data);
  });

  app.handle = async (req, res) => {
    const url = new URL(req.url, 'http://127.0.0.1');
    const candidates = routes.filter(r => r.regex.test(url.pathname));
    const route = candidates.find(r => r.method === req.method);
    try {
      if (!route) {
        throw candidates.length
          ? new HttpError(405, 'Method not allowed.', 'method_not_allowed')
          : new HttpError(404, `No route for ${req.method} ${url.pathname}.`, 'not_found');
      }
      const match = route.regex.exec(url.pathname);
      const params = {};
      route.names.forEach((name, i) => { params[name] = decodeURIComponent(match[i + 1]); });
      const token = app.bearer(req);
      const ctx = { params, query: url.searchParams, token, user: app.userByToken(token) };
      await route.handler(req, res, ctx);
    } catch (error) {
      const status = error instanceof HttpError ? error.status : 500;
      if (!(error instanceof HttpError)) console.error(error);
      if (!res.headersSent) app.json(res, status, { error: error.code || 'error', message: error.message });
      else res.end();
    }
  };

  return app;
}

function start(options) {
  const app = createApp();
  for (const spec of options.users) {
    const [login, pin, ...name] = spec.split(':');
    app.addUser(login, pin, name.join(':') || undefined);
  }

  const server = http.createServer((req, res) => { app.handle(req, res); });
  app.io = new Server(server, { cors: { origin: '*' } });

  const routesDir = path.join(__dirname, 'routes');
  const routeFiles = fs.existsSync(routesDir) ? fs.readdirSync(routesDir) : [];
  for (const file of routeFiles.filter(f => f.endsWith('.js')).sort()) {
    require(path.join(routesDir, file))(app);
  }

  server.listen(options.port, '127.0.0.1', () => {
    app.baseUrl = `http://127.0.0.1:${server.address().port}`;
    console.log(`listening ${app.baseUrl}`);
  });
  return { app, server };
}

if (require.main === module) {
  start(parseArgs(process.argv.slice(2)));
}

module.exports = { start, createApp };
