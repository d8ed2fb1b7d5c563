'use strict';
// A página do visual novo. Fala com o WebBridge pelo WebView2: manda {id, cmd, args} e recebe
// {id, ok, data|error} (data.cancelled quando a pessoa desistiu) ou eventos {event, data}.
const wv = window.chrome.webview, $ = s => document.querySelector(s), wait = {}, EV = {}, R = {};
let seq = 0, I = {}, items = [], cur = null, st = {}, tok = 0, nref = 0, classic = false, idx = null;

function call(cmd, args) {
  return new Promise((ok, no) => { const id = ++seq; wait[id] = [ok, no]; wv.postMessage({ id, cmd, args: args || {} }); });
}
const send = (cmd, args) => call(cmd, args).catch(() => {});
wv.addEventListener('message', e => {
  const m = e.data;
  if (m.event) return EV[m.event] && EV[m.event](m.data);
  const w = wait[m.id];
  delete wait[m.id];
  if (w) m.ok ? w[0](m.data) : w[1](new Error(m.error));
});

// Ações: a mensagem de volta vira aviso, o erro vira aviso vermelho, desistir não diz nada.
// Os comandos que mudam o PC trazem um "refresh" antes da resposta; os outros (re) redesenham aqui.
async function act(cmd, args, re) {
  const r0 = nref;
  try {
    const d = await call(cmd, args);
    if (d && d.cancelled) return null;
    if (d && d.msg) toast(d.msg);
    return d || {};
  } catch (e) { toast(e.message, 1); return null; }
  finally { if (re && nref === r0 && cur) draw(true); }
}

// Elemento com classe e filhos; listas são achatadas e null/false/'' ficam de fora.
const kids = k => k.flat(9).filter(x => x != null && x !== false && x !== '').map(x => x.nodeType ? x : String(x));
function h(t, c, ...k) {
  const e = document.createElement(t);
  if (c) e.className = c;
  e.append(...kids(k));
  return e;
}
const card = (t, d, ...k) => h('section', 'card', t && h('h3', null, t), d && h('p', 'mut pre', d), ...k);
const row = (...k) => h('div', 'row', ...k);
const item = (t, sub, ...k) => h('div', 'item', h('div', 'grow', t && h('b', null, t), sub && h('p', 'mut pre', sub)), ...k);
const pill = (s, t) => t && h('span', 'pill ' + s, t);
const tbl = (hd, rows) => h('table', null, hd && h('tr', null, hd.map(x => h('th', null, x))), rows.map(r => h('tr', null, r.map(x => h('td', null, x)))));
const kv = rows => tbl(null, rows.filter(r => r[1] != null));
const sleep = ms => new Promise(r => setTimeout(r, ms));
function btn(t, f, c) {
  const b = h('button', c, t);
  b.onclick = async () => { b.disabled = true; try { await f(); } finally { b.disabled = false; } };
  return b;
}
function sw(on, f) {
  const i = h('input');
  i.type = 'checkbox'; i.checked = !!on;
  i.onchange = async () => { i.disabled = true; try { await f(i.checked); } finally { i.disabled = false; } };
  return h('label', 'sw', i, h('span'));
}
function sel(opts, v, f) {
  const s = h('select', null, opts.map(([k, t]) => { const o = h('option', null, t); o.value = k; return o; }));
  s.value = v; s.onchange = () => f(s.value);
  return s;
}
function inp(v, ph) { const i = h('input'); i.value = v || ''; i.placeholder = ph || ''; return i; }
function bar(p) { const b = h('div', 'bar', h('i')); b.firstChild.style.width = Math.max(0, Math.min(100, p || 0)) + '%'; return b; }
function img(src) { const i = h('img', 'av'); i.src = src; return i; }
function B(n) {
  if (n == null || n < 0) return '—';
  let i = 0;
  while (n >= 1024 && i < 4) { n /= 1024; i++; }
  return n.toLocaleString('pt-BR', { maximumFractionDigits: i ? 1 : 0 }) + ' ' + ['B', 'KB', 'MB', 'GB', 'TB'][i];
}
const ICO = 'home⌂ chip▦ flash⚡ bolt⚡ broom🧹 power⏻ rocket🚀 game🎮 mouse🖱 network📶 wifi📶 shield🛡 windows⊞ gear⚙ apps▦ delete🗑 heart♥ lock🔒 gpu▣ pie◔ download⬇ tools🔧 key🔑 infoℹ speed⏱ sliders🎚 star★ trophy🏆 clock🕒 user👤 thermo🌡 temp🌡 sparkle✨ monitor🖥 memory▤ disk💽 warning⚠ search🔍 folder📁 restore↺ check✓ cloud☁';
const ic = n => (ICO.match(new RegExp('\\b' + n + '([^a-z ]+)')) || [0, '•'])[1];
function toast(t, err) {
  const e = h('div', err ? 'toast err' : 'toast', t);
  $('#toasts').append(e);
  setTimeout(() => e.remove(), err ? 9000 : 5000);
}
// A mesma caixa serve às perguntas do programa (evento "dialog") e às da própria página.
function modal(title, text, ok, cancel, danger) {
  return new Promise(res => {
    const r = row(), o = h('div', 'dlg', card(title, text, r));
    const end = v => { o.remove(); res(v); };
    r.className = 'row end';
    if (cancel) r.append(btn(cancel, () => end(false)));
    r.append(btn(ok || 'OK', () => end(true), danger ? 'danger' : 'pri'));
    document.body.append(o);
  });
}
const ask = (t, x, ok) => modal(t, x, ok, 'Cancelar', true);

EV.dialog = async d => send('dialogAnswer', { id: d.id, ok: await modal(d.title, d.text, d.ok, d.cancel, d.danger) });
EV.status = d => { const s = $('#status'); s.textContent = d.text || ''; s.className = d.busy ? 'busy' : ''; };
EV.goto = d => show(find(d.page));
EV.refresh = () => { nref++; idx = null; if (cur) draw(true); if ($('#q').value) search(); };
EV.live = d => {
  for (const k of ['cpu', 'gpu', 'ram', 'disk']) {
    const g = document.getElementById('lv-' + k);
    if (!g) continue;
    g.children[1].textContent = d[k] == null ? 'sem leitura' : d[k] + '%';
    g.querySelector('i').style.width = (d[k] || 0) + '%';
  }
  const m = $('#lv-mem');
  if (m) m.textContent = `Memória: ${d.ramUsed} em uso, ${d.ramFree} livres de ${d.ramTotal}`;
};

