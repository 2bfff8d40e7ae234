// Mock mode's fake Companion: answers as PresenterLinkCompanion.exe does, over a deck of five slides
// with a running slideshow, instead of PowerPoint.
const http = require('http');

const state = { Running: true, Current: 1, Total: 5, Name: 'Mock deck', Title: 'Slide 1', App: 'Mock Companion' };

function press(action) {
  if (action === 'next') {
    if (state.Current >= state.Total) return 'Already on the last slide';
    state.Current++;
  } else if (action === 'prev') {
    if (state.Current > 1) state.Current--;
  } else return 'Unknown command ' + action;
  state.Title = 'Slide ' + state.Current;
  return null;
}

http.createServer((req, res) => {
  let answer = state;
  if (req.method === 'POST' && req.url.startsWith('/press/')) {
    answer = { Error: press(req.url.slice(7)) };
    console.log('Mock press ' + req.url.slice(7) + ': ' + JSON.stringify(answer));
  } else if (req.method !== 'GET' || req.url !== '/state') {
    res.statusCode = 404;
    answer = { Error: 'Not found' };
  }
  res.setHeader('Content-Type', 'application/json');
  res.end(JSON.stringify(answer));
}).listen(8001, '127.0.0.1', () => console.log('Mock Companion on http://127.0.0.1:8001: five slides, nothing reaches PowerPoint'));
