// Terminal xterm.js relié à la session SSH par les messages web de WebView2 :
// frappes et taille vers l'application, sortie du shell vers le terminal.
const params = new URLSearchParams(location.search);
const term = new Terminal({
  fontFamily: 'Cascadia Mono, Consolas, monospace',
  fontSize: Number(params.get('fontSize')) || 14,
  scrollback: Number(params.get('scrollback')) || 0,
});
const fit = new FitAddon.FitAddon();
term.loadAddon(fit);
term.open(document.getElementById('terminal'));

const post = message => window.chrome.webview.postMessage(message);
term.onData(data => post({ type: 'input', data }));
term.onResize(({ cols, rows }) => post({ type: 'resize', cols, rows }));
window.chrome.webview.addEventListener('message', e => term.write(e.data));
window.addEventListener('resize', () => fit.fit());

fit.fit();
post({ type: 'resize', cols: term.cols, rows: term.rows });
term.focus();
