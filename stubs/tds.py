#!/usr/bin/env python3
"""Stand-in for Microsoft SQL Server, so that the agent can be tried and tested where SQL Server can't be had.

It is not SQL Server: it speaks enough TDS 7.4 on 127.0.0.1 for System.Data.SqlClient (login, SQL batches, RPC,
result sets, row counts, errors), keeps each database in its own SQLite file, and runs the T-SQL the agent sends
(and procedure scripts written as SQL Server takes them) by rewriting it for SQLite: IF OBJECT_ID / IF EXISTS,
[dbo]. and [brackets], N'..', varchar(max), ISNULL, RIGHT, `alias = expr`, statements without semicolons,
BEGIN TRY / BEGIN TRAN / THROW, one-row MERGE, CREATE / DROP / EXEC PROCEDURE and FOR XML PATH subqueries. The Service
Broker statements of SqlDependency.Start are answered, not run. Anything else gets SQLite's error message.

    python3 stubs/tds.py --port 14330 --data DIR             serve
    python3 stubs/tds.py --data DIR --apply DB script.sql    run a script (batches split by GO) and exit
"""
import argparse
import json
import os
import re
import select
import socketserver
import sqlite3
import struct
import sys
import uuid

TOKEN_RE = re.compile(r"""(?P<ws>\s+|--[^\n]*|/\*.*?\*/)|(?P<str>[Nn]?'(?:[^']|'')*')|(?P<br>\[(?:[^\]]|\]\])*\])
    |(?P<qid>"[^"]*")|(?P<var>@@?\w+)|(?P<num>\d+(?:\.\d+)?)|(?P<word>[A-Za-z_#][\w#$]*)|(?P<op><>|!=|<=|>=|\|\||.)""",
                      re.S | re.X)
STARTS = {"SELECT", "INSERT", "UPDATE", "DELETE", "CREATE", "DROP", "MERGE", "EXEC", "IF", "BEGIN", "COMMIT",
          "ROLLBACK", "SET", "END", "ELSE", "THROW"}
RENAMES = {"ISNULL": "ifnull", "RIGHT": "t_right"}
INT_TYPES = {"INT", "BIGINT", "SMALLINT", "TINYINT", "BIT"}
SETUP = """
CREATE TABLE IF NOT EXISTS __procs (name TEXT PRIMARY KEY COLLATE NOCASE, params TEXT, body TEXT);
CREATE TEMP VIEW IF NOT EXISTS sys_objects AS
  SELECT name COLLATE NOCASE AS object_id, name, 'U' AS type FROM main.sqlite_master
  WHERE type = 'table' AND name NOT LIKE '\\_\\_%' ESCAPE '\\'
  UNION ALL SELECT name, name, 'P' FROM main.__procs;
CREATE TEMP VIEW IF NOT EXISTS information_schema_tables AS
  SELECT 'dbo' AS TABLE_SCHEMA, object_id AS TABLE_NAME, 'BASE TABLE' AS TABLE_TYPE FROM sys_objects WHERE type = 'U';
"""


class SQLError(Exception):
    pass


def tokens(text):
    out = []
    for m in TOKEN_RE.finditer(text):
        if m.lastgroup != "ws":
            out.append((m.lastgroup, m.group(), m.start()))
    return out


def up(tok):
    return tok[1].upper() if tok[0] == "word" else tok[1]


def raw(text):
    return ("raw", text, -1)


def objname(toks):
    """The last part of a name such as [dbo].[P] or dbo.P."""
    last = toks[-1] if toks else ("word", "", -1)
    return last[1][1:-1].replace("]]", "]") if last[0] == "br" else last[1].strip("\"")


def split_commas(toks):
    parts, depth, cur = [], 0, []
    for t in toks:
        depth += (t[1] == "(") - (t[1] == ")")
        if t[1] == "," and depth == 0:
            parts.append(cur)
            cur = []
        else:
            cur.append(t)
    return parts + [cur] if cur else parts


