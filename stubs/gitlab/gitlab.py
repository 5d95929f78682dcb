#!/usr/bin/python3
"""GitLab stand-in for the Cloud Build Server (GitLabAPI.cs, Automobile.cs, m_fmServer.BuildFW.cs) on
127.0.0.1: the REST calls the code makes (PRIVATE-TOKEN header; the token is the code's placeholder
unless GITLAB_TOKEN says otherwise):
  GET projects/ (paged, newest first), GET/PUT (rename: path, name)/DELETE projects/:id,
  GET projects/:id/pipelines (newest first), GET projects/:id/pipelines/:pid/jobs (paged, newest first),
  GET projects/:id/jobs/:jid/artifacts (zip)
and the git repositories over smart HTTP through Debian's `git http-backend` (a push to a path
that does not exist creates the project, as GitLab does). A push of a branch whose commit holds a
.gitlab-ci.yml starts a pipeline: stages in order, jobs filtered by `rules` (if: with $VAR, "str",
==, !=, &&, ||, parentheses; when), each job's before_script + script run by bash in a fresh
checkout with the yml's variables and the CI_* variables, stubs/toolchain/bin on PATH and
ANDES_TOOLCHAIN set; `artifacts: paths/when` are zipped. State (projects, pipelines, repositories,
artifacts, job logs) lives in the folder given. Needs: python3-yaml, git (Debian packages).
Usage: gitlab.py STATE_DIR PORT
"""
import datetime, glob, http.server, json, os, queue, re, shutil, subprocess, sys, threading, urllib.parse, zipfile
import yaml

STATE, PORT = os.path.abspath(sys.argv[1]), int(sys.argv[2])
TOKEN = os.environ.get("GITLAB_TOKEN", "<GITLAB_TOKEN>")
TOOLCHAIN = os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "toolchain")
REPOS, DBFILE = os.path.join(STATE, "repos"), os.path.join(STATE, "gitlab.json")
lock, work = threading.RLock(), queue.Queue()
db = {"next": 1, "projects": {}, "pipelines": {}, "jobs": {}}


def now():
    return datetime.datetime.utcnow().strftime("%Y-%m-%dT%H:%M:%S.000Z")


def save():
    with open(DBFILE + ".tmp", "w") as f:
        json.dump(db, f, indent=1)
    os.replace(DBFILE + ".tmp", DBFILE)


def new_id():
    db["next"] += 1
    return db["next"] - 1


def git(*args, **kw):
    return subprocess.run(["git"] + list(args), capture_output=True, **kw)


def project_by_path(path):
    path = path.strip("/").lower()
    return next((p for p in db["projects"].values() if p["path_with_namespace"].lower() == path), None)


def project_json(p):
    url = "http://127.0.0.1:%d/%s" % (PORT, p["path_with_namespace"])
    return dict(p, name=p["path_with_namespace"].split("/")[-1], path=p["path_with_namespace"].split("/")[-1],
                default_branch="main", web_url=url, http_url_to_repo=url + ".git")


def create_project(path):
    pid = new_id()
    repo = os.path.join(REPOS, "%d.git" % pid)
    git("init", "-q", "--bare", "-b", "main", repo, check=True)
    git("-C", repo, "config", "http.receivepack", "true", check=True)
    p = {"id": pid, "path_with_namespace": path.strip("/"), "created_at": now()}
    db["projects"][str(pid)] = p
    save()
    return p


def refs(repo):
    out = git("-C", repo, "for-each-ref", "--format=%(refname) %(objectname)", "refs/heads").stdout.decode()
    return dict(line.split() for line in out.splitlines())


# --- pipelines

def rule_if(expr, env):
    toks = re.findall(r'\$\w+|"[^"]*"|\'[^\']*\'|==|!=|&&|\|\||\(|\)|null|\S+', expr)
    py = []
    for t in toks:
        if t.startswith("$"): py.append(repr(env.get(t[1:])))
        elif t[0] in "\"'": py.append(repr(t[1:-1]))
        elif t in ("==", "!=", "(", ")"): py.append(t)
        elif t == "&&": py.append("and")
        elif t == "||": py.append("or")
        elif t == "null": py.append("None")
        else: raise ValueError("unsupported rule: " + expr)
    # a lone $VAR is true when set and not empty
    return bool(eval(" ".join(py), {"__builtins__": {}}))


def job_when(job, env):
    if "rules" not in job:
        return job.get("when", "on_success")
    for r in job["rules"]:
        try:
            if "if" not in r or rule_if(r["if"], env):
                return r.get("when", "on_success")
        except Exception:
            continue
    return "never"


