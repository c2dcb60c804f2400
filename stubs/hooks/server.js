// Stand-in for the hook server: a minimal Socket.IO (Engine.IO 4) server used by
// this project's tests and local runs in place of the real hook server.
// On "callhookws" ({HookId, Variable, Datos, IdSocket}) it answers the same
// socket with "clientevent" carrying a JSON string of [{IdSocket, Variable, Datos}].
'use strict';
const http = require('http');
const { Server } = require('socket.io');

const port = Number(process.env.PORT) || 3000;
const httpServer = http.createServer();
const io = new Server(httpServer);

io.on('connection', (socket) => {
  socket.on('callhookws', (data) => {
    const d = data || {};
    if (process.env.HOOKS_STUB_DEBUG) console.log('callhookws', JSON.stringify(d));
    const reply = [{ IdSocket: d.IdSocket, Variable: d.Variable, Datos: d.Datos ?? null }];
    socket.emit('clientevent', JSON.stringify(reply));
  });
});

httpServer.listen(port, '127.0.0.1', () => {
  console.log(`hooks stub listening on http://127.0.0.1:${port}`);
});
