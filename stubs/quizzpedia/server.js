// Stand-in for Quizzpedia's server: serves db.json on 127.0.0.1:3000 until it is stopped.
const fs = require('fs');
const http = require('http');

http.createServer((req, res) => {
    fs.readFile(__dirname + '/db.json', (err, data) => {
        res.writeHead(err ? 500 : 200, { 'Content-Type': 'application/json' });
        res.end(err ? err.message : data);
    });
}).listen(3000, '127.0.0.1', () => console.log('Quizzpedia listening on 127.0.0.1:3000'));