// ---- menu e páginas ----
const find = n => items.find(x => x.name === n);
const kind = it => (it.kind || '').split(':')[0];
function rail() { const r = $('#rail').getBoundingClientRect(); return { right: r.right, vw: innerWidth }; }
function show(it) {
  if (!it) return;
  for (const x of items) x.el.classList.toggle('on', x === it);
  send('trackPage', { name: it.name });
  // Página sem desenho aqui (web:false) abre no visual clássico, ao lado do menu.
  if (!it.web || !R[kind(it)]) {
    classic = true; cur = null;
    return send('classic', Object.assign({ page: it.name }, rail()));
  }
  if (classic) { classic = false; send('web'); }
  cur = it; st = {};
  draw();
}
// keep: redesenha a página aberta sem piscar (depois de um "refresh"), mantendo a rolagem.
async function draw(keep) {
  const it = cur, t = ++tok, P = h('div'), pg = $('#page'), y = pg.scrollTop, L = h('p', 'mut', 'Carregando…');
  P.append = (...k) => Element.prototype.append.apply(P, kids(k));
  const hd = h('header', null, h('h1', null, it.title || it.name), it.desc && h('p', 'mut', it.desc));
  if (!keep) pg.replaceChildren(hd, P, L);
  try { await R[kind(it)](P, it, st); } catch (e) { P.append(h('p', 'err', e.message)); }
  L.remove();
  if (keep && t === tok) { pg.replaceChildren(hd, P); pg.scrollTop = y; }
}
function me() {
  $('#me').replaceChildren(I.avatar ? img(I.avatar) : h('i', 'av', (I.name || '?')[0]), h('div', null, h('b', null, I.name), h('small', null, I.license)));
}
async function boot() {
  try { I = await call('init'); } catch (e) { $('#page').textContent = e.message; return; }
  setLook(I.look); me();
  $('#ver').textContent = 'IxsaLio ' + I.version;
  const N = $('#nav');
  N.replaceChildren(); items = [];
  for (const x of I.nav) {
    if (x.section) { N.append(h('h4', null, x.section)); continue; }
    x.el = h('a', null, h('i', null, ic(x.icon)), x.name, x.badge && h('b', null, x.badge));
    x.el.onclick = () => show(x);
    items.push(x);
    if (!x.hidden) N.append(x.el);
  }
  send('rail', rail());
  show(items[0]);
  const n = await call('serverNotice').catch(() => ({}));
  if (n.on) $('#notice').append(card(null, null, h('p', 'pre', n.text), n.link && row(btn('Saiba mais', () => act('openUrl', { url: n.link })))));
}
function setLook(L) {
  const b = document.body;
  b.dataset.theme = L.theme; b.dataset.anim = L.anim;
  b.style.setProperty('--ac', L.accent === 'auto' ? '' : L.accent);
}
// Busca em todos os ajustes, até nas telas que ainda não foram abertas.
async function search() {
  const q = $('#q').value.trim().toLowerCase(), H = $('#hits');
  if (!q) return H.replaceChildren();
  idx = idx || await call('searchIndex').catch(() => []);
  H.replaceChildren(card(null, null, idx.filter(t => (t.title + ' ' + t.desc).toLowerCase().includes(q)).slice(0, 30)
    .map(t => { const x = item(t.title, t.page + ' · ' + t.desc, sw(t.on, v => act(v ? 'apply' : 'revert', { id: t.id }))); x.firstChild.onclick = () => { $('#q').value = ''; H.replaceChildren(); show(find(t.page)); }; return x; })));
}
$('#q').oninput = search;
$('#me').onclick = () => show(find('Minha conta'));
addEventListener('resize', () => send('rail', rail()));
setInterval(() => send('ping'), 5000);

// ---- uma função por tipo de página (o "kind" de cada item do menu) ----
function res(st, k) { const p = h('p', 'pre', st[k]); p.set = t => { p.textContent = st[k] = t; }; return p; }
function gauge(k, t) { const g = h('div', null, h('small', 'mut', t), h('div', 'big', '—'), bar(0)); g.id = 'lv-' + k; return g; }
const tw = t => item(t.title, t.desc, pill('ok', t.recommended && 'Recomendado'), pill(t.risk > 1 ? 'bad' : 'warn', t.risk > 0 && t.riskText), pill('info', t.restart && 'Reiniciar'), sw(t.applied, v => act(v ? 'apply' : 'revert', { id: t.id })));

R.dash = async P => {
  const [d, s, n] = await Promise.all([call('dash'), call('switches'), call('npsAsk').catch(() => ({}))]), M = h('p', 'mut');
  M.id = 'lv-mem';
  P.append(card('Agora', null, h('div', 'grid', gauge('cpu', 'Processador'), gauge('gpu', 'Placa de vídeo'), gauge('ram', 'Memória'), gauge('disk', 'Disco')), M),
    card(`Otimização: ${d.score}%`, `${d.applied} de ${d.total} ajustes recomendados ligados · ${B(d.junk)} de lixo para limpar · ${d.points} ponto(s) de restauração · Modo Jogo automático ${d.gameAuto ? 'ligado' : 'desligado'}`, bar(d.score),
      row(btn('Otimizar em 1 clique', async () => { const r = await act('optimize'); if (r && r.restart) toast('Reinicie o PC para concluir.'); }, 'pri'),
        btn('Limpar agora', () => act('clean')), btn('Liberar memória', () => act('freeRam')), btn('Criar ponto de restauração', () => act('restore')))),
    card('Atalhos', null, s.map(x => item(x.tag + ' · ' + x.title, x.desc, sw(x.on, v => act('setSwitch', { id: x.id, on: v }))))),
    d.pending.length > 0 && card('Recomendados ainda desligados', null, d.pending.map(t => item(ic(t.icon) + ' ' + t.title, t.desc, pill('info', t.restart && 'Reiniciar'), btn('Ligar', () => act('apply', { id: t.id }))))),
    card('Seu PC', null, kv(I.sys)));
  if (n.ask && !I.nps) {
    const c = inp('', 'Conte o que podemos melhorar (opcional)');
    P.append(card('De 0 a 10, quanto você indicaria o Cylelix a um amigo?', null, row([...Array(11).keys()].map(i => btn(i, async () => {
      const r = await act('npsSend', { score: i, comment: c.value }, 1);
      if (r) toast(r.ok ? 'Obrigado pela resposta!' : r.error, !r.ok);
      I.nps = r && r.ok;
    }))), c, row(btn('Agora não', () => act('npsLater', null, 1)))));
  }
};

