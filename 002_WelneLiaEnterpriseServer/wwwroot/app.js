"use strict";
// Gemeinsame Helfer aller Seiten: Anfragen, Fehler, Tabellen, Formulare, Navigation.
const $ = id => document.getElementById(id);
const esc = v => String(v ?? "").replace(/[&<>"']/g, c => "&#" + c.charCodeAt(0) + ";");
const SEV = ["Ok", "Warnung", "Fehler", "Kritisch"], SEVN = { Warning: "Warnung", Error: "Fehler", Critical: "Kritisch" };
const sev = v => typeof v == "number" ? SEV[v] ?? v : SEVN[v] || v;
const dt = v => { const d = new Date(v); return isNaN(d) ? v : d.toLocaleString("de-DE"); };
const pretty = o => JSON.stringify(o, null, 2);

// Anzeigetext eines Werts; der Schlüssel entscheidet über Datum, Schweregrad und Rundung.
function fmt(v, k) {
  if (v == null || v === "") return "–";
  if (/Utc$|^utc/.test(k)) return dt(v);
  if (/everity$/.test(k)) return sev(v);
  if (typeof v == "number") return k ? v.toLocaleString("de-DE", { maximumFractionDigits: 1, useGrouping: false }) : String(v);
  if (typeof v == "boolean") return v ? "ja" : "nein";
  if (Array.isArray(v)) return v.length ? v.map(x => fmt(x, "")).join(", ") : "–";
  return typeof v == "object" ? JSON.stringify(v) : v;
}

// Spalten: "schlüssel=Überschrift,a.b=Überschrift" oder [[Überschrift, zeile => wert]].
const get = (o, k) => k.split(".").reduce((a, p) => a?.[p], o);
const cols = s => typeof s == "string"
  ? s.split(",").map(p => { const [k, h] = p.split("="); return [h || k, r => get(r, k), k]; }) : s;
// Werte werden maskiert; nur {html} aus link()/raw() geht unverändert durch.
const cell = (v, k) => v && v.html != null ? v.html : esc(fmt(v, k));
const raw = html => ({ html });
const link = (href, text) => raw(`<a href="${esc(href)}">${esc(text)}</a>`);
function table(rows, spec) {
  if (!rows || !rows.length) return "<p>Keine Einträge.</p>";
  const c = cols(spec);
  return "<table><tr>" + c.map(x => "<th>" + esc(x[0]) + "</th>").join("") + "</tr>" +
    rows.map(r => "<tr>" + c.map(x => "<td>" + cell(x[1](r), x[2]) + "</td>").join("") + "</tr>").join("") + "</table>";
}
function kv(o, spec) {
  if (!o) return "<p>–</p>";
  return "<table>" + cols(spec || Object.keys(o).join(",")).map(x =>
    "<tr><th>" + esc(x[0]) + "</th><td>" + cell(x[1](o), x[2]) + "</td></tr>").join("") + "</table>";
}

// fetch mit JSON; 401 führt zur Anmeldung, Fehler werfen mit der "error"-Meldung des Servers.
async function req(method, url, body) {
  const r = await fetch(url, body === undefined ? { method } :
    { method, headers: { "Content-Type": "application/json" }, body: JSON.stringify(body) });
  if (r.status == 401 && !/login\.html$/.test(location.pathname)) {
    location.href = "/login.html";
    throw Error("Nicht angemeldet.");
  }
  if (!r.ok) {
    let d = null;
    try { d = JSON.parse(await r.text()); } catch { }
    const e = Error(d?.error || d?.message || ({ 403: "Keine Berechtigung", 404: "Nicht gefunden" }[r.status] || "Anfrage fehlgeschlagen") + " (HTTP " + r.status + ")");
    e.status = r.status; e.data = d;
    throw e;
  }
  return r;
}
async function api(method, url, body) {
  const t = await (await req(method, url, body)).text(), d = t ? JSON.parse(t) : null;
  if (d?.ok === false) throw Error(d.error || d.message || "Fehlgeschlagen.");
  return d;
}

// Führt fn aus und schreibt Ergebnis oder Fehler in das <output> des Elements bzw. seines Formulars/Abschnitts.
async function act(el, fn) {
  const o = el.tagName == "OUTPUT" ? el : (el.closest("form,section") || document).querySelector("output");
  o.classList.remove("err");
  o.textContent = "…";
  try {
    const r = await fn();
    o.textContent = typeof r == "string" ? r : r?.message || "";
  } catch (e) {
    o.textContent = "Fehler: " + e.message;
    o.classList.add("err");
  }
}
function vals(f) {
  const d = {};
  for (const i of f.elements) if (i.name && i.type != "submit")
    d[i.name] = i.type == "checkbox" ? i.checked : i.type == "number" ? (i.value === "" ? null : +i.value) : i.value;
  return d;
}
function fill(f, o) {
  for (const i of $(f).elements) if (i.name && i.type != "submit" && i.name in o)
    i.type == "checkbox" ? i.checked = !!o[i.name] : i.value = o[i.name] ?? "";
}
// Formular absenden: fn(werte, name des Absende-Knopfs).
function onForm(id, fn) {
  const f = $(id);
  f.onsubmit = e => { e.preventDefault(); act(f, () => fn(vals(f), e.submitter?.name)); };
}
function pj(s) {
  try { return JSON.parse(s); } catch (e) { throw Error("Ungültiges JSON: " + e.message); }
}
// Textfeld mit dem JSON eines GET, gespeichert per PUT an dieselbe Adresse.
function jsonForm(id, url, pick = x => x) {
  const f = $(id);
  act(f, async () => { f.j.value = pretty(pick(await api("GET", url))); });
  onForm(id, async d => { f.j.value = pretty(await api("PUT", url, pj(d.j))); return "Gespeichert."; });
}

const PAGES = [["/", "Übersicht"], ["setup.html", "Gerät hinzufügen"], ["alerts.html", "Alarme"],
  ["reports.html", "Berichte"], ["tools.html", "Werkzeuge"], ["settings.html", "Einstellungen"],
  ["license.html", "Lizenz"], ["users.html", "Benutzer"], ["sqladmin.html", "SQL-Admin"]];
const ME = $("nav") && api("GET", "/api/auth/me");
if (ME) {
  $("nav").innerHTML = PAGES.map(p => `<a href="${p[0]}">${p[1]}</a>`).join(" ") + ' <span id=who></span> <button onclick="logout()">Abmelden</button>';
  ME.then(m => { $("who").textContent = `| ${m.organizationName} – ${m.username} (${m.role})`; },
    e => { $("who").textContent = "| Fehler: " + e.message; });
}
async function logout() {
  try { await api("POST", "/api/auth/logout"); } finally { location.href = "/login.html"; }
}
