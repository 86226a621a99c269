// Stands in for the patient-management software (GP): the socket.io server the program reaches on localhost:3004.
// Usage: node server.js PARAMS.json [--port N]; then type update KEY JSON, play, pause, stop, quit or recenter.
const fs = require('fs');
const http = require('http');
const crypto = require('crypto');
const readline = require('readline');
const { Server } = require('socket.io');

// Same AES-CBC key and IV as Solvira.PatientManager.Encryption (PKCS7, base64).
const key = Buffer.from('ENCRYPTION_KEY_PLACEHOLDER_32BYT');
const iv = Buffer.from('IV_PLACEHOLDER16');
const encrypt = text => { const c = crypto.createCipheriv('aes-256-cbc', key, iv); return Buffer.concat([c.update(text, 'utf8'), c.final()]).toString('base64'); };
const decrypt = text => {
    if (text.startsWith('{') && text.endsWith('}')) return text;
    const d = crypto.createDecipheriv('aes-256-cbc', key, iv);
    return Buffer.concat([d.update(Buffer.from(text, 'base64')), d.final()]).toString('utf8');
};
const decode = arg => { if (typeof arg !== 'string') return JSON.stringify(arg); try { return decrypt(arg); } catch (e) { return arg; } };
// Messages to the program: one encrypted string holding {"content":[{KEY: VALUE, ...}]}.
const message = parameters => encrypt(JSON.stringify({ content: [parameters] }));

const args = process.argv.slice(2);
const portAt = args.indexOf('--port');
const port = portAt >= 0 ? Number(args.splice(portAt, 2)[1]) : 3004;
const parameters = JSON.parse(fs.readFileSync(args[0], 'utf8'));

const server = http.createServer();
const io = new Server(server);
io.on('connection', socket => {
    console.log('connected: moduleID ' + socket.handshake.query.moduleID);
    socket.onAny((event, ...data) => console.log('received ' + event + ': ' + data.map(decode).join(' ')));
    socket.on('disconnect', reason => console.log('disconnected: ' + reason));
    socket.emit('parameter@initialize', message(parameters));
    console.log('sent parameter@initialize: ' + JSON.stringify(parameters));
});
server.listen(port, '127.0.0.1', () => console.log('GP stand-in listening on ' + port));

const usage = 'commands: update KEY JSON | play | pause | stop | quit | recenter';
readline.createInterface({ input: process.stdin }).on('line', line => {
    const [command, name, ...rest] = line.trim().split(' ');
    if (command === 'update' && name && rest.length) {
        let value;
        try { value = JSON.parse(rest.join(' ')); } catch (e) { return console.log(usage); }
        io.emit('parameter@update', message({ [name]: value }));
        console.log('sent parameter@update: ' + JSON.stringify({ [name]: value }));
    } else if (['play', 'pause', 'stop', 'quit', 'recenter'].includes(command) && !name) {
        io.emit('action@' + command);
        console.log('sent action@' + command);
    } else console.log(usage);
});
