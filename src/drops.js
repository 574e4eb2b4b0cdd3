// Stacking's drop watch, run in the game's web view by DropWatch. Posts slmod|stacking|ready when
// it first arrives on a page (a new page has no picker) and slmod|stacking|onto|<itemId>|<targetId>
// when a stack is dropped onto another item. The game's page is not known here: an item's id is
// read from the data-item-id attribute of the dragged element and of the one it is dropped on.
(function () {
  if (window.__slstackingDrops) return;
  window.__slstackingDrops = true;
  var dragged = null, pressed = null;
  function post(m) { if (window.vuplex) window.vuplex.postMessage('slmod|stacking|' + m); }
  function id(el) {
    while (el && el.getAttribute && !el.getAttribute('data-item-id')) el = el.parentNode;
    return el && el.getAttribute ? el.getAttribute('data-item-id') : null;
  }
  function onto(item, target) { if (item && target && item !== target) post('onto|' + item + '|' + target); }
  function on(type, f) { document.addEventListener(type, f, true); }
  on('dragstart', function (e) { dragged = id(e.target); });
  on('drop', function (e) { onto(dragged, id(e.target)); dragged = null; });
  on('dragend', function () { dragged = null; });
  on('pointerdown', function (e) { pressed = id(e.target); });
  on('pointercancel', function () { pressed = null; });
  on('pointerup', function (e) {
    onto(pressed, id(document.elementFromPoint(e.clientX, e.clientY)));
    pressed = null;
  });
  post('ready');
})();
