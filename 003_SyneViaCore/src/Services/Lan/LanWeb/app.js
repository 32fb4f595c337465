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

function show(me) {
  const user = me && me.user;
  csrf = me ? me.csrfToken : '';
  if (!user) { cwd = ''; inTrash = false; }
  $('who').textContent = user ? user.displayName || user.username : '';
  $('out').hidden = !user;
  $('login').hidden = !!user;
  $('change').hidden = !(user && user.mustChangePassword);
  $('app').hidden = !user || user.mustChangePassword;
  if (user && !user.mustChangePassword) load().catch(err => toast(err.message));
}

async function load() {
  const list = $('list'), crumbs = $('crumbs');
  list.textContent = crumbs.textContent = '';
  $('trash').textContent = inTrash ? 'Volver a archivos' : 'Papelera';
  $('mkdir').hidden = $('upload').parentNode.hidden = inTrash;
  if (inTrash) {
    const data = await api('/api/trash');
    crumbs.append('Papelera');
    for (const item of data.items) {
      const li = el('li');
      li.append(el('span', (item.isDirectory ? '📁 ' : '📄 ') + item.originalPath),
        el('span', item.isDirectory ? '' : size(item.size)),
        el('button', 'Restaurar', () => post('/api/trash/restore', { id: item.id })));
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
    }
    const li = el('li');
    li.append(name, el('span', item.isDirectory ? '' : size(item.size)),
      el('button', 'A la papelera', () => post('/api/trash', { path: item.path })));
    list.append(li);
  }
  if (!data.items.length) list.append(el('li', 'Esta carpeta está vacía.'));
  if (data.hasMore) list.append(el('li', 'Se muestran 200 de ' + data.totalCount + ' elementos.'));
}

function go(path) { cwd = path; return load(); }
async function post(url, body) { await api(url, body); await load(); }

$('login').onsubmit = run(async () => {
  show(await api('/api/login', { username: $('user').value, password: $('pass').value }));
  $('pass').value = '';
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

api('/api/me').then(show, () => show(null));
