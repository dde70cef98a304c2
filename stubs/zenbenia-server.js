// Stand-in for the Zenbenia service, which can't be had here; not the real service.
// POST /events: 401 without an x-api-key header, 400 for a body that isn't JSON, else 200, printing
// the key, a space and the event's JSON as one line. Usage: node stubs/zenbenia-server.js [port]
const http = require('http');

const port = Number(process.argv[2] || 4000);

http.createServer((request, response) => {
    let body = '';
    request.on('data', (chunk) => body += chunk);
    request.on('end', () => {
        const apiKey = request.headers['x-api-key'];
        let status = 200;
        if (request.method !== 'POST' || request.url !== '/events') {
            status = 404;
        } else if (!apiKey) {
            status = 401;
        } else {
            try {
                console.log(`${apiKey} ${JSON.stringify(JSON.parse(body))}`);
            } catch (error) {
                status = 400;
            }
        }
        response.writeHead(status).end();
    });
}).listen(port, '127.0.0.1');
