// The web console. Every job is a POST of a JSON body to the path in the table below, with the
// access key in the X-jp header and the licence code kept on this page in the X-Id header; the
// session cookie travels by itself. Each reply is shown as it comes.
(function () {
  'use strict';
  function cookie(name) {
    var m = document.cookie.match('(?:^|; )' + name + '=([^;]*)');
    return m ? decodeURIComponent(m[1]) : '';
  }
  var query = new URLSearchParams(location.search);
  var keyBox = document.getElementById('key'), licenceBox = document.getElementById('licence');
  // The key comes from the cookie the /Jw redirect sets, or from a mobile invite link.
  if (query.get('Px')) document.cookie = 'JY=' + encodeURIComponent(query.get('Px')) + '; path=/; SameSite=Strict';
  keyBox.value = query.get('Px') || cookie('JY');
  licenceBox.value = localStorage.getItem('licence') || '';
  document.getElementById('keep').onclick = function () { localStorage.setItem('licence', licenceBox.value.trim()); };

  function post(path, body) {
    var headers = { 'Content-Type': 'application/json', 'X-jp': keyBox.value.trim() };
    if (licenceBox.value.trim()) headers['X-Id'] = licenceBox.value.trim();
    return fetch(path, { method: 'POST', headers: headers, body: JSON.stringify(body), credentials: 'same-origin' });
  }

  // A {fileName, content} reply gets a download link: Base64 content is decoded, other text is
  // saved as it is.
  function download(name, content) {
    var blob;
    if (/^[A-Za-z0-9+\/]+={0,2}$/.test(content)) {
      var raw = atob(content), bytes = new Uint8Array(raw.length);
      for (var i = 0; i < raw.length; i++) bytes[i] = raw.charCodeAt(i);
      blob = new Blob([bytes]);
    } else blob = new Blob([content]);
    var a = document.createElement('a');
    a.href = URL.createObjectURL(blob); a.download = name; a.textContent = 'Download ' + name;
    return a;
  }

  function show(out, res) {
    out.textContent = 'HTTP ' + res.status + '\n';
    if ((res.headers.get('Content-Type') || '').indexOf('image/') === 0)
      return res.blob().then(function (b) { var img = new Image(); img.src = URL.createObjectURL(b); out.appendChild(img); });
    return res.text().then(function (text) {
      var data = null;
      try { data = JSON.parse(text); } catch (e) { }
      out.appendChild(document.createTextNode(data === null ? text : JSON.stringify(data, null, 2)));
      if (data && typeof data.fileName === 'string' && typeof data.content === 'string') out.appendChild(download(data.fileName, data.content));
    });
  }

  function readFile(file, kind) {
    return new Promise(function (done, fail) {
      var r = new FileReader();
      r.onerror = fail;
      r.onload = function () { done(kind === 'f' ? r.result.slice(r.result.indexOf(',') + 1) : r.result); };
      if (kind === 'ft') r.readAsText(file); else r.readAsDataURL(file);
    });
  }

  // A field is "key|label|type|extra". Types: text (none), p password, n number, a comma list,
  // c check box (sends extra, or true, when ticked), b yes/no, o choice of extra ("value=label,..."),
  // f file as Base64, ft file as text, fu file as a data URL. Empty fields are left out.
  function input(spec) {
    var p = spec.split('|'), type = p[2] || '', el;
    if (type === 'o' || type === 'b') {
      el = document.createElement('select');
      (type === 'b' ? '=,true=yes,false=no' : p[3]).split(',').forEach(function (o) {
        var v = o.split('='), opt = document.createElement('option');
        opt.value = v[0]; opt.textContent = v.length > 1 ? v[1] : v[0]; el.appendChild(opt);
      });
    } else {
      el = document.createElement('input');
      el.type = type === 'p' ? 'password' : type === 'c' ? 'checkbox' : type.charAt(0) === 'f' ? 'file' : 'text';
    }
    el.name = p[0];
    var label = document.createElement('label');
    label.appendChild(document.createTextNode(p[1] + ' '));
    label.appendChild(el);
    var value = function () {
      if (type === 'c') return el.checked ? (p[3] || true) : undefined;
      if (type.charAt(0) === 'f') return el.files.length ? readFile(el.files[0], type) : undefined;
      if (el.value === '') return undefined;
      if (type === 'b') return el.value === 'true';
      if (type === 'n') return Number(el.value);
      if (type === 'a') return el.value.split(',').map(function (s) { return s.trim(); }).filter(Boolean);
      return el.value;
    };
    return { key: p[0], label: label, value: value, el: el };
  }

  function form(parent, title, path, specs) {
    var f = document.createElement('form'), h = document.createElement('h3'), out = document.createElement('pre');
    h.textContent = title; f.appendChild(h);
    var fields = specs.map(input);
    fields.forEach(function (x) { f.appendChild(x.label); f.appendChild(document.createElement('br')); });
    var go = document.createElement('button'); go.textContent = 'Send'; f.appendChild(go);
    f.appendChild(out);
    f.onsubmit = function (e) {
      e.preventDefault();
      var body = {};
      Promise.all(fields.map(function (x) { return Promise.resolve(x.value()).then(function (v) { if (v !== undefined) body[x.key] = v; }); }))
        .then(function () { out.textContent = 'Sending...'; return post(path, body); })
        .then(function (res) { return show(out, res); })
        .catch(function (err) { out.textContent = String(err); });
    };
    parent.appendChild(f);
    return { form: f, fields: fields };
  }

  var cam = 'id|Camera id', list = 'list|List|o|ak,aL', rec = 'recordId|Record id', old = 'oldPlate|Old plate', tok = 'version|Edit token (from "Prepare an edit")';
  var zone = ['hP|Parking id', 'ho|Folder', 'GO|Folder name', 'dn|Location'];
  var period = ['capturePeriodSeconds|Capture period', 'capturePeriodUnit|Capture period unit|o|=,week,hour'];
  var capacity = ['confirmOverCapacity|Over capacity|b', 'capacityToken|Capacity token'];
  var folder = ['gb|Folder key', 'GO|Folder name'];
  var mail = ['Et|E-mail address', 'Ez|Challenge token', 'Do|Code'];
  var jobs = [
    ['Accounts', [
      ['First administrator set-up', '/api/jV', ['aA|Password|p', 'Ey|Password again|p', 'kG|Without an e-mail address|c'].concat(mail)],
      ['Session', '/api/Hn', []],
      ['Sign in', '/api/HO', ['cU|User name', 'aA|Password|p', 'Ho|Remember me on this computer|c']],
      ['Sign out', '/api/Hp', []],
      ['Licence activation', '/api/jx', ['Do|Licence code']],
      ['Users', '/api/KD/tL', []],
      ['Create or update a user', '/api/KD/Gv', ['cU|User name', 'aA|Password (empty keeps it)|p', 'DH|Enabled|o|true,false', 'tl|Role',
        'tM|Permissions, comma-separated (KL, Ml, Kk, jz, dg, aY, KM)|a']],
      ['Delete a user', '/api/KD/Gw', ['cU|User name', 'aC|Confirm|c|Cz']],
      ['Restore a user', '/api/KD/Gx', ['cU|User name', 'aC|Confirm|c|Cz']],
      ['Disable a device', '/api/KD/Gz', ['id|Device id']],
      ['Mobile invite links', '/api/KD/Gy', ['cU|User name', 'tN|Device label']],
      ['Redeem an invite', '/api/jW', ['GM|Invite']]]],
    ['Recovery and e-mail', [
      ['Recovery status', '/api/js/Eq', []],
      ['Outgoing mail settings', '/api/js/ER', ['ES|Save these settings|c|Cz', 'oL|Mail server', 'oM|Port (465, 587 or 2525)', 'ol|Sender address', 'cU|User name', 'aA|Password|p']],
      ['Send a code', '/api/js/Eu', ['Et|E-mail address', 'EU|Purpose|o|ET=first set-up,EW=password reset,DW=recovery address', 'Dw|Licence code']],
      ['Reset the administrator password', '/api/js/EY', mail.concat(['aA|New password|p', 'Ey|New password again|p'])],
      ['Set the recovery address', '/api/js/ea', mail],
      ['Register an e-mail address: send a code', '/api/eF/eE', ['Et|E-mail address']],
      ['Register an e-mail address: finish', '/api/jR', mail.concat(['aA|New administrator password|p', 'Ey|Password again|p', 'aC|Replace the accounts|c'])]]],
    ['Cameras', [
      ['Settings and cameras', '/api/tn', []],
      ['Add or edit a camera', '/api/GQ', ['id|Camera id (empty adds one)', 'name|Name', 'Dt|Location', 'ip|IP address', 'httpPort|HTTP port', 'sdkPort|SDK port', 'cU|User name',
        'aA|Password (empty keeps it)|p', 'Bo|Vendor|o|=unchanged,ct,eg', 'cS|Reader|o|cT,cs', 'ib|Phone field|o|cT,EI,Ei,EJ,Ej,EK,Ek,El']],
      ['Test a connection', '/api/KE', ['id|Camera id (keeps its password)', 'ip|IP address', 'httpPort|HTTP port', 'sdkPort|SDK port', 'cU|User name', 'aA|Password|p',
        'Bo|Vendor|o|=unchanged,ct,eg', 'cS|Reader|o|cT,cs']],
      ['Remove a camera', '/api/Gq', [cam]],
      ['Vehicle lists', '/api/Kj', [cam]],
      ['Local backup view', '/api/KK', [cam]],
      ['Live preview', '/api/Kl', [cam]],
      ['Register a vehicle', '/api/dT', [cam, 'plate|Plate', 'name|Owner name', 'DT|Phone', list, 'bs|Start', 'bT|End', 'dO|Licence version', 'aC|Confirm|c|Cz',
        'deviceId|Device id', 'sample|Sample'].concat(zone, period, capacity)],
      ['Prepare an edit', '/api/Ka', [cam, list, rec, 'plate|Plate']],
      ['Edit a vehicle', '/api/dw', [cam, list, rec, old, tok, 'plate|Plate', 'name|Owner name', 'DT|Phone', 'bs|Start', 'bT|End'].concat(zone, period, capacity)],
      ['Delete a vehicle', '/api/dX', [cam, list, rec, old, tok, 'aC|Confirm|c|Cz']],
      ['Move to the other list', '/api/KB', [cam, list, rec, old, tok, 'aC|Confirm|c|Cz']],
      ['Change the owner registration', '/api/Ki', [cam, list, rec, old, tok, 'aC|Confirm|c|Cz', 'sample|Sample', 'name|Current name', 'phone|Current phone',
        'ownerName|New owner name', 'ownerPhone|New phone', 'plate|Plate', 'currency|Currency'].concat(zone, period)],
      ['Plate on other cameras', '/api/KH', [cam, 'plate|Plate', 'dR|Confirm|c|Cz', 'ds|Token', 'deviceId|Device id', 'sample|Sample'].concat(zone, period)],
      ['Sync: start', '/api/jY/start', []],
      ['Sync: read a camera', '/api/jY/read', ['cameraId|Camera id']],
      ['Sync: finish', '/api/jY/finish', []]]],
    ['Records and history', [
      ['Record search', '/api/av', [cam, 'bs|From', 'bT|To', 'bw|Source|o|=,BI,Bs', 'plate|Plate', 'K|Offset', 'bY|Search id', 'BL|Search again|c|true']],
      ['Month calendar of a plate', '/api/aW', [cam, 'e|Month (yyyy-MM)', 'plate|Plate', 'BL|Start again|c|true', 'BM|Job id', 'Bm|Cancel job id']],
      ['History', '/api/jy', ['Dv|Action|o|=all,gn,CP,Cp,CQ,Cq,GS,ga,Df,dH,go,GZ,gA', 'bs|From', 'bT|To', 'K|Offset', 'gq|Page size|o|=,50,100,gn', 'plate|Plate', 'Dt|Location']],
      ['Receipt report', '/api/jZ', ['E|Period|o|e=month,G=year,H=dates', 'e|Month (yyyy-MM)', 'G|Year', 'h|From (yyyy-MM-dd)', 'i|To (yyyy-MM-dd)', 'K|Offset']],
      ['Events and payments of a parking id', '/api/KI', folder.concat(['id|Parking id', 'IA|Mode|o|=,Ia,IB,Ib', 'Ic|Full list|c|Cz', 'K|Offset'])],
      ['Location folders', '/api/Hr/list', []],
      ['Create a folder', '/api/Hr/HS', ['name|Name']],
      ['Rename a folder', '/api/Hr/Ht', folder.concat(['name|New name'])],
      ['Delete a folder', '/api/Hr/dN', folder.concat(['aC|Confirm|c|Cz'])],
      ['Add a parking-id range', '/api/KG', folder.concat(['bs|First', 'bT|Last', 'hy|Prefix', 'hZ|Suffix'])],
      ['Parking capacity: save', '/api/tk/save', ['cameraId|Camera id', 'enabled|Enabled|b', 'allowOverCapacity|Allow over capacity|b', 'limit|Limit|n']],
      ['Parking capacity: check', '/api/tk/check', ['cameraId|Camera id', 'plate|Plate', 'recordId|Record id']]]],
    ['Backups', [
      ['Backup status', '/api/jk/cL', []],
      ['Back up a camera', '/api/jk/cn', ['cameraId|Camera id']],
      ['Automatic backups', '/api/jk/co', ['Co|Automatic|o|true,false']],
      ['Stored backup of a camera', '/api/jk/cQ', ['Cw|Camera id']],
      ['Read a protected backup file', '/api/jk/cM', ['cm|Backup file|f']],
      ['Restore plan', '/api/jk/cq', ['cameraId|Camera id', 'ad|Backup file|ft', 'Cw|Or the stored backup of camera', 'mergeMode|Update existing records|o|false,true']],
      ['Confirm a restore', '/api/jk/cR', ['operationId|Plan id', 'confirmed|Confirm|c|true']],
      ['Drop a restore plan', '/api/jk/cl', ['operationId|Plan id']],
      ['Backup list', '/api/jk/cj', []],
      ['Restore an application archive', '/api/jk/cK', ['ad|Archive file|ft', 'aA|Archive password|p', 'aC|Confirm|c|ac']],
      ['Reset the application', '/api/jk/ck', ['Kx|Mode|o|Ky=reset,KZ=reset after an encrypted backup', 'aA|Backup password|p', 'aC|Confirm|c|KY']]]],
    ['Spreadsheets', [
      ['Export a workbook', '/api/jk/cJ/lm', ['DR|Camera id (empty for all)']],
      ['Import: preview', '/api/jk/cJ/ln', ['cm|Workbook|f', 'DR|Camera id']],
      ['Import: apply', '/api/jk/cJ/lo', ['token|Plan id', 'aC|Confirm|c|ac']],
      ['Check plan', '/api/jk/cJ/lr', ['DR|Camera id (empty for all)']],
      ['Write to the cameras', '/api/jk/cJ/eE', ['token|Plan id', 'aC|Confirm|c|ls']],
      ['Camera write job status', '/api/jk/cJ/lu', ['id|Job id (empty for the latest)']]]],
    ['Cloud', [
      ['Cloud status', '/api/Kc/De', []],
      ['Online users', '/api/Kc/DF', ['Df|User names, comma-separated|a']],
      ['Connect or disconnect', '/api/Kc/DG', ['DH|Connected|o|true,false']]]],
    ['Updates, branding and licence validity', [
      ['Update mode', '/api/Ke', ['Co|Automatic updates|o|true,false']],
      ['Update state', '/api/Kd/Ln', []],
      ['Check for updates', '/api/Kd/LO', []],
      ['Update command Lo', '/api/Kd/Lo', []],
      ['Install the update', '/api/Kd/LP', ['aC|Confirm|c|Cz']],
      ['Branding', '/api/Gt', ['name|Name', 'LS|Address', 'DT|Phone', 'Go|Logo (PNG)|fu', 'LR|Show the original logo|b']],
      ['Licence validity defaults', '/api/GR', ['DH|Enabled|o|true,false', 'Lw|Expiry date (yyyy-MM-dd)']]]],
    ['Program', [
      ['Shut down', '/api/jS', ['process|Process id (see Status)']]]]
  ];

  var root = document.getElementById('forms'), made = {};
  jobs.forEach(function (section) {
    var h = document.createElement('h2');
    h.textContent = section[0]; root.appendChild(h);
    section[1].forEach(function (job) { made[job[1]] = form(root, job[0], job[1], job[2]); });
  });

  document.getElementById('status').onclick = function () {
    var out = document.getElementById('status-reply');
    fetch('/api/jj').then(function (res) { return show(out, res); }).catch(function (err) { out.textContent = String(err); });
  };

  // A mobile invite link (/?Px=key&Ue=invite) redeems its invite at once.
  if (query.get('Ue')) {
    var redeem = made['/api/jW'];
    redeem.fields[0].el.value = query.get('Ue');
    redeem.form.requestSubmit();
  }

  // The page the desktop window opened tells it that it is open and, once, that it closed.
  var desktop = cookie('Jy'), page = Math.random().toString(36).slice(2);
  function presence(type) {
    if (desktop) fetch('/api/jl', { method: 'POST', body: JSON.stringify({ Dv: type, token: desktop, jO: page }), keepalive: true });
  }
  presence('jN');
  addEventListener('pagehide', function () { presence('jn'); });
})();
