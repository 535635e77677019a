"""Part of the OpenFAST and TurbSim STAND-INS (no simulation): reads their input files.

OpenFAST's .fst and TurbSim's .inp are alike: line 1 a banner, line 2 a title, then one
input a line as 'value  Key  - description', between '---' section lines.
"""


def read_input(path):
    """The title (line 2) and the values by key, as text."""
    with open(path, encoding="latin-1") as f:
        lines = f.read().splitlines()
    title = lines[1].strip() if len(lines) > 1 else ""
    values = {}
    for line in lines[2:]:
        parts = line.split()
        if len(parts) >= 2 and not line.lstrip().startswith(("-", "!", "=")):
            values.setdefault(parts[1], parts[0].strip('"'))
    return title, values


def number(values, key, default):
    try:
        return float(values[key])
    except (KeyError, ValueError):
        return default


def flag(values, key, default):
    v = values.get(key)
    return default if v is None else v.strip().lower() in ("true", "t", "1")
