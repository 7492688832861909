// Stand-in for the management server that kiosks sync with; it is not that server. A real
// Socket.IO server that decides nothing: it prints what devices send and sends what the operator
// (or a test) types, and serves the update check and installer downloads from files.
//   stdout: "connect <id>", "disconnect <id>", and "<event> <json>" for each event a device sends
//   stdin:  "<event> <json>" per line, emitted to every connected device
const fs = require('fs');
const http = require('http');
const path = require('path');
const readline = require('readline');
const { Server } = require('socket.io');

const port = Number(process.env.PORT || 3000);
const latest = process.env.LATEST || path.join(__dirname, 'latest.json');
const downloads = path.join(__dirname, 'downloads');

const server = http.createServer((req, res) => {
  const { pathname } = new URL(req.url, 'http://localhost');
  const file = pathname === '/api/app/latest' ? latest
    : pathname.startsWith('/downloads/') ? path.join(downloads, path.basename(pathname))
    : null;
  if (!file || !fs.existsSync(file)) {
    res.writeHead(404).end();
    return;
  }
  res.writeHead(200, { 'Content-Type': file === latest ? 'application/json' : 'application/octet-stream' });
  fs.createReadStream(file).pipe(res);
});

const io = new Server(server);
io.on('connection', (socket) => {
  console.log(`connect ${socket.id}`);
  socket.onAny((event, data) => console.log(`${event} ${JSON.stringify(data)}`));
  socket.on('disconnect', () => console.log(`disconnect ${socket.id}`));
});

readline.createInterface({ input: process.stdin }).on('line', (line) => {
  const [, event, json] = line.match(/^(\S+)\s*(.*)$/) || [];
  if (!event) return;
  try {
    io.emit(event, json ? JSON.parse(json) : undefined);
  } catch (err) {
    console.error(`not sent: ${err.message}`);
  }
});

server.listen(port, '127.0.0.1', () => console.log(`listening on http://127.0.0.1:${server.address().port}`));
