/*
 * Holds the guest web page as one constant HTML string with inline styles and script. The script
 * joins by posting the code and name as JSON to /join, and keeps the returned key in localStorage
 * under zkey. It then sends that key as the X-Key header on every request. After joining, it polls
 * /state every 1.5 seconds and sends text to /say. A chosen file goes as raw bytes to /file, with
 * its name in the query. A 403 from /state drops the stored key and shows the join form again with
 * the server's text. A failed request shows a notice and retries after 5 seconds.
 */
namespace SymposiumAI;

/// <summary>The page guests open: it asks for the code and a name, then follows the main room (polling /state),
/// and lets the guest write and send a file. The device's key stays in the browser until the host forgets it.</summary>
static class SharePage
{
    /// <summary>
    /// In the script, since is the cursor sent as ?since= and replaced by the reply's next. When
    /// the reply's at differs from the last one seen, the log is cleared, since is set to 0 and the
    /// page polls again at once to reload everything. Each message's kind becomes a CSS class. Sys
    /// messages get no speaker line. Text goes in as plain text after plain() turns image and file
    /// links into a label, so "![chart](c.png)" shows as "🖼 chart".
    /// </summary>
    public const string Html = """
<!doctype html>
<html><head><meta charset="utf-8"><meta name="viewport" content="width=device-width,initial-scale=1">
<title>ZenrilioAI</title>
<style>
body{font:16px -apple-system,system-ui,sans-serif;max-width:42em;margin:0 auto;padding:1em;background:#f6f5fb;color:#222}
.m{margin:.5em 0;padding:.6em .9em;border-radius:1em;background:#fff;white-space:pre-wrap;overflow-wrap:anywhere}
.m b{display:block;font-size:.8em;color:#666}.Human{background:#e9e4ff}.Sys{background:none;color:#777;text-align:center;font-size:.9em}
input,textarea,button{font:inherit;padding:.5em;margin:.2em 0;box-sizing:border-box}
#say{display:flex;gap:.4em;align-items:center;position:sticky;bottom:0;background:#f6f5fb;padding:.5em 0}#say textarea{flex:1}
#w{color:#777;font-size:.9em;min-height:1.3em}.e{color:#b00}
</style></head><body>
<form id="join"><h2>Join the discussion</h2><p>Type the code shown on the host's screen, and your name.</p>
<input id="code" inputmode="numeric" autocomplete="off" placeholder="Code" required><br>
<input id="name" maxlength="40" placeholder="Your name" required><br><button>Join</button><p id="jerr" class="e"></p></form>
<div id="room" hidden><div id="log"></div><div id="w"></div>
<form id="say"><textarea id="text" rows="2" placeholder="Write to everyone"></textarea><button>Send</button>
<label title="Send a file">📎<input id="file" type="file" hidden></label></form><p id="err" class="e"></p></div>
<script>
const $ = id => document.getElementById(id);
let key = localStorage.zkey, since = 0, at = null, timer;
const api = (path, body, type) => fetch(path, { method: body === undefined ? 'GET' : 'POST', body,
  headers: { 'X-Key': key || '', 'Content-Type': type || 'text/plain;charset=utf-8' } });
const plain = t => t.replace(/!\[([^\]]*)\]\([^)]*\)/g, '🖼 $1').replace(/\[📎 ([^\]]*)\]\([^)]*\)/g, '📎 $1');
function show(on) { $('join').hidden = on; $('room').hidden = !on; if (on) poll(); }
async function poll() {
  clearTimeout(timer);
  let s;
  try {
    const r = await api('/state?since=' + since);
    if (r.status == 403) { localStorage.removeItem('zkey'); key = null; $('jerr').textContent = await r.text(); return show(false); }
    s = await r.json();
  } catch (e) { $('w').textContent = 'The host stopped sharing, or this device left the network.'; timer = setTimeout(poll, 5000); return; }
  if (s.at !== at) { at = s.at; since = 0; $('log').textContent = ''; return poll(); }
  for (const m of s.messages) {
    const d = document.createElement('div'), b = document.createElement('b');
    d.className = 'm ' + m.kind; b.textContent = m.who;
    if (m.kind != 'Sys') d.append(b);
    d.append(plain(m.text));
    $('log').append(d);
  }
  if (s.messages.length) scrollTo(0, document.body.scrollHeight);
  since = s.next;
  $('w').textContent = s.writing ? s.writing + ' is writing…' : '';
  timer = setTimeout(poll, 1500);
}
$('join').onsubmit = async e => {
  e.preventDefault();
  const r = await api('/join', JSON.stringify({ code: $('code').value, name: $('name').value }), 'application/json');
  if (!r.ok) return $('jerr').textContent = await r.text();
  key = localStorage.zkey = (await r.json()).key;
  $('jerr').textContent = '';
  show(true);
};
$('say').onsubmit = async e => {
  e.preventDefault();
  const r = await api('/say', $('text').value);
  $('err').textContent = r.ok ? '' : await r.text();
  if (r.ok) $('text').value = '';
};
$('file').onchange = async () => {
  const f = $('file').files[0];
  if (!f) return;
  const r = await api('/file?name=' + encodeURIComponent(f.name), f, 'application/octet-stream');
  $('err').textContent = r.ok ? f.name + ' went to the host, who decides whether to add it.' : await r.text();
  $('file').value = '';
};
if (key) show(true);
</script></body></html>
""";
}
