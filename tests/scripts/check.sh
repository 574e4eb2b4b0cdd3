#!/bin/sh
# Loads src/picker.js and src/drops.js into a plain page in headless Chromium with a recording
# window.vuplex.postMessage, drives them the way the plug-in does and checks what they post.
# Exits non-zero and prints each failure when a script posts something else.
src=$(cd "$(dirname "$0")/../../src" && pwd)
tmp=$(mktemp -d); trap 'rm -rf "$tmp"' EXIT
{ echo '<body><div data-item-id="101" style="height:40px"><span>x</span></div><div data-item-id="202" style="height:40px"></div>'
  echo '<script type="text/plain" id="picker">'; cat "$src/picker.js"; echo '</script>'
  echo '<script type="text/plain" id="drops">'; cat "$src/drops.js"; echo '</script><pre id="out"></pre><script>'
  cat <<'JS'
var got = [], out = document.getElementById('out');
window.vuplex = { postMessage: function (m) { got.push(m); } };
function run(id, call) { (0, eval)((id ? document.getElementById(id).textContent + ';' : '') + call); }
// Headless frames do not keep pace with virtual time, so a frame here is a 16 ms timer.
window.requestAnimationFrame = function (f) { return setTimeout(f, 16); };
function frame() { return new Promise(function (r) { setTimeout(r, 50); }); }
function expect(what, want) {
  var s = got.join(' ');
  got = [];
  if (s !== want) out.textContent += 'FAIL ' + what + ': posted "' + s + '", expected "' + want + '"\n';
}
function box() { return document.getElementById('slstacking-picker'); }
function click(i) { box().querySelectorAll('button')[i].click(); }
var W = '{"title":"Split stack","hint":"How many: 1 to {0}","half":"Half","max":"Max","cancel":"Cancel","split":"Split"}';
(async function () {
  try {
    run('picker', 'window.__slstacking.open(7,10,4,' + W + ')');
    await frame();
    expect('open', 'slmod|stacking|shown|7');
    if (!/Split stack.*How many: 1 to 10/.test(box().textContent)) expect('words', box().textContent);
    if (box().querySelector('input').value !== '4') expect('suggested', box().querySelector('input').value);
    run(null, 'window.__slstacking?window.__slstacking.check(7):0'); expect('check open', 'slmod|stacking|shown|7');
    run(null, 'window.__slstacking.check(6)'); expect('check other', 'slmod|stacking|gone|6');
    box().querySelector('input').value = '9'; click(0); click(3); expect('half, split', 'slmod|stacking|split|7|4');
    run(null, 'window.__slstacking.check(7)'); expect('check after split', 'slmod|stacking|gone|7');
    run('picker', 'window.__slstacking.open(8,3,9,' + W + ')'); await frame(); expect('open 8', 'slmod|stacking|shown|8');
    box().querySelector('input').value = '-2'; click(3); expect('split below 1', 'slmod|stacking|split|8|1');
    run('picker', 'window.__slstacking.open(9,3,2,' + W + ')'); await frame(); got = [];
    box().querySelector('input').value = '50'; click(3); expect('split above max', 'slmod|stacking|split|9|3');
    run('picker', 'window.__slstacking.open(10,6,2,' + W + ')'); await frame(); got = [];
    click(1); click(3); expect('max, split', 'slmod|stacking|split|10|6');
    run('picker', 'window.__slstacking.open(11,6,2,' + W + ')'); await frame(); got = [];
    click(2); expect('cancel', 'slmod|stacking|cancel|11');
    run('picker', 'window.__slstacking.open(12,6,2,' + W + ')'); await frame(); got = [];
    document.body.dispatchEvent(new KeyboardEvent('keydown', { key: 'Escape', bubbles: true }));
    expect('escape', 'slmod|stacking|cancel|12');
    run('picker', 'window.__slstacking.open(13,6,2,' + W + ')'); await frame(); got = [];
    run(null, 'window.__slstacking&&window.__slstacking.close()'); await frame();
    expect('close', '');
    if (box()) expect('close removes', 'a dialog left');
    run(null, 'window.__slstacking.check(13)'); expect('check after close', 'slmod|stacking|gone|13');

    run('drops', ''); expect('drops arrives', 'slmod|stacking|ready');
    run('drops', ''); run(null, "window.__slstackingDrops||window.vuplex&&window.vuplex.postMessage('slmod|stacking|drops')");
    expect('drops again, probe', '');
    var a = document.querySelector('[data-item-id="101"]'), b = document.querySelector('[data-item-id="202"]'), r = a.getBoundingClientRect();
    a.firstChild.dispatchEvent(new DragEvent('dragstart', { bubbles: true }));
    b.dispatchEvent(new DragEvent('drop', { bubbles: true })); expect('drag a onto b', 'slmod|stacking|onto|101|202');
    b.dispatchEvent(new PointerEvent('pointerdown', { bubbles: true }));
    b.dispatchEvent(new PointerEvent('pointerup', { bubbles: true, clientX: r.left + 5, clientY: r.top + 5 }));
    expect('pointer b onto a', 'slmod|stacking|onto|202|101');
    a.dispatchEvent(new PointerEvent('pointerdown', { bubbles: true }));
    a.dispatchEvent(new PointerEvent('pointerup', { bubbles: true, clientX: r.left + 5, clientY: r.top + 5 }));
    expect('pointer a onto itself', '');
  } catch (e) { out.textContent += 'FAIL ' + e + '\n'; }
  out.textContent += 'DONE\n';
})();
JS
  echo '</script></body>'; } > "$tmp/page.html"
chromium --headless --no-sandbox --disable-gpu --disable-quic --no-first-run --disable-background-networking \
  --disable-component-update --disable-sync --user-data-dir="$tmp/profile" --virtual-time-budget=5000 \
  --dump-dom "file://$tmp/page.html" 2>/dev/null | tr '\n' '\r' | sed 's/.*<pre id="out">//; s/<\/pre>.*//' | tr '\r' '\n' > "$tmp/out"
grep FAIL "$tmp/out" && exit 1
grep -q DONE "$tmp/out" || { echo "FAIL the page did not finish"; exit 1; }
echo "page scripts: all checks passed"
