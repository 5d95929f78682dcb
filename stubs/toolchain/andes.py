#!/usr/bin/python3
"""Stand-in for the Andes nds32le-elf toolchain (gcc, objcopy, objdump) that the Cloud Build
Server's build session and the GitLab stand-in's jobs call; bin/ holds links named as the tools.

gcc -c runs a C preprocessor over the source (#include, #define/#undef, #if/#ifdef/#ifndef/#elif/
#else/#endif, #error) and writes an object whose code bytes are the active source lines; GCC-style
messages on a failing source ("file:line:col: error: #error ...", "fatal error: x.h: No such file or
directory"), exit 1. -MMD/-MF/-MT/-MP write the dependency file. gcc without -c links the objects
(placed one after another, 4-byte aligned, from the ORIGIN of the -T linker script, else 0).
objcopy -O ihex writes the linked image as Intel HEX; objdump lists sections and code words.
Objects and linked files are JSON. Paths /cygdrive/X/... and /cygdrive//abs are read as /... and
/abs (drive letters dropped, as MONO_IOMAP does).
"""
import json, os, re, sys


def cyg(p):
    m = re.match(r"/cygdrive/(?:[A-Za-z](?=/))?(/.*)$", p)
    return m.group(1) if m else p


def fail(msg):
    sys.stderr.write(msg + "\n")
    sys.exit(1)


class Pre:
    """The preprocessor part of gcc -c: active lines, headers read, first error."""

    def __init__(self, incs, defs):
        self.incs, self.defs, self.deps, self.out, self.once = incs, dict(defs), [], [], set()

    def eval(self, expr, where):
        expr = re.sub(r"\bdefined\s*\(\s*(\w+)\s*\)|\bdefined\s+(\w+)",
                      lambda m: "1" if (m.group(1) or m.group(2)) in self.defs else "0", expr)
        for _ in range(50):
            new = re.sub(r"\b[A-Za-z_]\w*\b", lambda m: "(%s)" % self.defs[m.group(0)].strip()
                         if self.defs.get(m.group(0), "").strip() else m.group(0), expr)
            if new == expr:
                break
            expr = new
        expr = re.sub(r"\b(0[xX][0-9a-fA-F]+|\d+)[uUlL]*\b", r"\1", expr)
        expr = re.sub(r"\b[A-Za-z_]\w*\b", "0", expr)
        expr = expr.replace("&&", " and ").replace("||", " or ")
        expr = re.sub(r"!(?!=)", " not ", expr).replace("/", "//")
        try:
            return bool(eval(expr, {"__builtins__": {}}))
        except Exception:
            fail("%s: error: invalid #if expression" % where)

    def run(self, path, depth=0):
        if depth > 100:
            fail("%s: error: #include nested too deeply" % path)
        with open(path, encoding="utf-8", errors="replace") as f:
            text = f.read()
        text = re.sub(r"\\\r?\n", "", text)
        text = re.sub(r"/\*.*?\*/", lambda m: "\n" * m.group(0).count("\n"), text, flags=re.S)
        stack = []  # [this branch active, a branch taken, parent active]
        for no, line in enumerate(text.split("\n"), 1):
            line = re.sub(r'//.*$', "", line) if '"' not in line else line
            live = all(s[0] for s in stack)
            m = re.match(r"\s*#\s*(\w+)\s*(.*?)\s*$", line)
            if not m:
                if live and line.strip():
                    self.out.append(line.strip())
                continue
            d, arg, where = m.group(1), m.group(2), "%s:%d:1" % (path, no)
            if d in ("ifdef", "ifndef"):
                c = live and ((arg.split()[0] in self.defs) == (d == "ifdef"))
                stack.append([c, c, live])
            elif d == "if":
                c = live and self.eval(arg, where)
                stack.append([c, c, live])
            elif d == "elif":
                if not stack:
                    fail("%s: error: #elif without #if" % where)
                s = stack[-1]
                c = s[2] and not s[1] and self.eval(arg, where)
                s[0], s[1] = c, s[1] or c
            elif d == "else":
                if not stack:
                    fail("%s: error: #else without #if" % where)
                s = stack[-1]
                s[0], s[1] = s[2] and not s[1], True
            elif d == "endif":
                if not stack:
                    fail("%s: error: #endif without #if" % where)
                stack.pop()
            elif not live:
                continue
            elif d == "error":
                fail("%s: error: #error %s" % (where, arg))
            elif d == "warning":
                sys.stderr.write("%s: warning: #warning %s\n" % (where, arg))
            elif d == "define":
                n = re.match(r"(\w+)(\([^)]*\))?\s*(.*)", arg)
                self.defs[n.group(1)] = "" if n.group(2) else n.group(3)
            elif d == "undef":
                self.defs.pop(arg.split()[0], None)
            elif d == "pragma" and arg == "once":
                self.once.add(os.path.abspath(path))
            elif d == "include":
                n = re.match(r'"([^"]+)"|<([^>]+)>', arg)
                if not n:
                    fail("%s: error: #include expects \"FILENAME\" or <FILENAME>" % where)
                name = n.group(1) or n.group(2)
                dirs = ([os.path.dirname(path)] if n.group(1) else []) + self.incs
                hit = next((os.path.join(x, name) for x in dirs if os.path.isfile(os.path.join(x, name))), None)
                if hit is None:
                    if n.group(2):
                        continue  # the toolchain's own system headers are not modelled
                    fail("%s: fatal error: %s: No such file or directory\ncompilation terminated." % (where, name))
                if os.path.abspath(hit) in self.once:
                    continue
                if hit not in self.deps:
                    self.deps.append(hit)
                self.run(hit, depth + 1)
            if all(s[0] for s in stack):
                self.out.append("#" + d + " " + arg)
        if stack:
            fail("%s: error: unterminated #if" % path)