R.compare = async P => {
  const [c, m] = await Promise.all([call('compare'), call('impact')]);
  const F = [['boot', 'Inicialização', x => x + ' s'], ['ram', 'Memória em uso', x => x + ' MB'], ['procs', 'Programas abertos'], ['services', 'Serviços rodando'], ['startup', 'Na inicialização'], ['free', 'Espaço livre no disco', B]];
  const v = (s, f) => s ? (f[2] || String)(s[f[0]]) : '—';
  P.append(card('Seu PC', c.before ? null : 'Ainda não há medição. Meça agora para ter o ponto de partida.',
    c.before && tbl(['', 'Antes (' + c.before.date + ')', c.after ? 'Agora (' + c.after.date + ')' : 'Agora'], F.map(f => [f[1], v(c.before, f), v(c.after, f)])),
    !c.bootSince && h('p', 'mut', 'O tempo de inicialização aparece depois de reiniciar o PC.'),
    row(btn('Medir agora', () => act('measure'), 'pri'), c.before && btn('Salvar imagem', () => shot(c, m, F, v)))),
    c.games.length > 0 && card('FPS dos seus jogos', null, tbl(['Jogo', 'Primeira partida', 'Última', 'Partidas'], c.games.map(g => [g.game, g.first, g.last, g.n]))),
    card('O que o Cylelix já fez', 'Desde ' + m.since, kv([['Espaço liberado', B(m.freed)], ['Tempo de jogo', m.gameMin + ' min'], ['Partidas', m.sessions], ['Dias', m.days]])));
};
// Imagem para compartilhar: título, uma linha por item (texto e valor) e um rodapé.
function pic(title, rows, foot) {
  const k = h('canvas'), g = k.getContext('2d');
  k.width = 640; k.height = 80 + rows.length * 34 + 40;
  g.fillStyle = '#0b0d12'; g.fillRect(0, 0, k.width, k.height);
  g.fillStyle = getComputedStyle(document.body).getPropertyValue('--ac'); g.font = 'bold 24px Segoe UI';
  g.fillText(title, 24, 44);
  g.font = '17px Segoe UI';
  rows.forEach((r, i) => { g.fillStyle = '#e9ecf2'; g.fillText(r[0], 24, 96 + i * 34); g.fillText(r[1], 320, 96 + i * 34); });
  g.fillStyle = '#8d96a8'; g.fillText(foot, 24, k.height - 20);
  return act('saveImage', { data: k.toDataURL('image/png') });
}
const shot = (c, m, F, v) => pic('Meu PC com o Cylelix', F.map(f => [f[1], v(c.before, f) + '  →  ' + v(c.after, f)]), B(m.freed) + ' liberados em ' + m.days + ' dia(s)');

R.tweaks = async (P, it) => {
  const cats = await call('tweaks', { page: it.name });
  P.append(row(btn('Ligar os recomendados', () => act('applyRec', { page: it.name }), 'pri')), cats.map(c => card(c.cat, null, c.items.map(tw))));
  if (it.name === 'Rede') await net(P);
};
async function net(P) {
  const d = await call('dnsState'), q = res(st, 'q'), b = res(st, 'b');
  P.append(card('Teste de conexão', 'Atraso, variação e perda de pacotes da sua internet.', q, row(btn('Testar conexão', async () => {
    q.set('Testando…');
    const r = await act('netQuality');
    q.set(!r ? '' : r.ok ? `${r.avg} ms (de ${r.min} a ${r.max}) · variação ${r.jitter} ms · perda ${r.loss}%\n${r.verdict}` : r.msg);
  }))),
  card('Teste de lag', 'Quanto o atraso sobe quando a internet está ocupada (uns 25 segundos).', b, row(btn('Testar lag', async () => {
    const r = await act('bloat');
    b.set(!r ? '' : r.ok ? `Nota ${r.grade} · parado ${r.idle} ms · baixando +${r.down} ms · enviando +${r.up} ms · ${r.downMbps} / ${r.upMbps} Mbps\n${r.verdict}` : r.msg);
  }))),
  card('DNS', 'Em uso: ' + d.current + (d.currentMs != null ? ` (${Math.round(d.currentMs)} ms)` : ''), d.list.map(x => item(x.name, x.addr + (x.ms != null ? ` · ${Math.round(x.ms)} ms` : ''), pill('ok', d.best == x.i && 'Mais rápido'), btn('Usar', () => act('dnsSet', { i: x.i })))),
    row(btn('Testar velocidade', () => act('dnsTest')), btn('Limpar cache DNS', () => act('flushDns')), btn('Redefinir a rede', () => act('resetNet')))));
}

R.clean = async P => {
  const d = await call('cleanList'), G = {};
  for (const x of d.items) {
    const z = h('span', 'mut', '…');
    call('cleanAnalyze', { id: x.id }).then(r => { z.textContent = B(r.size) + (r.blocker ? ' · em uso por ' + r.blocker : ''); }, () => { z.textContent = ''; });
    (G[x.group] = G[x.group] || []).push(item(x.name, x.desc, z, btn('Limpar', async () => {
      const r = await act('cleanOne', { id: x.id });
      if (r) toast(`${B(r.freed)} liberados (${r.files} arquivos${r.skipped ? ', ' + r.skipped + ' em uso' : ''}). ${r.note || ''}`);
    })));
  }
  P.append(card('Limpeza rápida', 'Temporários, cache de atualizações, relatórios de erro e logs antigos.', row(btn('Limpar agora', () => act('clean'), 'pri'),
    btn('Limpeza profunda do Windows', async () => { const r = await act('deepClean'); if (r) toast(r.ok ? B(r.gained) + ' liberados.' : 'O DISM terminou com código ' + r.code + '.', !r.ok); }))),
  card('Limpeza automática', 'Limpa temporários sozinho, todo domingo.' + (d.last ? ' Última: ' + d.last : '') + (d.installed ? '' : '\nPara ela nunca falhar, instale o Cylelix no PC (Reparo e segurança).'), sw(d.auto, v => act('cleanAuto', { on: v }))),
  Object.keys(G).map(g => card(g[0].toUpperCase() + g.slice(1), null, G[g])));
};

R.startup = async P => {
  const [l, im, bc] = await Promise.all([call('startupList'), call('startupImpact'), call('bootGet')]);
  const lv = { alto: 'bad', medio: 'warn', baixo: 'ok' };
  P.append(card('Peso de cada programa', im.at ? 'Medido em ' + im.at + '.' : 'Ainda não medido. Dá para medir nos primeiros 20 minutos depois de ligar o PC.', im.can && row(btn('Medir agora', () => act('startupMeasure', null, 1)))),
    card('Cuidar do PC ao ligar', (bc.last ? 'Última vez: ' + bc.last : '') + (bc.autostart ? '' : '\nPrecisa do Cylelix abrindo com o Windows (Modo Jogo).'), sw(bc.on, v => act('bootSet', { on: v }, 1))),
    card(l.length + ' programas abrem com o Windows', null, l.map(x => item(x.name, [x.pub, x.loc].filter(Boolean).join(' · '), x.imp && pill(lv[x.imp.level], 'Peso ' + x.imp.level), sw(x.on, v => act('startupSet', { i: x.i, on: v }))))));
};