def lines(v):
    return [v] if isinstance(v, str) else list(v or [])


def start_pipeline(p, branch, sha):
    repo = os.path.join(REPOS, "%d.git" % p["id"])
    text = git("-C", repo, "show", "%s:.gitlab-ci.yml" % sha)
    if text.returncode:
        return
    try:
        ci = yaml.safe_load(text.stdout.decode("utf-8", "replace")) or {}
    except yaml.YAMLError:
        ci = {}
    variables = {k: str(v.get("value", "") if isinstance(v, dict) else v) for k, v in (ci.get("variables") or {}).items()}
    stages = [".pre"] + (ci.get("stages") or ["build", "test", "deploy"]) + [".post"]
    plid = new_id()
    env = dict(variables, CI="true", GITLAB_CI="true", CI_COMMIT_SHA=sha, CI_COMMIT_SHORT_SHA=sha[:8],
               CI_COMMIT_BRANCH=branch, CI_COMMIT_REF_NAME=branch, CI_DEFAULT_BRANCH="main",
               CI_PIPELINE_ID=str(plid), CI_PIPELINE_SOURCE="push", CI_PROJECT_ID=str(p["id"]),
               CI_PROJECT_PATH=p["path_with_namespace"], CI_PROJECT_NAME=p["path_with_namespace"].split("/")[-1],
               CI_PROJECT_NAMESPACE=p["path_with_namespace"].rsplit("/", 1)[0], CI_SERVER_URL="http://127.0.0.1:%d" % PORT)
    jobs = []
    for name, job in ci.items():
        if name.startswith(".") or not isinstance(job, dict) or "script" not in job:
            continue
        jenv = dict(env, **{k: str(v) for k, v in (job.get("variables") or {}).items()})
        when = job_when(job, jenv)
        if when != "never":
            jobs.append({"id": new_id(), "name": name, "stage": job.get("stage", "test"), "status": "created",
                         "when": when, "allow_failure": bool(job.get("allow_failure")), "pipeline": plid,
                         "project": p["id"], "script": lines(job.get("before_script", ci.get("before_script"))) + lines(job["script"]),
                         "artifacts": job.get("artifacts") or {}, "env": jenv, "created_at": now()})
    if not jobs:
        return
    jobs.sort(key=lambda j: stages.index(j["stage"]) if j["stage"] in stages else len(stages))
    for j in jobs:
        db["jobs"][str(j["id"])] = j
    db["pipelines"][str(plid)] = {"id": plid, "iid": plid, "project_id": p["id"], "ref": branch, "sha": sha,
                                  "status": "pending", "source": "push", "created_at": now(), "updated_at": now(),
                                  "web_url": "%s/%s/-/pipelines/%d" % (env["CI_SERVER_URL"], p["path_with_namespace"], plid),
                                  "jobs": [j["id"] for j in jobs]}
    save()
    work.put(plid)


def run_job(j, repo, sha):
    base = os.path.join(STATE, "builds", str(j["id"]))
    src = os.path.join(base, "src")
    shutil.rmtree(base, ignore_errors=True)
    os.makedirs(os.path.join(STATE, "logs"), exist_ok=True)
    log = os.path.join(STATE, "logs", "job-%d.log" % j["id"])
    ok = git("clone", "-q", repo, src).returncode == 0 and git("-C", src, "checkout", "-q", sha).returncode == 0
    env = dict(os.environ, **j["env"], CI_JOB_ID=str(j["id"]), CI_JOB_NAME=j["name"], CI_JOB_STAGE=j["stage"],
               CI_PROJECT_DIR=src, CI_BUILDS_DIR=base, ANDES_TOOLCHAIN=os.path.abspath(TOOLCHAIN),
               PATH=os.path.abspath(os.path.join(TOOLCHAIN, "bin")) + os.pathsep + os.environ.get("PATH", ""))
    with open(log, "w") as out:
        if ok:
            script = "set -eo pipefail\n" + "\n".join('echo "$ "%s\n%s' % (json.dumps(c), c) for c in j["script"])
            try:
                ok = subprocess.run(["bash", "-c", script], cwd=src, env=env, stdout=out, stderr=subprocess.STDOUT,
                                    timeout=3600).returncode == 0
            except subprocess.TimeoutExpired:
                ok = False
        out.write("Job %s\n" % ("succeeded" if ok else "failed"))
    art = j["artifacts"]
    if art.get("paths") and art.get("when", "on_success") in (("on_success", "always") if ok else ("on_failure", "always")):
        os.makedirs(os.path.join(STATE, "artifacts"), exist_ok=True)
        zpath = os.path.join(STATE, "artifacts", "%d.zip" % j["id"])
        with zipfile.ZipFile(zpath, "w", zipfile.ZIP_DEFLATED) as z:
            for pat in art["paths"]:
                for hit in glob.glob(os.path.join(src, pat), recursive=True):
                    for root, dirs, files in os.walk(hit) if os.path.isdir(hit) else [(os.path.dirname(hit), [], [os.path.basename(hit)])]:
                        for f in files:
                            z.write(os.path.join(root, f), os.path.relpath(os.path.join(root, f), src))
        j["artifacts_file"] = zpath
    shutil.rmtree(base, ignore_errors=True)
    return ok


