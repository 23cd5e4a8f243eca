// Stand-in for a ClickHouse server's HTTP interface, as ClickHouse.Client calls it: the SQL goes to chDB (ClickHouse's
// engine as a library), one persistent session over a data folder. It takes the query from the URL (`query`) or the
// body, INSERT data in the body (gzip-encoded or not), `param_*` values bound as query parameters, `database` and the
// output format (`default_format`, else a FORMAT clause); it answers the result's bytes, or the exception text with
// status 500 as ClickHouse does. Listens on 127.0.0.1. Usage: node server.js [port=8123] [dataFolder=./data]
// [--exit-with-stdin] (it stops when its standard input closes, as when the process that started it ends).
// chDB's native library is built for x86-64 Linux (npm @chdb/lib-linux-x64-gnu) only.
'use strict';
const http = require('http');
const zlib = require('zlib');
const fs = require('fs');
const os = require('os');
const path = require('path');
const crypto = require('crypto');
const { Session } = require('chdb');

const port = Number(process.argv[2] || 8123);
const dataDir = path.resolve(process.argv[3] && !process.argv[3].startsWith('--') ? process.argv[3] : path.join(__dirname, 'data'));
fs.mkdirSync(dataDir, { recursive: true });
const session = new Session(dataDir);
let currentDb = 'default';
let queue = Promise.resolve(); // one query at a time on the one session

// A parameter's value comes in ClickHouse's escaped text form; chDB escapes a string itself, so it is unescaped here.
function unescape(value) {
  if (value === '\\N') return null;
  const map = { t: '\t', n: '\n', r: '\r', b: '\b', f: '\f', 0: '\0' };
  return value.replace(/\\(.)/gs, (_, c) => (c in map ? map[c] : c));
}

async function run(database, sql, params, format) {
  if (database !== currentDb) {
    await session.queryAsync('USE `' + database.replace(/\\/g, '\\\\').replace(/`/g, '\\`') + '`', { format: 'TSV' });
    currentDb = database;
  }
  return Object.keys(params).length
    ? session.queryBindAsync(sql, params, { format })
    : session.queryAsync(sql, { format });
}

async function handle(req, res) {
  const url = new URL(req.url, 'http://127.0.0.1');
  if (url.pathname === '/ping') return res.end('Ok.\n');
  const chunks = [];
  for await (const c of req) chunks.push(c);
  let body = Buffer.concat(chunks);
  if (/gzip/i.test(req.headers['content-encoding'] || '')) body = zlib.gunzipSync(body);

  const q = url.searchParams;
  // As ClickHouse: the URL's query, then the body; an INSERT's rows follow its `FORMAT x` and a line break.
  let text = q.get('query') == null ? body : Buffer.concat([Buffer.from(q.get('query') + (body.length ? '\n' : '')), body]);
  if (text[0] === 0xef && text[1] === 0xbb && text[2] === 0xbf) text = text.subarray(3);
  const insert = /^\s*INSERT\b[\s\S]*?\bFORMAT\s+\w+[ \t]*(\r?\n|$)/i.exec(text.toString('latin1'));
  let sql = text.toString('utf8');
  let dataFile = null;
  if (insert && insert[0].length < text.length) {
    // chDB reads the rows from a file: `INSERT ... FROM INFILE ... FORMAT x`.
    dataFile = path.join(os.tmpdir(), 'chhttp-' + crypto.randomUUID() + '.bin');
    fs.writeFileSync(dataFile, text.subarray(insert[0].length));
    sql = text.subarray(0, insert[0].length).toString('utf8')
      .replace(/\s+FORMAT\s+(\w+)\s*$/i, ` FROM INFILE '${dataFile}' COMPRESSION 'none' FORMAT $1`);
  }

  const params = {};
  for (const [k, v] of q) if (k.startsWith('param_')) params[k.slice(6)] = unescape(v);
  const database = q.get('database') || req.headers['x-clickhouse-database'] || 'default';
  const format = q.get('default_format') || req.headers['x-clickhouse-format'] || 'TabSeparated';
  const queryId = q.get('query_id') || crypto.randomUUID();

  const job = queue.then(() => run(database, sql, params, format));
  queue = job.catch(() => {});
  try {
    const result = await job;
    const bytes = Buffer.from(result.bytes());
    res.writeHead(200, {
      'Content-Type': 'text/plain; charset=UTF-8',
      'X-ClickHouse-Query-Id': queryId,
      'X-ClickHouse-Format': format,
      'X-ClickHouse-Timezone': 'UTC',
      'X-ClickHouse-Summary': JSON.stringify({ read_rows: String(result.rowsRead || 0), read_bytes: String(result.bytesRead || 0),
        written_rows: '0', written_bytes: '0', total_rows_to_read: '0', result_rows: '0', result_bytes: String(bytes.length) }),
    });
    res.end(bytes);
  } catch (e) {
    const text = String(e && e.message || e).replace(/^Query failed:\s*/, '');
    const code = (/Code: (\d+)/.exec(text) || [])[1] || '1000';
    console.error(`${text.trim()}\n  in: ${sql.slice(0, 300)}`);
    res.writeHead(500, { 'Content-Type': 'text/plain; charset=UTF-8', 'X-ClickHouse-Exception-Code': code, 'X-ClickHouse-Query-Id': queryId });
    res.end(text.endsWith('\n') ? text : text + '\n');
  } finally {
    if (dataFile) fs.rm(dataFile, () => {});
  }
}

const server = http.createServer((req, res) => {
  handle(req, res).catch((e) => {
    if (!res.headersSent) res.writeHead(500, { 'Content-Type': 'text/plain; charset=UTF-8' });
    res.end('Code: 1000. DB::Exception: ' + (e && e.message || e) + '\n');
  });
});
// idle connections outlive a client's pool (.NET's closes them after a minute): the client, not the stand-in, ends them
server.keepAliveTimeout = 120000;
server.listen(port, '127.0.0.1', () => console.log(`ClickHouse HTTP stand-in (chDB) on http://127.0.0.1:${port}, data in ${dataDir}`));
const stop = () => { server.close(() => { session.close(); process.exit(0); }); server.closeAllConnections(); };
process.on('SIGTERM', stop);
process.on('SIGINT', stop);
if (process.argv.includes('--exit-with-stdin')) process.stdin.on('end', stop).resume();