R.apps = async P => {
  const l = await call('appsScan');
  P.append(card(null, null, l.map(x => item(x.name, x.note, pill('warn', x.sug && 'Sugerido'), x.inst ? btn('Remover', () => act('appsRemove', { i: x.i })) : h('span', 'mut', 'Removido')))));
};

R.license = async P => {
  const l = await call('license');
  P.append(card(l.valid ? 'Licença ativa' : 'Licença inválida', null, kv([['Cliente', l.customer], ['Validade', l.expires], ['Técnico', l.tech ? 'Sim' : 'Não'], ['Versão', l.version], ['ID do PC', l.id]])),
    row(btn('Copiar ID', () => act('copyId')), btn('Suporte no WhatsApp', () => act('whatsapp')), l.updates && btn('Procurar atualização', () => act('checkUpdates'))));
};

R.help = async P => {
  const f = await call('help');
  P.append(row(btn('Falar no WhatsApp', () => act('whatsapp'), 'pri'), btn('Ver o tour', () => act('tour')), btn('Termos de uso', () => act('legal'))),
    card(null, null, f.map(x => h('details', null, h('summary', null, x.q), h('p', 'pre mut', x.a)))));
};

R.board = async (P, it) => {
  const d = await call('board', { id: it.kind.split(':')[1] });
  P.append(card(`${d.ok} de ${d.total} em ordem`, null, d.fixable > 0 && row(btn('Corrigir tudo', () => act('gamerFixAll'), 'pri'))),
    d.cards.map(c => h('section', 'card st-' + c.status, h('div', 'item', h('i', 'ic', ic(c.icon)),
      h('div', 'grow', h('b', null, c.title), pill(c.status, c.badge), h('p', null, c.sub), c.detail && h('p', 'mut pre', c.detail), c.help && h('details', null, h('summary', null, c.helpTitle || 'Saiba mais'), h('p', 'pre mut', c.help))),
      h('div', 'col', c.fix && btn(c.fix, () => act('gamerFix', { title: c.title }), 'pri'), c.link && c.url && btn(c.link, () => act('openUrl', { url: c.url })))))));
};

R.health = async P => {
  const [d, m] = await Promise.all([call('health'), call('ramHogs')]), b = d.battery;
  P.append(card('Discos', null, tbl(['Disco', 'Tipo', 'Estado', 'Tamanho', 'Temperatura', 'Desgaste'], d.disks.map(x => [x.name, x.type, x.status, B(x.size), x.temp != null ? x.temp + ' °C' : '—', x.wear != null ? x.wear + '%' : '—']))),
    b && card('Bateria', `Aguenta ${b.pct}% do que aguentava nova (${b.full} de ${b.design} mWh) · ${b.cycles} ciclos`, row(btn('Relatório completo da bateria', () => act('batteryReport')))),
    card('Memória', `${m.load}% em uso · ${B(m.availMb * 1048576)} livres de ${B(m.totalMb * 1048576)}`, bar(m.load),
      m.list.map(x => item(x.pretty, B(x.bytes) + (x.n > 1 ? ` · ${x.n} processos` : ''), x.close && btn('Fechar', () => act('ramClose', { name: x.name }))))),
    card('Mais pesados agora', null, d.heavy.map(x => item(x.name, `${x.ram} MB · ${x.cpu}% de CPU`, btn('Fechar', () => act('closeApp', { name: x.name }))))));
};

R.programs = async (P, it, st) => {
  const l = await call('programs'), q = inp(st.f, 'Procurar programa'), T = h('div');
  const f = () => {
    const s = (st.f = q.value).toLowerCase();
    T.replaceChildren(...l.filter(x => (x.name + ' ' + x.pub).toLowerCase().includes(s)).map(x => item(x.name, [x.pub, x.ver, x.date, x.size ? B(x.size) : ''].filter(Boolean).join(' · '),
      btn('Desinstalar', async () => { const r = await act('uninstall', { i: x.i }); if (r) toast(r.removed ? x.name + ' desinstalado.' : x.name + ' continua instalado.'); }))));
  };
  q.oninput = f; f();
  P.append(card(l.length + ' programas', null, q, T));
};

R.profiles = async P => {
  const l = await call('profiles');
  P.append(l.map(p => {
    const o = h('div');
    return card(null, null, h('div', 'item', h('i', 'ic', ic(p.icon)), h('div', 'grow', h('b', null, p.name), pill('ok', p.active && 'Ativo'), h('p', null, p.tag), h('p', 'mut', p.desc), h('ul', null, p.hl.map(x => h('li', null, x))), o),
      h('div', 'col', btn('O que muda?', async () => { const d = await act('profilePlan', { id: p.id }); if (d) o.replaceChildren(h('p', null, 'Liga: ' + (d.on.join(', ') || 'nada')), h('p', null, 'Desliga: ' + (d.off.join(', ') || 'nada'))); }),
        btn('Ativar', async () => { const r = await act('profileRun', { id: p.id }); if (r) toast(r.n + ' ajuste(s) aplicados.'); }, 'pri'))));
  }));
};

R.game = async P => {
  const g = await call('game'), c = g.current;
  const K = [['auto', 'Modo Jogo automático'], ['focus', 'Não perturbe durante o jogo'], ['start', 'Abrir com o Windows'], ['tray', 'Fechar para perto do relógio'], ['alerts', 'Avisos perto do relógio'], ['report', 'Relatório da semana'], ['sampling', 'Medir cada partida'],
    ['remind', 'Lembrar de reiniciar'], ['driverAlert', 'Avisar de driver de vídeo velho'], ['diskAlert', 'Avisar de disco cheio'], ['updAlert', 'Avisar de programas desatualizados']];
  P.append(c && card('Jogando agora: ' + c.game, `Há ${Math.round(c.since / 60)} min · ${c.lowered} programa(s) em segundo plano` + (g.quiet ? ' · avisos silenciados' : '')),
    card('Opções', null, K.map(([k, t]) => item(t, null, sw(g[k], v => act('gameSet', { k, on: v }))))),
    card('Seus jogos', `O Cylelix já reconhece ${g.builtIn.length} jogos sozinho. Adicione outros pelo .exe.`, g.custom.map(x => item(x.name, x.exe, btn('Remover', () => act('gameRemove', { exe: x.exe })))), row(btn('Adicionar jogo', () => act('gameAdd')))),
    card('Ping dos servidores', null, g.targets.map(x => {
      const o = res(st, 'p' + x.i);
      return item(x.name, x.games, o, btn('Testar', async () => {
        o.set('Testando…');
        const r = await act('pingOne', { i: x.i });
        o.set(!r ? '' : r.intercepted ? 'A rede respondeu no lugar do servidor: sem medida real.' : r.avg == null ? 'Sem resposta.' : `${Math.round(r.avg)} ms · variação ${Math.round(r.jitter)} ms · perda ${r.loss}% · ${r.q}` + (r.prev != null ? ` (antes ${Math.round(r.prev)} ms)` : ''));
      }));
    })),
    g.history.length > 0 && card('Últimas partidas', null, tbl(['Jogo', 'Quando', 'Min', 'FPS', 'Travadas', 'RAM liberada'], g.history.map(x => [x.game, x.when, x.min, x.fps ? `${x.fps} (mín ${x.low}, máx ${x.max})` : '—', x.drops, x.ram + ' MB']))));
};