def closing(toks, i):
    """Index of the ')' that closes the '(' at i."""
    depth = 0
    for j in range(i, len(toks)):
        depth += (toks[j][1] == "(") - (toks[j][1] == ")")
        if depth == 0:
            return j
    raise SQLError("Incorrect syntax: missing ')'.")


# ---------- parsing a batch into statements ----------

def parse_block(toks, i, text, ends=()):
    nodes = []
    while i < len(toks):
        if toks[i][1] == ";":
            i += 1
        elif up(toks[i]) in ends:
            break
        else:
            node, i = parse_stmt(toks, i, text)
            nodes.append(node)
    return nodes, i


def expect(toks, i, *words):
    for w in words:
        if i >= len(toks) or up(toks[i]) != w:
            raise SQLError("Incorrect syntax near '%s', expected %s." % (toks[i][1] if i < len(toks) else "", w))
        i += 1
    return i


def statement_end(toks, i, first):
    depth, case, values, j = 0, 0, False, i + 1
    while j < len(toks):
        t, u = toks[j][1], up(toks[j])
        if t == "(":
            depth += 1
        elif t == ")":
            depth -= 1
        elif depth == 0 and t == ";":
            break
        elif depth == 0 and toks[j][0] == "word":
            prev = up(toks[j - 1])
            if u == "CASE":
                case += 1
            elif u == "END" and case:
                case -= 1
            elif u == "VALUES":
                values = True
            elif u in STARTS and not case:
                inside = (u == "SELECT" and first == "INSERT" and not values  # INSERT ... SELECT
                          or u == "SET" and first in ("UPDATE", "MERGE") or prev == "THEN")  # MERGE ... THEN UPDATE
                if not inside:
                    break
        j += 1
    return j


def parse_stmt(toks, i, text):
    kw = up(toks[i])
    nxt = up(toks[i + 1]) if i + 1 < len(toks) else ""
    if kw == "IF":
        j = i + 1
        depth = 0
        while j < len(toks) and not (depth == 0 and up(toks[j]) in STARTS):
            depth += (toks[j][1] == "(") - (toks[j][1] == ")")
            j += 1
        then, k = parse_stmt(toks, j, text)
        other = None
        if k < len(toks) and up(toks[k]) == "ELSE":
            other, k = parse_stmt(toks, k + 1, text)
        return ("if", toks[i + 1:j], then, other), k
    if kw == "BEGIN" and nxt == "TRY":
        body, j = parse_block(toks, i + 2, text, ("END",))
        j = expect(toks, j, "END", "TRY", "BEGIN", "CATCH")
        catch, j = parse_block(toks, j, text, ("END",))
        return ("try", body, catch), expect(toks, j, "END", "CATCH")
    if kw in ("BEGIN", "COMMIT", "ROLLBACK") and (kw != "BEGIN" or nxt in ("TRAN", "TRANSACTION")):
        return ("tran", kw), i + 1 + (nxt in ("TRAN", "TRANSACTION", "WORK"))
    if kw == "BEGIN":
        body, j = parse_block(toks, i + 1, text, ("END",))
        return ("block", body), expect(toks, j, "END")
    if kw == "CREATE" and nxt in ("PROC", "PROCEDURE"):
        j = i + 2
        while j < len(toks) and (toks[j][0] in ("word", "br") and up(toks[j]) != "AS" or toks[j][1] == "."):
            j += 1
        name = objname(toks[i + 2:j])
        k = j
        while k < len(toks) and up(toks[k]) != "AS":
            k += 1
        params = [t for t in toks[j:k] if t[1] not in ("(", ")")] if k > j and toks[j][1] == "(" else toks[j:k]
        if k + 1 >= len(toks):
            raise SQLError("Incorrect syntax near '%s'." % name)
        return ("proc", name, params, text[toks[k + 1][2]:]), len(toks)
    end = statement_end(toks, i, kw)
    if kw == "DROP" and nxt in ("PROC", "PROCEDURE"):
        return ("dropproc", objname(toks[i + 2:end])), end
    if kw == "EXEC":
        j = i + 1
        while j < end and (toks[j][0] in ("word", "br") or toks[j][1] == "."):
            j += 1
        return ("exec", objname(toks[i + 1:j]), toks[j:end]), end
    if kw == "SET" and nxt == "NOCOUNT":
        return ("nop",), end
    if kw == "THROW":
        return ("throw",), end
    return ("merge" if kw == "MERGE" else "sql", toks[i:end]), end


