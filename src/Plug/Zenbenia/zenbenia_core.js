// Started by ProcessHelper as `node zenbenia_core.js <apiKey>`: reads one http-event JSON object a
// line from standard input and posts each, in order, to the Zenbenia events endpoint.
const readline = require('readline');

const apiKey = process.argv[2] || '';
const url = process.env.ZENBENIA_URL || 'https://api.zenbenia.com/events';
let sending = Promise.resolve();

readline.createInterface({ input: process.stdin }).on('line', (line) => {
    let event;
    try {
        event = JSON.parse(line);
    } catch (error) {
        console.error(`Not JSON: ${line}`);
        return;
    }
    sending = sending.then(() => send(event.metadata && event.metadata.id, line));
});

async function send(id, body) {
    try {
        const response = await fetch(url, {
            method: 'POST',
            headers: { 'content-type': 'application/json', 'x-api-key': apiKey },
            body
        });
        if (response.ok) {
            console.log(`${id} ${response.status}`);
        } else {
            console.error(`${id} ${response.status} ${await response.text()}`);
        }
    } catch (error) {
        console.error(`${id} failed: ${error.message}`);
    }
}
