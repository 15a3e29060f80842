// STAND-IN for the LorvalixID sign-in service: answers plainly from the user table the server's
// start seeds (--user login:pin[:name]). Not the supporter check, which is never stood in.
'use strict';

module.exports = (app) => {
  app.route('POST', '/api/v1/desktop/auth/login', async (req, res) => {
    const body = await app.readJson(req);
    const signedIn = app.signIn(body.lorvalix_id, body.pin);
    if (!signedIn) {
      throw new app.HttpError(401, 'LorvalixID or PIN is not correct.', 'invalid_credentials');
    }
    app.json(res, 200, {
      token: signedIn.token,
      lorvalix_id: signedIn.user.login,
      public_name: signedIn.user.publicName,
    });
  });
};