# ---------- rewriting T-SQL expressions for SQLite ----------

def for_xml(toks):
    """(SELECT a, b FROM t FOR XML PATH('row'), ROOT('rows')) as a SQLite subquery building that XML."""
    f = next((k for k in range(len(toks) - 1) if up(toks[k]) == "FOR" and up(toks[k + 1]) == "XML"), None)
    if f is None:
        return toks
    s, depth = f - 1, 0
    while s >= 0 and not (toks[s][1] == "(" and depth == 0):
        depth += (toks[s][1] == ")") - (toks[s][1] == "(")
        s -= 1
    if s < 0:
        raise SQLError("FOR XML is supported in a subquery only.")
    e = closing(toks, s)
    row, root = "row", None
    opts = toks[f + 2:e]
    for k in range(len(opts) - 2):
        if up(opts[k]) in ("PATH", "ROOT") and opts[k + 2][0] == "str":
            value = opts[k + 2][1].lstrip("Nn")[1:-1]
            if up(opts[k]) == "PATH":
                row = value
            else:
                root = value
    body, depth = toks[s + 2:f], 0
    frm = len(body)
    for k, t in enumerate(body):
        depth += (t[1] == "(") - (t[1] == ")")
        if depth == 0 and up(t) == "FROM":
            frm = k
            break
    inner, parts = [raw("SELECT")], []
    for n, item in enumerate(split_commas(body[:frm])):
        name = item[-1][1].strip("[]\"")
        expr = item[:-2] if len(item) > 2 and up(item[-2]) == "AS" else item
        inner += ([raw(",")] if n else []) + expr + [raw('AS "c%d"' % n)]
        parts.append("coalesce('<%s>' || t_xml(\"c%d\") || '</%s>', '')" % (name, n, name))
    xml = " || ".join(parts)
    if row:
        xml = "'<%s>' || %s || '</%s>'" % (row, xml, row)
    xml = "group_concat(%s, '')" % xml
    if root:
        xml = "'<%s>' || %s || '</%s>'" % (root, xml, root)
    return (toks[:s + 1] + [raw("SELECT CASE WHEN count(*) > 0 THEN %s END FROM (" % xml)] + inner + body[frm:]
            + [raw(")")] + toks[e:])


def select_aliases(toks):
    """SELECT name = expr, ... as SELECT expr AS name, ..."""
    out = list(toks)
    for p in range(len(out)):
        if up(out[p]) != "SELECT":
            continue
        q, depth, start = p + 1, 0, True
        while q < len(out):
            t = out[q]
            if depth == 0 and (t[1] == ")" or up(t) in ("FROM", "WHERE", "INTO", "ORDER", "GROUP", "UNION", "FOR")):
                break
            if depth == 0 and start and t[0] in ("word", "br") and q + 1 < len(out) and out[q + 1][1] == "=":
                end, d = q + 2, 0
                while end < len(out) and not (d == 0 and (out[end][1] in (",", ")") or
                                                          up(out[end]) in ("FROM", "WHERE"))):
                    d += (out[end][1] == "(") - (out[end][1] == ")")
                    end += 1
                out[q:end] = out[q + 2:end] + [raw("AS"), t]
                q = end
                start = False
                continue
            depth += (t[1] == "(") - (t[1] == ")")
            start = depth == 0 and t[1] == ","
            q += 1
    return out


