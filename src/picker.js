// Stacking's split picker, run in the game's web view by SplitPicker (PickerCalls). A small dialog
// over the page; it answers through window.vuplex.postMessage as PickerAnswer reads it:
// slmod|stacking|shown|<token>, split|<token>|<units>, cancel|<token>, gone|<token>.
// The script is sent again with every open, so the open dialog is found by its element id.
(function () {
  var ID = 'slstacking-picker';
  function post(m) { if (window.vuplex) window.vuplex.postMessage('slmod|stacking|' + m); }
  function find() { return document.getElementById(ID); }
  function close() { var b = find(); if (b) b.parentNode.removeChild(b); }

  function open(token, max, suggested, words) {
    close();
    var box = document.createElement('div'), field = document.createElement('input');
    box.id = ID;
    box.setAttribute('data-token', token);
    box.style.cssText = 'position:fixed;left:50%;top:50%;transform:translate(-50%,-50%);z-index:2147483647;' +
      'background:#222;color:#eee;border:1px solid #888;border-radius:6px;padding:12px;font:14px sans-serif';
    function line(text) { var d = document.createElement('div'); d.textContent = text; d.style.margin = '0 0 8px'; box.appendChild(d); }
    function units() {
      var n = Math.floor(+field.value);
      return field.value = n >= 1 ? Math.min(n, max) : 1;
    }
    function end(word) { if (find() !== box) return; close(); post(word); }
    function button(label, act) {
      var b = document.createElement('button');
      b.textContent = label;
      b.style.margin = '0 4px';
      b.onclick = act;
      box.appendChild(b);
    }
    line(words.title);
    line(String(words.hint).replace('{0}', max));
    field.type = 'number';
    field.min = 1;
    field.max = max;
    field.value = suggested;
    units();
    field.onchange = units;
    field.style.cssText = 'display:block;width:8em;margin:0 0 8px';
    box.appendChild(field);
    button(words.half, function () { field.value = suggested; units(); });
    button(words.max, function () { field.value = max; });
    button(words.cancel, function () { end('cancel|' + token); });
    button(words.split, function () { end('split|' + token + '|' + units()); });
    document.addEventListener('keydown', function key(e) {
      if (find() !== box) return document.removeEventListener('keydown', key, true);
      if (e.key === 'Escape') end('cancel|' + token);
      else if (e.key === 'Enter') end('split|' + token + '|' + units());
    }, true);
    document.body.appendChild(box);
    field.focus();
    requestAnimationFrame(function () { if (find() === box) post('shown|' + token); });
  }

  window.__slstacking = {
    open: open,
    close: close,
    check: function (token) {
      var b = find();
      post((b && b.getAttribute('data-token') === String(token) ? 'shown|' : 'gone|') + token);
    }
  };
})();