R.gpu = async (P, it, st) => {
  const d = await call('gpus'), L = d.list, o = h('div'), op = L.map(g => [g.name, g.name]);
  const f = () => {
    const x = L.find(g => g.name === (st.a = a.value)), y = L.find(g => g.name === (st.b = b.value)), mx = Math.max(x.score, y.score);
    o.replaceChildren(...[x, y].map(g => h('div', null, h('p', null, g.name + ' · ' + g.score), bar(g.score * 100 / mx))),
      h('p', 'big', `${y.short} rende ${Math.round(y.score * 100 / x.score)}% da ${x.short}`));
  };
  const a = sel(op, st.a || d.mine || L[0].name, f), b = sel(op, st.b || (L[1] || L[0]).name, f);
  P.append(card(d.mine ? 'Sua placa: ' + d.mine : 'Sua placa não está na lista.', null, row(a, 'contra', b), o));
  f();
};

R.disk = async (P, it, st) => {
  const scan = async root => {
    const p = h('p', 'mut', 'Analisando…'), c = card('Analisando', null, p, row(btn('Cancelar', () => send('diskCancel'))));
    P.prepend(c);
    let on = true;
    (async () => { while (on) { const r = await call('diskProgress').catch(() => null); if (r && on) p.textContent = r.path + ' · ' + B(r.bytes); await sleep(700); } })();
    const d = await act('diskScan', { root });
    on = false; c.remove();
    if (d) { st.n = d.node; st.big = d.big; st.took = `${d.files} arquivos em ${d.took} s`; draw(true); }
  };
  if (!st.n) {
    const dr = await call('drives');
    return P.append(card('O que analisar?', null, dr.map(x => item(x.root + ' ' + (x.label || ''), B(x.free) + ' livres de ' + B(x.total), btn('Analisar', () => scan(x.root)))), row(btn('Escolher uma pasta…', () => scan('?')))));
  }
  const n = st.n = await call('diskNode', { id: st.n.id }).catch(() => st.n);
  const go = id => async () => { const r = await act('diskNode', { id }); if (r) { st.n = r; draw(true); } };
  P.append(card(n.path, `${B(n.size)} · ${n.files} arquivos` + (n.denied ? ` · ${n.denied} pasta(s) sem acesso` : '') + ' · ' + st.took,
    row(n.parent && btn('Subir', go(n.parent)), btn('Abrir no Explorer', () => act('diskOpen', { path: n.path })), btn('Nova análise', () => { st.n = null; draw(true); })),
    n.kids.map(k => item(k.name, `${B(k.size)} · ${k.files} arquivos`, bar(k.size * 100 / (n.size || 1)), k.kids > 0 && btn('Abrir', go(k.id))))),
  card('Maiores arquivos', null, st.big.map(f => item(f.name, `${B(f.size)} · ${f.date} · ${f.path}`, btn('Mostrar', () => act('diskOpen', { path: f.path })),
    f.prot ? pill('info', 'Protegido') : btn('Apagar', async () => { if (await ask('Apagar arquivo', f.path + '\n\nEle vai para a Lixeira.', 'Apagar') && (await act('diskDelete', { path: f.path }) || {}).ok) st.big = st.big.filter(x => x !== f); })))));
};

R.updates = async P => {
  const d = await call('updates');
  if (d.missing) return P.append(card('Falta o Instalador de Aplicativos', 'O Windows precisa do Instalador de Aplicativos da Microsoft Store para atualizar os programas.', row(btn('Abrir na Microsoft Store', () => act('openUrl', { url: d.store }), 'pri'))));
  P.append(card(d.list.length ? d.list.length + ' programa(s) com atualização' : 'Tudo em dia.', null, d.list.map(x => item(x.name, x.ver + ' → ' + x.new, btn('Atualizar', async () => { const r = await act('upgrade', { i: x.i }); if (r) toast(r.ok ? x.name + ' atualizado.' : 'Não deu para atualizar ' + x.name + '.', !r.ok); })))));
};

R.tools = async P => {
  const d = await call('tools'), L = h('pre', null, d.log);
  L.hidden = !d.log;
  const poll = async () => { do { await sleep(1500); const r = await call('toolLog'); L.hidden = false; L.textContent = r.log; L.scrollTop = 1e9; if (!r.busy) break; } while (L.isConnected); };
  const run = t => () => { setTimeout(poll, 300); return act('runTool', { tool: t }); };
  P.append(card('Ponto de restauração', 'Com ele, o Windows volta o PC inteiro para como estava.', row(btn('Criar ponto agora', () => act('restorePoint'), 'pri'), btn('Abrir a Restauração do Sistema', () => act('openRestore')))),
    card('Desfazer todas as otimizações', `Volta cada valor alterado pelo Cylelix ao que era antes (${d.backups} guardados). Não traz de volta arquivos limpos nem apps removidos.`,
      row(btn('Desfazer tudo', async () => { if (await ask('Desfazer tudo', 'Voltar todos os ajustes do Cylelix ao que eram antes?', 'Desfazer')) await act('undoAll'); }, 'danger'))),
    card(d.installed ? 'Instalado neste PC' : 'Instalar no PC', d.installed ? 'O Cylelix está em ' + d.dir + '.' : 'Atalhos na Área de Trabalho e no Menu Iniciar, limpeza automática confiável e desinstalação pelo Windows.',
      row((!d.installed || !d.runningInstalled) && btn(d.installed ? 'Atualizar instalação' : 'Instalar no PC', () => act('install'), 'pri'), btn('Abrir a pasta de dados', () => act('dataDir')))),
    card('Reparo do Windows', 'O SFC troca arquivos do Windows corrompidos; o DISM conserta a imagem do Windows. Levam de 5 a 30 minutos.',
      row(btn('Verificar arquivos (SFC)', run('sfc')), btn('Reparar imagem (DISM)', run('dism')), btn('Reiniciar o PC', async () => { if (await ask('Reiniciar o PC', 'Salve o que estiver aberto.', 'Reiniciar')) await act('reboot'); })), L));
  if (d.busy) poll();
};

