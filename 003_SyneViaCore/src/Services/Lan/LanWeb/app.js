'use strict';
// Cliente del navegador: sesión por cookie, token CSRF en X-Iris-CSRF para cada POST.
const $ = id => document.getElementById(id);
let csrf = '', cwd = '', inTrash = false;

async function api(url, body) {
  const init = { headers: {} };
  if (body !== undefined) {
    init.method = 'POST';
    init.headers['X-Iris-CSRF'] = csrf;
    if (body instanceof FormData) init.body = body;
    else { init.headers['Content-Type'] = 'application/json'; init.body = JSON.stringify(body); }
  }
  const res = await fetch(url, init);
  const data = await res.json().catch(() => ({}));
  if (res.status === 401 && url !== '/api/login') show(null);
  if (!res.ok) throw new Error(data.error || 'Error ' + res.status);
  return data;
}

// Envuelve un manejador: los errores se muestran como aviso.
const run = fn => async e => {
  if (e && e.type === 'submit') e.preventDefault();
  try { await fn(e); } catch (err) { toast(err.message); }
};

function el(tag, text, onclick) {
  const e = document.createElement(tag);
  if (text != null) e.textContent = text;
  if (onclick) e.onclick = run(onclick);
  return e;
}

function size(n) {
  const units = ['B', 'KB', 'MB', 'GB', 'TB'];
  let i = 0;
  while (n >= 1024 && i < units.length - 1) { n /= 1024; i++; }
  return (i ? n.toFixed(1) : n) + ' ' + units[i];
}

const date = t => new Date(t).toLocaleString();

// Muestra un resultado como lista de líneas sobre la carpeta.
function lines(title, rows) {
  const info = $('info'), head = el('li');
  head.append(el('b', title), el('button', 'Cerrar', () => { info.textContent = ''; }));
  info.textContent = '';
  info.append(head, ...rows.filter(Boolean).map(r => el('li', r)));
}

function show(me) {
  const user = me && me.user;
  csrf = me ? me.csrfToken : '';
  if (!user) { cwd = ''; inTrash = false; }
  $('who').textContent = user ? user.displayName || user.username : '';
  $('out').hidden = !user;
  $('login').hidden = !!user;
  $('signup').hidden = true;
  $('face').hidden = !(user && user.hasAvatar);
  if (user && user.hasAvatar) $('face').src = '/api/avatar';
  $('users').hidden = $('req').hidden = !(user && user.role === 'admin');
  $('change').hidden = !(user && user.mustChangePassword);
  $('app').hidden = !user || user.mustChangePassword;
  if (user && !user.mustChangePassword) load().catch(err => toast(err.message));
}

async function load() {
  const list = $('list'), crumbs = $('crumbs');
  list.textContent = crumbs.textContent = $('info').textContent = '';
  $('trash').textContent = inTrash ? 'Volver a archivos' : 'Papelera';
  $('mkdir').hidden = $('upload').parentNode.hidden = inTrash;
  $('empty').hidden = !inTrash;
  if (inTrash) {
    const data = await api('/api/trash');
    crumbs.append('Papelera');
    for (const item of data.items) {
      const li = el('li');
      li.append(el('span', (item.isDirectory ? '📁 ' : '📄 ') + item.originalPath),
        el('span', item.isDirectory ? '' : size(item.size)),
        el('button', 'Restaurar', () => post('/api/trash/restore', { id: item.id })),
        el('button', 'Eliminar', () => confirm('¿Eliminar para siempre?') && post('/api/trash/purge', { id: item.id })));
      list.append(li);
    }
    if (!data.items.length) list.append(el('li', 'La papelera está vacía.'));
    return;
  }
  const data = await api('/api/files?take=200&path=' + encodeURIComponent(cwd));
  cwd = data.currentPath || '';
  data.breadcrumbs.forEach((c, i) => crumbs.append(i ? ' / ' : '', el('button', c.name, () => go(c.path))));
  for (const item of data.items) {
    let name;
    if (item.isDirectory) {
      name = el('button', '📁 ' + item.name, () => go(item.path));
      name.className = 'link';
    } else {
      name = el('a', '📄 ' + item.name);
      name.href = '/api/download?path=' + encodeURIComponent(item.path);
      name.download = item.name;
      if (item.hasThumbnail) {
        const img = el('img');
        img.src = '/api/thumbnail?path=' + encodeURIComponent(item.path);
        img.height = 32;
        img.onerror = () => img.remove();
        name.prepend(img);
      }
    }
    const li = el('li');
    li.append(name, el('span', item.isDirectory ? '' : size(item.size)));
    if (/^(image|video|audio)\//.test(item.mime)) {
      const view = el('a', 'Ver');
      view.href = name.href + '&inline=1';
      view.target = '_blank';
      li.append(view);
    }
    li.append(el('button', 'Renombrar', () => {
      const newName = prompt('Nuevo nombre', item.name);
      return newName && post('/api/rename', { path: item.path, newName });
    }), el('button', 'Mover', () => {
      const destination = prompt('Carpeta de destino (vacío: Inicio)', cwd);
      return destination != null && post('/api/move', { path: item.path, destination });
    }), el('button', 'Detalles', () => details(item.path)),
      el('button', 'A la papelera', () => post('/api/trash', { path: item.path })));
    list.append(li);
  }
  if (!data.items.length) list.append(el('li', 'Esta carpeta está vacía.'));
  if (data.hasMore) list.append(el('li', 'Se muestran 200 de ' + data.totalCount + ' elementos.'));
}

