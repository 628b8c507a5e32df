// Injected by SipBridgeService into every page of the agent window: window.__soltaDorSip lets the
// page drive the native softphone, and SipBridgeService hands its events back through onEvent.
(function () {
  function post(message) {
    window.chrome.webview.postMessage(JSON.stringify(message));
  }

  window.__soltaDorSip = {
    init: function (config) {
      post({
        type: 'sip-init',
        config: { extension: config.extension, password: config.password, domain: config.domain, proxy: config.proxy }
      });
    },
    call: function (number) { post({ type: 'sip-call', number: number }); },
    answer: function () { post({ type: 'sip-answer' }); },
    hangup: function () { post({ type: 'sip-hangup' }); },
    disconnect: function () { post({ type: 'sip-disconnect' }); },
    setAvailability: function (available) { post({ type: 'sip-availability', available: available }); },
    rejectIncoming: function () { post({ type: 'sip-reject-incoming' }); },
    // event is { type, payload }: registered, incoming, connected, ended, failed...
    onEvent: function (event) {
      window.dispatchEvent(new CustomEvent('soltador-sip', { detail: event }));
    }
  };
})();