def to_sql(toks):
    rewritten = for_xml(toks)
    while rewritten is not toks:
        toks, rewritten = rewritten, for_xml(rewritten)
    toks = select_aliases(toks)
    out, i = [], 0
    while i < len(toks):
        kind, t, _ = toks[i]
        u = up(toks[i])
        nxt = toks[i + 1][1] if i + 1 < len(toks) else ""
        if (u == "DBO" or t.lower() == "[dbo]") and nxt == ".":
            i += 2
            continue
        if u in ("SYS", "INFORMATION_SCHEMA") and nxt == "." and i + 2 < len(toks):
            out.append(u.lower() + "_" + toks[i + 2][1].lower())
            i += 3
            continue
        if u == "OBJECT_ID" and nxt == "(":
            e = closing(toks, i + 1)
            args = split_commas(toks[i + 2:e])
            sql = "(SELECT object_id FROM sys_objects WHERE object_id = t_objname(%s)" % to_sql(args[0])
            out.append(sql + (" AND type = %s)" % to_sql(args[1]) if len(args) > 1 else ")"))
            i = e + 1
            continue
        if u == "MAX" and i > 0 and toks[i - 1][1] == "(" and nxt == ")" and out:
            out.pop()
            i += 2
            continue
        if kind == "br":
            t = '"%s"' % t[1:-1].replace("]]", "]").replace('"', '""')
        elif kind == "str":
            t = t.lstrip("Nn")
        elif kind == "var":
            t = t.lower()
        elif u in RENAMES and nxt == "(":
            t = RENAMES[u]
        out.append(t)
        i += 1
    return " ".join(out)


def convert(value, typ):
    """A procedure argument as its declared type takes it."""
    if not isinstance(value, str) or typ not in INT_TYPES:
        return value
    try:
        return int(value) if value.strip() else 0
    except ValueError:
        raise SQLError("Conversion failed when converting the varchar value '%s' to data type %s."
                       % (value, typ.lower()))


# ---------- running statements on SQLite ----------