async function details(path) {
  const d = await api('/api/details?path=' + encodeURIComponent(path)), it = d.item, o = d.origin;
  lines('Detalles: ' + it.name, [
    it.isDirectory ? 'Carpeta' : 'Tamaño: ' + size(it.size) + ' · ' + it.mime,
    'Modificado: ' + date(it.modifiedAt),
    d.addedAt && 'Añadido: ' + date(d.addedAt),
    o && 'Origen: ' + [o.app || o.source, o.device, o.originalPath, o.address].filter(Boolean).join(' · '),
    it.sha256 && 'SHA-256: ' + it.sha256,
    d.latitude != null && 'Ubicación: ' + d.latitude + ', ' + d.longitude,
    ...d.sections.flatMap(s => s.entries.map(e => e.label + ': ' + e.value))]);
}

function go(path) { cwd = path; return load(); }
async function post(url, body) { await api(url, body); await load(); }

$('login').onsubmit = run(async () => {
  show(await api('/api/login', { username: $('user').value, password: $('pass').value }));
  $('pass').value = '';
});

const swap = () => { $('login').hidden = !$('login').hidden; $('signup').hidden = !$('signup').hidden; };
$('join').onclick = $('back').onclick = swap;

$('signup').onsubmit = run(async () => {
  const data = await api('/api/registro', { username: $('su').value, firstName: $('sf').value, lastName: $('sl').value,
    email: $('se').value, password: $('sp').value, acceptTerms: $('st').checked });
  toast(data.message);
  $('sc').focus();
});

$('resend').onclick = run(async () => toast((await api('/api/registro/reenviar', { email: $('se').value })).message));

$('verify').onclick = run(async () => {
  toast((await api('/api/registro/confirmar', { email: $('se').value, code: $('sc').value })).message);
  $('signup').reset();
  swap();
});

$('change').onsubmit = run(async () => {
  await api('/api/password', { currentPassword: $('old').value, newPassword: $('new').value });
  $('old').value = $('new').value = '';
  toast('Contraseña cambiada. Vuelve a iniciar sesión.');
  show(null);
});

$('out').onclick = run(async () => { await api('/api/logout', {}); show(null); });

$('mkdir').onclick = run(async () => {
  const name = prompt('Nombre de la carpeta');
  if (name) await post('/api/folder', { path: cwd, name });
});

$('upload').onchange = run(async e => {
  const files = [...e.target.files];
  e.target.value = '';
  if (!files.length) return;
  const form = new FormData();
  for (const f of files) form.append('file', f, f.name);
  form.append('meta', JSON.stringify(files.map(f => ({ lastModified: f.lastModified, path: f.webkitRelativePath || null }))));
  toast('Subiendo…');
  const data = await api('/api/upload?path=' + encodeURIComponent(cwd), form);
  toast(data.errors.length ? data.errors.join(' ') : 'Subida completa.');
  await load();
});

$('trash').onclick = run(() => { inTrash = !inTrash; return load(); });

$('empty').onclick = run(async () => {
  if (!confirm('¿Vaciar la papelera?')) return;
  toast('Elementos eliminados: ' + (await api('/api/trash/empty', {})).count);
  await load();
});

const kinds = { photos: 'Fotos', videos: 'Vídeos', documents: 'Documentos', audio: 'Audio', archives: 'Comprimidos', other: 'Otros' };
$('summary').onclick = run(async () => {
  const s = await api('/api/summary');
  lines('Espacio', ['Usado: ' + size(s.usedBytes) + ' de ' + (s.quotaUnlimited ? 'sin límite' : size(s.quotaBytes)),
    ...Object.entries(s.categories).map(([k, c]) => (kinds[k] || k) + ': ' + c.count + ' · ' + size(c.bytes)),
    'Papelera: ' + s.trashCount + ' · ' + size(s.trashBytes),
    s.uploadSuspended && 'Subidas suspendidas.']);
});

$('activity').onclick = run(async () =>
  lines('Actividad', (await api('/api/activity')).items.map(a => date(a.createdAt) + ' · ' + a.details)));

$('users').onclick = run(async () => {
  const [u, r] = await Promise.all([api('/api/users'), api('/api/user-requests')]);
  lines('Cuentas', [...u.users.map(x => x.username + ' · ' + (x.role === 'admin' ? 'administrador' : 'usuario') + ' · ' + size(x.usedBytes) + (x.isActive ? '' : ' · inactiva')),
    ...r.requests.map(x => 'Solicitud de ' + x.username + ': ' + x.statusLabel + (x.error ? ' · ' + x.error : ''))]);
});

$('req').onsubmit = run(async () => {
  await api('/api/user-requests', { username: $('ru').value, displayName: $('rn').value, password: $('rp').value,
    role: $('rr').value, quotaBytes: Math.round($('rq').value * 2 ** 30) });
  $('req').reset();
  toast('Cuenta solicitada.');
  $('users').click();
});

api('/api/me').then(show, () => show(null));