def gcc(args):
    incs, defs, srcs, objs, out, mf, mt, mp, script, compile_only = [], {}, [], [], None, None, [], False, None, False
    i = 0
    while i < len(args):
        a = args[i]
        opt = next((o for o in ("-I", "-D", "-U", "-o", "-MF", "-MT", "-MQ", "-T") if a.startswith(o)), None)
        if opt:
            v = args[i + 1] if a == opt else a[len(opt):]
            i += 2 if a == opt else 1
            if opt == "-I": incs.append(cyg(v))
            elif opt == "-D": k, _, val = v.partition("="); defs[k] = val or "1"
            elif opt == "-U": defs.pop(v, None)
            elif opt == "-o": out = v
            elif opt == "-MF": mf = v
            elif opt in ("-MT", "-MQ"): mt.append(v)
            else: script = cyg(v)
            continue
        i += 1
        if a == "-c":
            compile_only = True
        elif a == "-MP":
            mp = True
        elif a.startswith("-"):
            continue
        elif a.endswith(".o"):
            objs.append(cyg(a))
        else:
            srcs.append(cyg(a))
    if compile_only:
        if len(srcs) != 1:
            fail("nds32le-elf-gcc: fatal error: no input files" if not srcs else
                 "nds32le-elf-gcc: fatal error: cannot specify -o with -c and multiple files")
        src = srcs[0]
        if not os.path.isfile(src):
            fail("nds32le-elf-gcc: error: %s: No such file or directory\nnds32le-elf-gcc: fatal error: no input files" % src)
        out = out or os.path.splitext(os.path.basename(src))[0] + ".o"
        p = Pre(incs, defs)
        p.run(src)
        with open(out, "w") as f:
            json.dump({"source": src, "code": "\n".join(p.out).encode().hex()}, f)
        if mf:
            rules = "%s: %s\n" % (" ".join(mt) or out, " \\\n ".join([src] + p.deps))
            rules += "".join("\n%s:\n" % d for d in p.deps) if mp else ""
            with open(mf, "w") as f:
                f.write(rules)
        return
    if not objs or not out:
        fail("nds32le-elf-gcc: fatal error: no input files")
    base = 0
    if script:
        if not os.path.isfile(script):
            fail("nds32le-elf-ld: cannot open linker script file %s: No such file or directory\n"
                 "collect2: error: ld returned 1 exit status" % script)
        m = re.search(r"ORIGIN\s*=\s*(0[xX][0-9a-fA-F]+|\d+)", open(script).read())
        base = int(m.group(1), 0) if m else 0
    image, sections = b"", []
    for o in objs:
        if not os.path.isfile(o):
            fail("nds32le-elf-ld: cannot find %s: No such file or directory\n"
                 "collect2: error: ld returned 1 exit status" % o)
        code = bytes.fromhex(json.load(open(o))["code"])
        code += b"\0" * (-len(code) % 4)
        sections.append({"name": os.path.basename(o), "addr": base + len(image), "size": len(code)})
        image += code
    with open(out, "w") as f:
        json.dump({"base": base, "sections": sections, "image": image.hex()}, f)


def load_linked(path):
    try:
        d = json.load(open(path))
        return d["base"], d["sections"], bytes.fromhex(d["image"])
    except (OSError, ValueError, KeyError):
        fail("nds32le-elf-objcopy: %s: file format not recognized" % path)


def objcopy(args):
    files = [cyg(a) for a in args if not a.startswith("-") and a not in ("ihex", "binary")]
    if "ihex" not in args or len(files) != 2:
        fail("nds32le-elf-objcopy: only -O ihex IN OUT is supported")
    base, _, image = load_linked(files[0])
    lines, upper = [], None

    def rec(addr, typ, data):
        b = bytes([len(data), addr >> 8 & 255, addr & 255, typ]) + data
        lines.append(":" + (b + bytes([-sum(b) & 255])).hex().upper())
    for off in range(0, len(image), 16):
        addr = base + off
        if addr >> 16 != upper:
            upper = addr >> 16
            rec(0, 4, upper.to_bytes(2, "big"))
        rec(addr & 0xFFFF, 0, image[off:off + 16])
    rec(0, 1, b"")
    with open(files[1], "w", newline="\r\n") as f:
        f.write("\n".join(lines) + "\n")


def objdump(args):
    files = [cyg(a) for a in args if not a.startswith("-")]
    if not files:
        fail("nds32le-elf-objdump: no input file")
    base, sections, image = load_linked(files[0])
    print("\n%s:     file format elf32-nds32le\n\n\nDisassembly of section .text:\n" % files[0])
    for s in sections:
        print("%08x <%s>:" % (s["addr"], s["name"]))
        for a in range(s["addr"], s["addr"] + s["size"], 4):
            w = image[a - base:a - base + 4]
            print("%8x:\t%s \t.word\t0x%08x" % (a, " ".join("%02x" % x for x in w), int.from_bytes(w, "little")))
        print()


if __name__ == "__main__":
    tool = os.path.basename(sys.argv[0]).rsplit("-", 1)[-1]
    {"gcc": gcc, "objcopy": objcopy, "objdump": objdump}.get(tool, lambda a: fail("unknown tool " + tool))(sys.argv[1:])