class Database:
    def __init__(self, folder, name):
        name = re.sub(r"\W", "_", name or "master")
        self.db = sqlite3.connect(os.path.join(folder, name + ".db"), timeout=30, isolation_level=None,
                                  check_same_thread=False)
        self.db.execute("PRAGMA journal_mode=WAL")
        self.db.executescript(SETUP)
        self.db.create_function("t_right", 2, lambda s, n: None if s is None else str(s)[-int(n):] if int(n) else "")
        self.db.create_function("t_objname", 1, lambda s: None if s is None else objname(tokens(s)))
        self.db.create_function("t_xml", 1, lambda s: None if s is None else
                                str(s).replace("&", "&amp;").replace("<", "&lt;").replace(">", "&gt;"))
        self.trancount = 0
        self.results = []
        self.caught = SQLError("THROW without parameters must be inside a CATCH block.")

    def run(self, text, variables=None):
        """Runs a batch; its results gather in self.results."""
        nodes, _ = parse_block(tokens(text), 0, text)
        for node in nodes:
            self.execute(node, dict(variables or {}))

    def query(self, sql, variables, keep=True):
        try:
            cur = self.db.execute(sql, variables)
        except (sqlite3.Error, sqlite3.Warning) as e:
            raise SQLError(str(e))
        if cur.description:
            result = ("rows", [d[0] for d in cur.description], cur.fetchall())
        else:
            result = ("done", max(cur.rowcount, 0))
        if keep:
            self.results.append(result)
        return result

    def value(self, expr_toks, variables):
        result = self.query("SELECT " + to_sql(expr_toks), variables, keep=False)
        return result[2][0][0]

    def execute(self, node, v):
        kind = node[0]
        if kind == "sql":
            self.query(to_sql(node[1]), v)
        elif kind == "if":
            cond = self.query("SELECT CASE WHEN %s THEN 1 ELSE 0 END" % to_sql(node[1]), v, keep=False)
            branch = node[2] if cond[2][0][0] else node[3]
            if branch:
                self.execute(branch, v)
        elif kind == "block":
            for n in node[1]:
                self.execute(n, v)
        elif kind == "try":
            try:
                for n in node[1]:
                    self.execute(n, v)
            except SQLError as e:
                self.caught = e
                for n in node[2]:
                    self.execute(n, v)
        elif kind == "tran":
            self.transaction(node[1])
        elif kind == "throw":
            raise self.caught
        elif kind == "proc":
            self.create_procedure(node)
        elif kind == "dropproc":
            if self.db.execute("DELETE FROM __procs WHERE name = ?", (node[1],)).rowcount == 0:
                raise SQLError("Cannot drop the procedure '%s', because it does not exist or you do not have "
                               "permission." % node[1])
        elif kind == "exec":
            args = {}
            for arg in split_commas(node[2]):
                if len(arg) < 3 or arg[0][0] != "var" or arg[1][1] != "=":
                    raise SQLError("Incorrect syntax near '%s': write @name = value." % arg[0][1])
                args[arg[0][1][1:].lower()] = self.value(arg[2:], v)
            self.call(node[1], args)
        elif kind == "merge":
            self.merge(node[1], v)

    def transaction(self, word):
        if word == "BEGIN":
            if self.trancount == 0:
                self.db.execute("BEGIN")
            self.trancount += 1
        elif word == "COMMIT":
            if self.trancount == 0:
                raise SQLError("The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.")
            self.trancount -= 1
            if self.trancount == 0:
                self.db.execute("COMMIT")
        else:
            if self.db.in_transaction:
                self.db.execute("ROLLBACK")
            self.trancount = 0

    def create_procedure(self, node):
        _, name, ptoks, body = node
        params = []
        for p in split_commas(ptoks):
            if not p or p[0][0] != "var":
                raise SQLError("Incorrect syntax near '%s'." % (p[0][1] if p else ","))
            eq = next((k for k, t in enumerate(p) if t[1] == "="), None)
            default = p[eq + 1:] if eq else None
            params.append([p[0][1][1:].lower(), up(p[1]) if len(p) > 1 else "", to_sql(default) if default else None])
        if self.db.execute("SELECT 1 FROM sys_objects WHERE object_id = ?", (name,)).fetchone():
            raise SQLError("There is already an object named '%s' in the database." % name)
        self.db.execute("INSERT INTO __procs VALUES (?, ?, ?)", (name, json.dumps(params), body))
        self.results.append(("done", 0))

    def call(self, name, args):
        row = self.db.execute("SELECT params, body FROM __procs WHERE name = ?", (name,)).fetchone()
        if row is None:
            raise SQLError("Could not find stored procedure '%s'." % name)
        params = json.loads(row[0])
        v = {}
        for pname, typ, default in params:
            if pname in args:
                v[pname] = convert(args.pop(pname), typ)
            elif default is not None:
                v[pname] = self.query("SELECT " + default, {}, keep=False)[2][0][0]
            else:
                raise SQLError("Procedure or function '%s' expects parameter '@%s', which was not supplied."
                               % (name, pname))
        if args:
            raise SQLError("@%s is not a parameter for procedure %s." % (next(iter(args)), name))
        self.run(row[1], v)

    def merge(self, toks, v):
        """MERGE target [AS] T USING (SELECT ...) [AS] S ON ... WHEN MATCHED THEN UPDATE SET ...
        WHEN NOT MATCHED THEN INSERT (...) VALUES (...)"""
        i = 1 + (up(toks[1]) == "INTO")
        target = toks[i]
        i += 1
        if up(toks[i]) == "AS":
            i += 1
        alias = toks[i] if up(toks[i]) != "USING" else target
        i = expect(toks, i + (up(toks[i]) != "USING"), "USING")
        e = closing(toks, i)
        source = self.query(to_sql(toks[i + 1:e]), v, keep=False)
        i = e + 1 + (up(toks[e + 1]) == "AS")
        salias = up(toks[i])
        i = expect(toks, i + 1, "ON")
        clauses = [[]]
        for t in toks[i:]:
            if up(t) == "WHEN":
                clauses.append([])
            clauses[-1].append(t)
        cond, update, insert = clauses[0], None, None
        for c in clauses[1:]:
            words = [up(t) for t in c]
            then = words.index("THEN")
            if "NOT" in words[:then]:
                insert = c[then + 2:]
            else:
                update = c[then + 3:]
                for a in split_commas(update):
                    if len(a) > 2 and a[1][1] == ".":
                        update = [t for t in update if t is not a[0] and t is not a[1]]

        def sourced(part):
            out, k = [], 0
            while k < len(part):
                if up(part[k]) == salias and k + 2 < len(part) and part[k + 1][1] == ".":
                    out.append(("var", "@__s_" + part[k + 2][1].strip("[]").lower(), -1))
                    k += 3
                else:
                    out.append(part[k])
                    k += 1
            return to_sql(out)

        table = "%s AS %s" % (to_sql([target]), to_sql([alias]))
        count = 0
        for row in source[2]:
            sv = dict(v, **{"__s_" + c.lower(): x for c, x in zip(source[1], row)})
            where = sourced(cond)
            if self.query("SELECT 1 FROM %s WHERE %s" % (table, where), sv, keep=False)[2]:
                if update:
                    count += self.query("UPDATE %s SET %s WHERE %s" % (table, sourced(update), where), sv, False)[1]
            elif insert:
                count += self.query("INSERT INTO %s %s" % (to_sql([target]), sourced(insert)), sv, False)[1]
        self.results.append(("done", count))


