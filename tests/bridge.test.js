// The page's bridge script, run as AgentWindow injects it, with a stand-in window.chrome.webview.
const test = require('node:test');
const assert = require('node:assert');
const fs = require('node:fs');
const path = require('node:path');
const vm = require('node:vm');

test('each call posts the message SipBridgeService reads, and events reach the page', () => {
  const posted = [];
  const window = new EventTarget();
  window.chrome = { webview: { postMessage: (message) => posted.push(message) } };
  vm.runInNewContext(fs.readFileSync(path.join(__dirname, '../src/Assets/desktop-sip-bridge.js'), 'utf8'), { window, CustomEvent });

  const sip = window.__soltaDorSip;
  sip.init({ extension: '1001', password: 'pw', domain: 'pbx.example.org', proxy: 'edge.example.org', other: 1 });
  sip.call('+54 11 5555');
  sip.answer();
  sip.hangup();
  sip.disconnect();
  sip.setAvailability(false);
  sip.rejectIncoming();

  assert.ok(posted.every((message) => typeof message === 'string'));
  assert.deepStrictEqual(posted.map((message) => JSON.parse(message)), [
    { type: 'sip-init', config: { extension: '1001', password: 'pw', domain: 'pbx.example.org', proxy: 'edge.example.org' } },
    { type: 'sip-call', number: '+54 11 5555' },
    { type: 'sip-answer' },
    { type: 'sip-hangup' },
    { type: 'sip-disconnect' },
    { type: 'sip-availability', available: false },
    { type: 'sip-reject-incoming' }
  ]);

  const seen = [];
  window.addEventListener('soltador-sip', (event) => seen.push(event.detail));
  sip.onEvent({ type: 'incoming', payload: { callerNumber: '2002', callerName: 'Ana' } });
  assert.deepStrictEqual(seen, [{ type: 'incoming', payload: { callerNumber: '2002', callerName: 'Ana' } }]);
});