R.history = async P => {
  const d = await call('history'), C = card();
  let day;
  for (const x of d.list) {
    if (x.day !== day) C.append(h('h4', null, day = x.day));
    C.append(item(x.time + ' · ' + x.title, x.detail, x.undo && btn('Desfazer', () => act('historyUndo', { kind: x.kind, ref: x.ref, title: x.title }))));
  }
  P.append(card(`${d.week} mudança(s) nos últimos 7 dias · ${B(d.freed)} liberados`, null, d.total > 0 && row(btn('Limpar histórico', () => act('historyClear')))), d.list.length ? C : card(null, 'Nenhuma mudança ainda.'));
};

R.report = async P => {
  const d = await call('report'), mx = Math.max(1, ...d.days.map(x => x.min));
  P.append(card(`De ${d.from} a ${d.to}`, 'Minutos de jogo por dia', h('div', 'chart', d.days.map(x => { const c = h('div', null, h('i'), h('small', 'mut', x.d)); c.firstChild.style.height = x.min * 90 / mx + '%'; c.title = x.min + ' min'; return c; })),
    kv([['Partidas', d.sessions], ['Tempo de jogo', d.gameMin + ' min'], ['Mais jogado', d.topGame], ['Melhor FPS', d.bestFps || null], ['Travadas', d.drops], ['Liberado na semana', B(d.freed)], ['Lixo agora', B(d.junk)],
      ['Disco livre', B(d.diskFree) + ' de ' + B(d.diskTotal)], ['Mudanças feitas', d.changes], ['Recomendados desligados', d.pending], ['Memória em uso', d.ram + '%'], ['Ligado há', d.uptime + ' dia(s)']])),
    d.tips.length > 0 && card('O que vale fazer agora', null, d.tips.map(t => item(t.title, t.text, t.act && btn('Abrir', () => show(find(t.act)))))),
    card('Resumo perto do relógio', 'Um aviso com este resumo toda semana.', sw(d.on, v => act('reportSet', { on: v }, 1))));
};

R.drivers = async P => {
  const l = await call('drivers'), S = { ok: 'Em dia', warn: 'Vale atualizar', bad: 'Desatualizado', info: 'Sem data' };
  P.append(l.length ? l.map(g => card(g.name, null, pill(g.status, S[g.status]), kv([['Versão', g.nver ? g.nver + ' (' + g.ver + ')' : g.ver], ['Data', g.date && g.date + ` (${g.months} meses)`], ['Memória dedicada', g.dedicated ? 'Sim' : 'Não']]),
    row(g.toolName && btn((g.tool ? 'Abrir ' : 'Baixar ') + g.toolName, () => act('driverTool', { vendor: g.vendor }), 'pri'), btn('Baixar manualmente', () => act('driverPage', { vendor: g.vendor }))))) : card(null, 'Nenhuma placa de vídeo encontrada.'),
  card(null, 'Os drivers das outras peças chegam pelo Windows Update.', row(btn('Atualizações opcionais do Windows', () => act('windowsDrivers')))));
};

R.sensors = async (P, it) => {
  const d = await call('sensors'), T = v => v == null ? '—' : Math.round(v) + ' °C';
  P.append(card(d.src ? 'Fonte: ' + d.src : 'Sem leitura dos sensores', d.running ? null : 'Com o HWiNFO aberto (sensores compartilhados), aparecem todas as temperaturas, ventoinhas e voltagens.',
    h('div', 'grid', [['cpu', 'Processador'], ['gpu', 'Placa de vídeo'], ['placa', 'Placa-mãe'], ['ram', 'Memória'], ['disco', 'Disco']].map(([k, t]) => h('div', null, h('small', 'mut', t), h('div', 'big', T(d.hi[k]))))),
    !d.running && row(btn('Baixar o HWiNFO', () => act('openHwinfo')))),
  d.groups.map(g => card(g.cat + ' · ' + g.name, null, tbl(['Sensor', 'Agora', 'Mínimo', 'Máximo'], g.items.map(x => [x.l, x.v + ' ' + x.u, x.mn + ' ' + x.u, x.mx + ' ' + x.u])))));
  setTimeout(() => { if (P.isConnected && cur === it) draw(true); }, 3000);
};

R.look = async P => {
  const [L, o] = await Promise.all([call('look'), call('overlayGet')]), set = (k, v) => act('look', { [k]: v }, 1);
  const f = (t, c) => item(t, null, c), on = ',' + o.items + ',', op = h('input');
  op.type = 'range'; op.min = 40; op.max = 100; op.value = o.opac; op.onchange = () => act('overlaySet', { opac: +op.value }, 1);
  const ac = inp(L.accent === 'auto' ? '#9dff3c' : L.accent);
  ac.type = 'color'; ac.onchange = () => set('accent', ac.value);
  setLook(L);
  P.append(card('Visual', null, f('Tema', sel([['volt', 'Volt'], ['neon', 'Neon'], ['eletrico', 'Elétrico']], L.theme, v => set('theme', v))),
    f('Cor de destaque', row(ac, btn('Automática', () => set('accent', 'auto')))),
    f('Animações', sel([['on', 'Completas'], ['calm', 'Leves'], ['off', 'Desligadas']], L.anim, v => set('anim', v))),
    f('Modo leve' + (L.liteOn ? ' (ligado agora)' : ''), sel([['auto', 'Automático' + (L.weakPc ? ' (PC mais simples)' : '')], ['on', 'Ligado'], ['off', 'Desligado']], L.lite, v => set('lite', v))),
    f('Avisar de temperatura alta', sw(L.tempAlert === '1', v => set('tempAlert', v ? '1' : '0')))),
  card('Overlay no jogo', 'CPU, GPU, RAM e temperaturas no canto da tela. Ctrl+Shift+O mostra ou esconde.' + (o.extRunning ? '\nTemperaturas pelo ' + o.extSource + '.' : o.cpuNative ? '' : '\nPara a temperatura do processador, abra o HWiNFO.'),
    f('Ligado', sw(o.on, v => act('setSwitch', { id: 'overlay', on: v }))),
    f('Quando mostrar', sel([['auto', 'Só com jogo em tela cheia'], ['sempre', 'Sempre']], L.overlayMode, v => set('overlayMode', v))),
    f('Posição', sel([['tl', 'Em cima, à esquerda'], ['tc', 'Em cima, no meio'], ['tr', 'Em cima, à direita'], ['bl', 'Embaixo, à esquerda'], ['br', 'Embaixo, à direita']], L.overlayPos, v => set('overlayPos', v))),
    f('Itens', row([['fps', 'FPS'], ['ping', 'Ping'], ['cpu', 'CPU'], ['gpu', 'GPU'], ['ram', 'RAM'], ['mb', 'Placa-mãe'], ['hora', 'Hora']].map(([k, t]) => h('span', null, sw(on.includes(',' + k + ','), v => act('overlaySet', { items: v ? o.items + ',' + k : o.items.split(',').filter(x => x !== k).join(',') }, 1)), ' ' + t)))),
    f('Tamanho', sel([['p', 'Pequeno'], ['m', 'Médio'], ['g', 'Grande']], o.size, v => act('overlaySet', { size: v }, 1))),
    f('Opacidade', op),
    row(btn(o.moving ? 'Concluir posição' : 'Arrastar na tela', () => act('overlayMove', { on: !o.moving }, 1)))),
  row(btn('Mais opções', () => act('settings', { tab: 1 }))));
};