# ---------- TDS ----------

COLLATION = bytes.fromhex("0904d00034")


def b_varchar(s):
    return bytes([len(s)]) + s.encode("utf-16-le")


def us_varchar(s):
    return struct.pack("<H", len(s)) + s.encode("utf-16-le")


def done(status=0, count=0, cmd=0xC1):
    return b"\xfd" + struct.pack("<HHQ", status, cmd, count)


def error_token(message, number=50000):
    body = (struct.pack("<iBB", number, 1, 16) + us_varchar(message) + b_varchar("QUAMENIA-TDS") + b_varchar("")
            + struct.pack("<i", 1))
    return b"\xaa" + struct.pack("<H", len(body)) + body


def result_set(cols, rows):
    kinds = []
    for n in range(len(cols)):
        values = [r[n] for r in rows if r[n] is not None]
        if values and all(isinstance(x, int) for x in values):
            kinds.append("int")
        else:
            longest = max([len(str(x).encode("utf-16-le")) for x in values] or [0])
            kinds.append("max" if longest > 8000 else "str")
    out = b"\x81" + struct.pack("<H", len(cols))
    for name, kind in zip(cols, kinds):
        info = {"int": b"\x26\x08", "str": b"\xe7\x40\x1f" + COLLATION,
                "max": b"\xe7\xff\xff" + COLLATION}[kind]
        out += struct.pack("<IH", 0, 0x0009) + info + b_varchar(name or "")
    for r in rows:
        out += b"\xd1"
        for x, kind in zip(r, kinds):
            if kind == "int":
                out += b"\x00" if x is None else b"\x08" + struct.pack("<q", x)
            elif kind == "str":
                data = str(x).encode("utf-16-le") if x is not None else None
                out += b"\xff\xff" if data is None else struct.pack("<H", len(data)) + data
            else:
                data = str(x).encode("utf-16-le") if x is not None else None
                out += (b"\xff" * 8 if data is None else
                        struct.pack("<QI", len(data), len(data)) + data + b"\x00\x00\x00\x00")
    return out


