// Stand-in for the platform's server: answers GET / with 200 and a small page on 127.0.0.1:$PORT.
require('http').createServer((req, res) => {
    const found = req.method === 'GET' && req.url === '/';
    res.writeHead(found ? 200 : 404, { 'Content-Type': 'text/html' });
    res.end(found ? '<title>KeyBridge Platform</title><h1>KeyBridge Platform</h1>' : '');
}).listen(Number(process.env.PORT), '127.0.0.1');