R.account = async P => {
  const [a, c, r] = await Promise.all([call('account'), call('cloudInfo'), call('referral').catch(() => ({}))]);
  const n = inp(a.name, 'Seu nome'), code = inp('', 'Código de um amigo');
  const reload = d => d && d.reload && location.reload();
  I.name = a.name; I.avatar = a.avatar; me();
  P.append(card('Perfil', 'Cliente: ' + a.customer, h('div', 'item', a.avatar ? img(a.avatar) : h('i', 'av', (a.name || '?')[0]), h('div', 'grow', n)),
    row(btn('Salvar nome', () => act('saveName', { name: n.value }), 'pri'), btn('Trocar foto', () => act('pickPhoto')), a.avatar && btn('Remover foto', () => act('removePhoto')),
      a.logged && btn('Trocar senha', () => act('changePassword')), a.logged && btn('Sair da conta', async () => { if (await ask('Sair da conta', 'O Cylelix volta para a tela de entrada.', 'Sair')) await act('logout'); }))),
  card('Backup na sua conta', c.logged ? (c.last ? 'Último backup: ' + c.last : 'Nenhum backup ainda.') : 'Entre na sua conta Cylelix para guardar seus ajustes e trazê-los depois de formatar.',
    c.logged && [item('Salvar sozinho toda semana', null, sw(c.auto, v => act('cloudAuto', { on: v }, 1))), row(btn('Salvar agora', () => act('cloudSave', null, 1), 'pri'), btn('Restaurar', async () => reload(await act('cloudRestore'))))]),
  r.logged && card('Indique e ganhe', `Seu código: ${r.code} · ${r.invites} indicação(ões) · ${r.days} dia(s) ganhos` + (r.by ? '\nIndicado por ' + r.by : ''),
    row(btn('Copiar código', async () => { if (await act('copyText', { text: r.code })) toast('Código copiado.'); }), code, btn('Usar código', () => act('referralRedeem', { code: code.value }, 1)))),
  card('Backup das configurações', 'Um arquivo .cylelix com os ajustes ligados e as suas preferências, para levar a outro PC.', row(btn('Salvar backup', () => act('exportSettings')), btn('Restaurar backup', async () => reload(await act('importSettings'))))),
  card('Apagar meus dados deste PC', 'Nome, foto, histórico de partidas, medições e o registro de atividades. A licença e os ajustes continuam.',
    row(btn('Apagar dados', async () => { if (await ask('Apagar meus dados', 'Apagar os seus dados pessoais deste PC?', 'Apagar')) await act('wipeLocal'); }, 'danger'))),
  row(btn('Mais opções', () => act('settings', { tab: 0 }))));
};

R.buy = async P => {
  const b = await call('buyInfo');
  P.append(card(b.lifetime ? 'Licença vitalícia ativa' : b.valid ? (b.trial ? 'Teste grátis' : 'Licença ativa') + ` · ${b.daysLeft} dia(s) restantes` : 'Sem licença ativa', 'ID deste PC: ' + b.id,
    row(b.site && btn('Comprar no site', () => act('buyOpen', { via: 'site' }), 'pri'), b.whats && btn('Comprar pelo WhatsApp', () => act('buyOpen', { via: 'whats' })))));
};

// Perfil por jogo: o que o Cylelix faz quando o jogo abre ("Turbo por jogo" e "Meus jogos").
function profiles(P, d) {
  const dn = d.dns.map(x => [x.i, x.name]), K = [['p', 'Energia no máximo'], ['b', 'Programas de fundo em prioridade baixa'], ['r', 'Liberar memória ao abrir'], ['q', 'Silenciar as notificações do Windows']];
  P.append(card('Perfil de cada jogo', 'O que o Cylelix faz quando o jogo abre. Tudo volta ao normal quando ele fecha.', d.profiles.length ? d.profiles.map(p => {
    const set = (k, v) => act('profileSet', Object.assign({ exe: p.exe, p: p.p, b: p.b, r: p.r, q: p.q, d: p.d }, { [k]: v }), 1);
    return h('div', 'card', item(p.game, p.exe, pill('info', p.custom && 'Personalizado'), p.custom && btn('Voltar ao padrão', () => act('profileReset', { exe: p.exe }, 1))),
      K.map(([k, t]) => item(null, t, sw(p[k], v => set(k, v)))), item(null, 'DNS durante o jogo', sel(dn, p.d, v => set('d', +v))));
  }) : 'Jogue uma partida com o Modo Jogo ou adicione o jogo em Modo Jogo para ele aparecer aqui.'));
}
// Turbo por jogo: prepara o jogo escolhido de uma vez, um passo depois do outro, cada resposta na tela.
R.turbo = async (P, it, st) => {
  const [d, c] = await Promise.all([call('games2'), call('gameCfg')]), o = res(st, 't');
  const names = [...new Set(d.profiles.map(p => p.game).concat(c.games.map(g => g.game)))];
  if (!names.includes(st.g)) st.g = names[0];
  P.append(names.length > 0 && card('Preparar um jogo', 'Ajustes recomendados de Desempenho e Jogos, a configuração recomendada do jogo, limpeza rápida e memória.',
    row(sel(names.map(n => [n, n]), st.g, v => { st.g = v; }), btn('Preparar tudo', () => turbo(st, c.games.find(g => g.game === st.g), o), 'pri')), o));
  profiles(P, d);
};
async function turbo(st, g, o) {
  const log = [], say = (...t) => o.set(log.concat(t).join('\n'));
  const step = async (t, cmd, args) => {
    say(t + '…');
    let r;
    try { const x = await call(cmd, args); r = x && x.cancelled ? 'cancelado.' : (x && x.msg) || 'feito.'; } catch (e) { r = 'não deu: ' + e.message; }
    log.push(t + ': ' + r); say();
  };
  await step('Ajustes', 'applyRec', { page: 'Desempenho e Jogos' });
  if (g) await step('Configuração do jogo', 'gameCfgApply', { id: g.id });
  else log.push('Configuração do jogo: pulada, o Cylelix não conhece a configuração do ' + st.g + '.');
  await step('Limpeza', 'clean');
  await step('Memória', 'freeRam');
}