def read_value(buf, p):
    """(value, next offset) of an RPC parameter's TYPE_INFO and value at p."""
    typ = buf[p]
    if typ in (0xE7, 0xA7):
        maxlen, = struct.unpack_from("<H", buf, p + 1)
        p += 8
        codec = "utf-16-le" if typ == 0xE7 else "latin-1"
        if maxlen == 0xFFFF:
            total, = struct.unpack_from("<Q", buf, p)
            p += 8
            if total == 0xFFFFFFFFFFFFFFFF:
                return None, p
            data = b""
            while True:
                n, = struct.unpack_from("<I", buf, p)
                p += 4
                if n == 0:
                    return data.decode(codec), p
                data += buf[p:p + n]
                p += n
        n, = struct.unpack_from("<H", buf, p)
        return (None, p + 2) if n == 0xFFFF else (buf[p + 2:p + 2 + n].decode(codec), p + 2 + n)
    if typ in (0x26, 0x24, 0x68):
        n = buf[p + 2]
        data = buf[p + 3:p + 3 + n]
        p += 3 + n
        if not n:
            return None, p
        if typ == 0x24:
            return str(uuid.UUID(bytes_le=data)), p
        return int.from_bytes(data, "little", signed=True), p
    raise SQLError("Parameter type 0x%02x is not supported." % typ)