def runner():
    while True:
        plid = work.get()
        with lock:
            pl = db["pipelines"].get(str(plid))
            if not pl:
                continue
            pl["status"] = "running"
            save()
        repo, failed = os.path.join(REPOS, "%d.git" % pl["project_id"]), False
        for jid in pl["jobs"]:
            j = db["jobs"][str(jid)]
            if j["when"] == "manual" or (j["when"] == "on_success" and failed) or (j["when"] == "on_failure" and not failed):
                j["status"] = "manual" if j["when"] == "manual" else "skipped"
                continue
            with lock:
                j["status"], j["started_at"] = "running", now()
                save()
            ok = run_job(j, repo, pl["sha"])
            with lock:
                j["status"], j["finished_at"] = "success" if ok else "failed", now()
                failed = failed or (not ok and not j["allow_failure"])
                save()
        with lock:
            pl["status"], pl["updated_at"] = "failed" if failed else "success", now()
            save()


# --- HTTP

class Handler(http.server.BaseHTTPRequestHandler):
    def log_message(self, fmt, *args):
        sys.stderr.write("%s %s\n" % (now(), fmt % args))

    def reply(self, code, body=None, ctype="application/json", headers=()):
        data = body if isinstance(body, bytes) else json.dumps(body).encode()
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        for k, v in headers:
            self.send_header(k, v)
        self.end_headers()
        self.wfile.write(data)

    def body(self):
        if self.headers.get("Transfer-Encoding", "").lower() == "chunked":
            data = b""
            while True:
                n = int(self.rfile.readline().split(b";")[0], 16)
                if n == 0:
                    self.rfile.readline()
                    return data
                data += self.rfile.read(n)
                self.rfile.readline()
        return self.rfile.read(int(self.headers.get("Content-Length") or 0))

    def route(self, method):
        url = urllib.parse.urlsplit(self.path)
        path = urllib.parse.unquote(url.path)
        if path.startswith("/api/v4/"):
            return self.api(method, path[8:].strip("/"), urllib.parse.parse_qs(url.query))
        m = re.match(r"^/(.+?)(?:\.git)?(/(?:info/refs|git-upload-pack|git-receive-pack|HEAD|objects/.+))$", path)
        if not m:
            return self.reply(404, {"message": "404 Not Found"})
        return self.git(method, m.group(1), m.group(2), url.query)

    do_GET = lambda self: self.route("GET")
    do_POST = lambda self: self.route("POST")
    do_PUT = lambda self: self.route("PUT")
    do_DELETE = lambda self: self.route("DELETE")

    def api(self, method, path, query):
        if self.headers.get("PRIVATE-TOKEN") != TOKEN:
            return self.reply(401, {"message": "401 Unauthorized"})
        page, per = int(query.get("page", ["1"])[0]), min(int(query.get("per_page", ["20"])[0]), 100)
        paged = lambda items: items[(page - 1) * per:page * per]
        with lock:
            if method == "GET" and path == "projects":
                items = sorted(db["projects"].values(), key=lambda p: -p["id"])
                return self.reply(200, [project_json(p) for p in paged(items)])
            m = re.match(r"^projects/(\d+)(/.*)?$", path)
            p = m and db["projects"].get(m.group(1))
            if not p:
                return self.reply(404, {"message": "404 Project Not Found"})
            rest = m.group(2) or ""
            pls = sorted((x for x in db["pipelines"].values() if x["project_id"] == p["id"]), key=lambda x: -x["id"])
            if rest == "" and method == "GET":
                return self.reply(200, project_json(p))
            if rest == "" and method == "DELETE":
                del db["projects"][str(p["id"])]
                for pl in pls:
                    for jid in pl["jobs"]:
                        j = db["jobs"].pop(str(jid), {})
                        if j.get("artifacts_file") and os.path.exists(j["artifacts_file"]):
                            os.remove(j["artifacts_file"])
                    del db["pipelines"][str(pl["id"])]
                save()
                shutil.rmtree(os.path.join(REPOS, "%d.git" % p["id"]), ignore_errors=True)
                return self.reply(202, {"message": "202 Accepted"})
            if rest == "" and method == "PUT":
                raw = self.body().decode()
                try:
                    req = json.loads(raw)
                except ValueError:
                    req = {k: v[0] for k, v in urllib.parse.parse_qs(raw).items()}
                new = p["path_with_namespace"].rsplit("/", 1)[0] + "/" + req.get("path", p["path_with_namespace"].split("/")[-1])
                other = project_by_path(new)
                if other and other is not p:
                    return self.reply(400, {"message": {"path": ["has already been taken"]}})
                p["path_with_namespace"] = new
                save()
                return self.reply(200, project_json(p))
            if method == "GET" and rest == "/pipelines":
                keys = ("id", "iid", "project_id", "sha", "ref", "status", "source", "created_at", "updated_at", "web_url")
                return self.reply(200, [{k: pl[k] for k in keys} for pl in paged(pls)])
            m = re.match(r"^/pipelines/(\d+)/jobs$", rest)
            if method == "GET" and m:
                pl = db["pipelines"].get(m.group(1))
                if not pl or pl["project_id"] != p["id"]:
                    return self.reply(404, {"message": "404 Not found"})
                keys = ("id", "name", "stage", "status", "allow_failure", "created_at")
                return self.reply(200, [dict({k: db["jobs"][str(j)].get(k) for k in keys},
                                             pipeline={"id": pl["id"], "ref": pl["ref"], "sha": pl["sha"], "status": pl["status"]})
                                        for j in paged(pl["jobs"][::-1])])
            m = re.match(r"^/jobs/(\d+)/artifacts$", rest)
            if method == "GET" and m:
                j = db["jobs"].get(m.group(1))
                if not j or j["project"] != p["id"] or not os.path.isfile(j.get("artifacts_file", "")):
                    return self.reply(404, {"message": "404 Not Found"})
                with open(j["artifacts_file"], "rb") as f:
                    return self.reply(200, f.read(), "application/zip",
                                      [("Content-Disposition", 'attachment; filename="artifacts.zip"')])
        return self.reply(404, {"error": "404 Not Found"})

    def git(self, method, name, rest, query):
        push = rest == "/git-receive-pack" or "service=git-receive-pack" in query
        with lock:
            p = project_by_path(name)
            if not p and push and rest == "/info/refs":
                p = create_project(name)
        if not p:
            return self.reply(404, b"Repository not found.\n", "text/plain")
        repo = os.path.join(REPOS, "%d.git" % p["id"])
        data = self.body() if method == "POST" else b""
        before = refs(repo) if method == "POST" and push else None
        user = "CloudBuildServer"
        env = dict(os.environ, GIT_PROJECT_ROOT=REPOS, GIT_HTTP_EXPORT_ALL="1", PATH_INFO="/%d.git%s" % (p["id"], rest),
                   QUERY_STRING=query, REQUEST_METHOD=method, CONTENT_TYPE=self.headers.get("Content-Type", ""),
                   REMOTE_USER=user, REMOTE_ADDR=self.client_address[0], GIT_PROTOCOL=self.headers.get("Git-Protocol", ""),
                   HTTP_CONTENT_ENCODING=self.headers.get("Content-Encoding", ""))
        res = subprocess.run(["git", "http-backend"], input=data, env=env, capture_output=True)
        # the pipeline of a push exists before the push returns
        if before is not None and res.returncode == 0:
            with lock:
                if str(p["id"]) in db["projects"]:
                    for ref, sha in refs(repo).items():
                        if before.get(ref) != sha:
                            start_pipeline(p, ref[len("refs/heads/"):], sha)
        head, _, body = res.stdout.partition(b"\r\n\r\n")
        status, headers = 200, []
        for line in head.decode("latin-1").split("\r\n"):
            k, _, v = line.partition(":")
            if k.lower() == "status":
                status = int(v.split()[0])
            elif k:
                headers.append((k, v.strip()))
        self.send_response(status)
        for k, v in headers:
            self.send_header(k, v)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    os.makedirs(REPOS, exist_ok=True)
    if os.path.exists(DBFILE):
        db = json.load(open(DBFILE))
        for pl in db["pipelines"].values():
            if pl["status"] in ("pending", "running"):
                pl["status"] = "canceled"
    threading.Thread(target=runner, daemon=True).start()
    server = http.server.ThreadingHTTPServer(("127.0.0.1", PORT), Handler)
    print("GitLab stand-in on http://127.0.0.1:%d (state %s)" % (PORT, STATE), flush=True)
    server.serve_forever()