R.games2 = async (P, it, st) => {
  const d = await call('games2'), x = d.exclusive;
  P.append(x && card('Jogo em tela cheia exclusiva', 'O overlay não aparece por cima de: ' + x.games.join(', ') + '. Use "Tela cheia sem bordas" no jogo.', row(btn('Entendi', () => act('exclusiveDismiss', null, 1)))),
    card('Teste de FPS', d.active ? `Medindo: faltam ${d.left} s.` : d.armed ? 'Armado: o teste começa na próxima partida.' : 'Meça o FPS antes e depois de otimizar. Ctrl+Shift+T no jogo também começa o teste.', item('Armar o teste', null, sw(d.armed, v => act('fpsArm', { on: v }, 1)))),
    d.tests.map(g => card(g.game, g.n + ' teste(s)' + (g.gain ? ` · ${g.gain > 0 ? '+' : ''}${g.gain}% de FPS` : ''),
      tbl(['Quando', 'Média', 'Mínimo', 'Máximo', ''], g.all.map(t => [t.date + (t.label ? ' · ' + t.label : ''), t.avg, t.low, t.max, btn('Apagar', () => act('fpsDelete', { when: t.when }, 1))])))),
    card('Partidas', 'FPS e temperatura de cada partida (verde: FPS; amarelo: temperatura da placa de vídeo).', item('Medir as partidas', null, sw(d.sampling, v => act('sampleSet', { on: v }, 1))),
      d.sessions.map(s => [item(`${s.game} · ${s.when}`, `${s.min} min · FPS ${s.fps} (mín ${s.low}) · ${s.drops} travada(s) · CPU até ${s.cpuMax} °C · GPU até ${s.gpuMax} °C` + (s.ping ? ` · ping ${s.ping} ms` : '') + (s.thief ? '\n' + s.thief : '') + (s.warn ? '\n' + s.warn : ''),
        btn('Gráfico', async () => { const r = await act('session', { id: s.id }); if (r) { st.s = s.id; st.pts = r.points; draw(true); } })), st.s === s.id && chart(st.pts)])));
  profiles(P, d);
};
function chart(pts) {
  if (!pts.length) return h('p', 'mut', 'Sem pontos gravados.');
  const s = h('div'), n = Math.max(1, pts.length - 1);
  const line = (k, c) => { const mx = Math.max(1, ...pts.map(p => p[k] || 0)); return `<polyline fill="none" stroke="${c}" stroke-width="2" points="${pts.map((p, i) => (i * 600 / n).toFixed(1) + ',' + (120 - (p[k] || 0) * 115 / mx).toFixed(1)).join(' ')}"/>`; };
  s.innerHTML = `<svg viewBox="0 0 600 120" preserveAspectRatio="none">${line(0, 'var(--ac)')}${line(2, 'var(--warn)')}</svg>`;
  return s;
}

R.gamecfg = async P => {
  const d = await call('gameCfg');
  P.append(card('Seu PC: ' + d.tierText, null), d.games.length ? d.games.map(g => card(g.game, g.where + (g.running ? '\nFeche o jogo para mudar.' : '') + (g.backup ? '\nBackup de ' + g.backup : ''),
    g.changes.length ? tbl(['Opção', 'Agora', 'Recomendado', 'Ganho'], g.changes.map(c => [h('div', null, c.label, h('p', 'mut', c.why)), c.cur, c.rec, c.impact])) : h('p', 'mut', 'Já está na configuração recomendada.'),
    row(g.changes.length > 0 && btn('Aplicar o recomendado', () => act('gameCfgApply', { id: g.id }), 'pri'), g.backup && btn('Desfazer', () => act('gameCfgUndo', { id: g.id })))))
    : card(null, 'Nenhum jogo com configuração conhecida neste PC.'));
};

R.achievements = async P => {
  const d = await call('achievements');
  const cnt = `${d.got} de ${d.total} conquistas`;
  P.append(card(cnt, null, row(btn('Salvar imagem', () => pic('Minhas conquistas no Cylelix', d.list.filter(a => a.got).map(a => [a.title, a.when]), cnt), 'pri')), h('div', 'grid', d.list.map(a => h('div', 'ach' + (a.got ? ' got' : ''), h('i', 'ic', ic(a.icon)), h('b', null, a.title), pill('ok', a.new && 'Nova'), h('small', 'mut', ' ' + a.tier),
    h('p', 'mut', a.desc), a.got ? h('small', null, 'Conquistada em ' + a.when) : [bar(a.cur * 100 / a.goal), h('small', 'mut', a.cur + ' de ' + a.goal)])))));
};

R.score = async P => {
  const d = await call('scoreGet'), r = d.last, T = h('div');
  const K = [['single', 'Processador (1 núcleo)'], ['multi', 'Processador (todos)'], ['gpu', 'Placa de vídeo'], ['ram', 'Memória'], ['disk', 'Disco'], ['opt', 'Otimização']];
  P.append(card(r ? 'Nota ' + r.total : 'Ainda sem nota', r ? `${r.cpuName} · ${r.gpuName} · ${r.ramGb} GB · ${r.diskKind} · ${r.when}` : 'Meça o seu PC em uns 10 segundos.',
    r && kv(K.map(([k, t]) => [t, r[k] < 0 ? '—' : r[k]])), d.best && h('p', 'mut', 'Melhor nota: ' + d.best.total), row(btn('Medir agora', () => act('scoreRun'), 'pri'))),
  card('Ranking', d.logged ? 'Você aparece como ' + d.publicName + '.' : 'Entre na sua conta Cylelix para participar do ranking.',
    d.logged && item('Participar do ranking', null, sw(d.ranking, v => act('rankingSet', { on: v }, 1))), d.sent && d.sent !== 'ok' && h('p', 'err', d.sent), T));
  if (d.logged) { const k = await call('ranking').catch(e => ({ top: [], e: e.message })); T.append(k.e ? h('p', 'err', k.e) : tbl(['#', 'Nome', 'Nota', 'Processador', 'Placa de vídeo'], (k.top || []).map((x, i) => [i + 1, x.name, x.score, x.cpu, x.gpu]))); }
};

boot();