class Connection(socketserver.BaseRequestHandler):
    folder = "."

    def recv_exact(self, n):
        data = b""
        while len(data) < n:
            chunk = self.request.recv(n - len(data))
            if not chunk:
                raise EOFError
            data += chunk
        return data

    def read_message(self):
        payload, kind = b"", None
        while True:
            head = self.recv_exact(8)
            kind = head[0]
            payload += self.recv_exact(struct.unpack(">H", head[2:4])[0] - 8)
            if head[1] & 0x01:
                return kind, payload

    def send(self, payload):
        size = self.packet_size - 8
        for n in range(0, max(len(payload), 1), size):
            chunk = payload[n:n + size]
            last = n + size >= len(payload)
            self.request.sendall(struct.pack(">BBHHBB", 4, 1 if last else 0, len(chunk) + 8, 0, 1, 0) + chunk)

    def handle(self):
        self.packet_size = 4096
        self.database = None
        try:
            while True:
                kind, payload = self.read_message()
                if kind == 0x12:
                    self.send(bytes.fromhex("00001a0006 01002000 01 0200210001 0300220000 0400220001 ff"
                                            "0f0007d00000 02 00 00".replace(" ", "")))
                elif kind == 0x10:
                    self.login(payload)
                elif kind == 0x01:
                    skip, = struct.unpack_from("<I", payload, 0)
                    self.batch(payload[skip:].decode("utf-16-le"), {})
                elif kind == 0x03:
                    self.rpc(payload)
                elif kind == 0x0E:
                    self.send(done(cmd=0))
                elif kind == 0x06:
                    self.send(done(0x20, cmd=0))
        except (EOFError, ConnectionError):
            pass

    def login(self, payload):
        self.packet_size = max(512, min(struct.unpack_from("<I", payload, 8)[0], 32767))
        offset, count = struct.unpack_from("<HH", payload, 68)
        name = payload[offset:offset + 2 * count].decode("utf-16-le") or "master"
        self.database = Database(self.folder, name)
        collation = b"\x07\x05" + COLLATION + b"\x00"
        ack = b"\x01\x74\x00\x00\x04" + b_varchar("QuameNia TDS stand-in") + b"\x0f\x00\x07\xd0"
        database = b"\x01" + b_varchar(name) + b_varchar("master")
        size = b"\x04" + b_varchar(str(self.packet_size)) + b_varchar("4096")
        self.send(b"\xe3" + struct.pack("<H", len(collation)) + collation
                  + b"\xad" + struct.pack("<H", len(ack)) + ack
                  + b"\xe3" + struct.pack("<H", len(database)) + database
                  + b"\xe3" + struct.pack("<H", len(size)) + size + done(cmd=0))

    def batch(self, text, variables, outputs=()):
        reply = self.service_broker(text, variables, outputs)
        if reply is not None:
            return self.send(reply)
        db = self.database
        db.results = []
        failure = None
        try:
            db.run(text, variables)
        except Exception as e:
            failure = str(e)
        out = b""
        for n, r in enumerate(db.results):
            more = 0x01 if n + 1 < len(db.results) or failure else 0
            if r[0] == "rows":
                out += result_set(r[1], r[2]) + done(0x10 | more, len(r[2]))
            else:
                out += done(0x10 | more, r[1], cmd=0xC3)
        if failure:
            out += error_token(failure) + done(0x02)
        self.send(out or done(cmd=0))

    def service_broker(self, text, variables, outputs):
        """The answers SqlDependency.Start needs; None for any other statement."""
        if "is_broker_enabled" in text:
            return (b"\x81\x01\x00" + struct.pack("<IH", 0, 9) + b"\x68\x01" + b_varchar("is_broker_enabled")
                    + b"\xd1\x01\x01" + done(0x10, 1))
        if "SqlQueryNotificationStoredProcedure" in text and "CREATE PROCEDURE" in text:
            return done(cmd=0)
        if "BEGIN DIALOG" in text:
            out = b""
            for n, name in outputs:
                out += (b"\xac" + struct.pack("<H", n) + b_varchar("@" + name) + b"\x01" + struct.pack("<IH", 0, 9)
                        + b"\x24\x10\x10" + uuid.uuid4().bytes_le)
            return out + done(cmd=0)
        m = re.search(r"WAITFOR\s*\(\s*RECEIVE.*TIMEOUT\s+@(\w+)", text, re.S | re.I)
        if m:
            timeout = variables.get(m.group(1).lower()) or 0
            if timeout and select.select([self.request], [], [], timeout / 1000.0)[0]:
                self.read_message()
                return done(0x20, cmd=0)
            return done(cmd=0)
        return None

    def rpc(self, payload):
        p, = struct.unpack_from("<I", payload, 0)
        n, = struct.unpack_from("<H", payload, p)
        if n == 0xFFFF:
            proc, p = struct.unpack_from("<H", payload, p + 2)[0], p + 4
        else:
            proc, p = payload[p + 2:p + 2 + 2 * n].decode("utf-16-le"), p + 2 + 2 * n
        p += 2
        params = []
        while p < len(payload):
            n = payload[p]
            name = payload[p + 1:p + 1 + 2 * n].decode("utf-16-le").lstrip("@").lower()
            status = payload[p + 1 + 2 * n]
            value, p = read_value(payload, p + 2 + 2 * n)
            params.append((name, status, value))
        if proc != 10 and str(proc).lower() != "sp_executesql":
            return self.send(error_token("Only sp_executesql is served by RPC.") + done(0x02))
        variables = {name: value for name, _, value in params[2:]}
        outputs = [(k + 2, name) for k, (name, status, _) in enumerate(params[2:]) if status & 1]
        self.batch(params[0][2], variables, outputs)


def apply(folder, name, path):
    db = Database(folder, name)
    with open(path, encoding="utf-8") as f:
        batches = re.split(r"^\s*GO\s*$", f.read(), flags=re.M | re.I)
    for text in batches:
        if text.strip():
            db.run(text)


def main():
    p = argparse.ArgumentParser(description="SQL Server stand-in (TDS over SQLite)")
    p.add_argument("--port", type=int, default=14330)
    p.add_argument("--data", required=True, help="folder of the SQLite files, one a database")
    p.add_argument("--apply", nargs=2, metavar=("DATABASE", "SCRIPT"))
    args = p.parse_args()
    os.makedirs(args.data, exist_ok=True)
    if args.apply:
        try:
            apply(args.data, *args.apply)
        except SQLError as e:
            sys.exit("%s: %s" % (args.apply[1], e))
        return
    Connection.folder = args.data
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    socketserver.ThreadingTCPServer.daemon_threads = True
    socketserver.ThreadingTCPServer(("127.0.0.1", args.port), Connection).serve_forever()


if __name__ == "__main__":
    main()
