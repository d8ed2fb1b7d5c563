# Shared by the Windows-tool stand-ins in this folder; not a stand-in itself. Every stand-in keeps
# its state in one folder, IXSALIO_STUBS (default $TMPDIR/ixsalio-stubs), and adds each call it
# gets to calls.log there as "<tool> <arguments>".
import os, sys

DIR = os.environ.get("IXSALIO_STUBS") or os.path.join(os.environ.get("TMPDIR") or "/tmp", "ixsalio-stubs")
TOOL = os.path.basename(sys.argv[0])
ARGS = sys.argv[1:]
# Console tools write in the OEM code page of the system's language: 850 in Portuguese, else 437.
OEM = "cp850" if (os.environ.get("LC_ALL") or os.environ.get("LANG") or "").startswith("pt") else "cp437"


def path(name):
    os.makedirs(DIR, exist_ok=True)
    return os.path.join(DIR, name)


def record():
    with open(path("calls.log"), "a", encoding="utf-8") as f:
        f.write(" ".join([TOOL] + ARGS) + "\n")


def out(text, enc=OEM):
    sys.stdout.buffer.write((text + "\n").encode(enc, "replace"))
    sys.stdout.flush()


def read(name, default=()):
    """The lines of a list in the folder; a missing list starts as the default."""
    if not os.path.exists(path(name)):
        write(name, default)
    with open(path(name), encoding="utf-8") as f:
        return [l.rstrip("\n") for l in f if l.strip()]


def write(name, rows):
    tmp = path(name + ".tmp")
    with open(tmp, "w", encoding="utf-8") as f:
        f.writelines(r + "\n" for r in rows)
    os.replace(tmp, path(name))


def fail(text, code=1, enc=OEM):
    out(text, enc)
    sys.exit(code)
