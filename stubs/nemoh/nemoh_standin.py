#!/usr/bin/env python3
# STAND-IN for the NEMOH program set (mesh, preProc, solver, postProc). It does no BEM solve.
#
# NEMOH is not served by any package registry here. ToolHost finds the NEMOH folder by a
# solver and a preprocessor in it and runs "nemoh:<role>" in the project folder, having made
# mesh/, results/, Motion/, ... there. The launchers beside this file carry the Windows
# names ToolHost looks for (mesh.exe, preProc.exe, solver.exe, postProc.exe) and call
# run(role). Each role reads its usual input in the project folder and writes a small
# output file in NEMOH's layout, with values taken from that input (no hydrodynamics:
# every coefficient is 0):
#   mesh      Mesh.cal + mesh/<geometry>  -> mesh/Hydrostatics.dat, mesh/KH.dat
#   preProc   Nemoh.cal                   -> results/FKForce.tec
#   solver    Nemoh.cal                   -> results/Forces.dat
#   postProc  Nemoh.cal                   -> results/RadiationCoefficients.tec, results/ExcitationForce.tec
import os
import sys


def fail(message):
    print(" " + message)
    sys.stdout.flush()
    sys.exit(2)


def read_lines(name):
    if not os.path.isfile(name):
        fail(f"Cannot open file '{name}': No such file or directory")
    with open(name, encoding="latin-1") as f:
        return f.read().splitlines()


def numbers(line):
    out = []
    for tok in line.split("!")[0].split():
        try:
            out.append(float(tok))
        except ValueError:
            break
    return out


def read_cal():
    """What Nemoh.cal says: bodies, dofs and forces counts, frequencies and directions."""
    cal = {"rho": 1000.0, "g": 9.81, "depth": 0.0, "dofs": 0, "forces": 0, "w": [], "beta": []}
    for line in read_lines("Nemoh.cal"):
        low = line.lower()
        v = numbers(line)
        if not v:
            continue
        if "! rho" in low:
            cal["rho"] = v[0]
        elif "! g" in low and "gravity" in low:
            cal["g"] = v[0]
        elif "! depth" in low:
            cal["depth"] = v[0]
        elif "number of degrees of freedom" in low:
            cal["dofs"] += int(v[0])
        elif "number of resulting generalised forces" in low:
            cal["forces"] += int(v[0])
        elif "number of wave frequencies" in low:
            n, lo, hi = (v[1:4] if "freq type" in low else v[0:3])
            cal["w"] = spaced(int(n), lo, hi)
        elif "number of wave directions" in low:
            cal["beta"] = spaced(int(v[0]), v[1], v[2])
    return cal


def spaced(n, lo, hi):
    return [lo] if n <= 1 else [lo + (hi - lo) * i / (n - 1) for i in range(n)]


def write(path, text):
    with open(path, "w", encoding="latin-1") as f:
        f.write(text)
    print(" Wrote " + path)


def mesh():
    cal = read_lines("Mesh.cal")
    name = cal[0].split("!")[0].strip()
    cog = (numbers(cal[3]) + [0.0, 0.0, 0.0])[:3] if len(cal) > 3 else [0.0, 0.0, 0.0]
    geo = read_lines(os.path.join("mesh", name))
    npoints, npanels = (int(x) for x in numbers(geo[0])[:2])
    points = [numbers(l)[-3:] for l in geo[1:1 + npoints]]
    wet = [p for p in points if p[2] <= 0] or points or [[0.0, 0.0, 0.0]]
    cb = [sum(p[i] for p in wet) / len(wet) for i in range(3)]
    print(f" Mesh stand-in: {name}, {npoints} points, {npanels} panels (no hydrostatics are computed).")
    write(os.path.join("mesh", "Hydrostatics.dat"),
          f" XF = {cb[0]:7.3f} - XG = {cog[0]:7.3f}\n"
          f" YF = {cb[1]:7.3f} - YG = {cog[1]:7.3f}\n"
          f" ZF = {cb[2]:7.3f} - ZG = {cog[2]:7.3f}\n"
          f" Displacement = {0.0:10.4E}\n"
          f" Waterplane area = {0.0:10.4E}\n")
    write(os.path.join("mesh", "KH.dat"), "".join(" ".join(f"{0.0:13.6E}" for _ in range(6)) + "\n" for _ in range(6)))


def table(title, zones, w, columns):
    text = f'VARIABLES="w (rad/s)"' + "".join(f' "{c}"' for c in columns) + "\n"
    for zone in zones:
        text += f'Zone t="{title} {zone}",F=POINT,I={len(w)}\n'
        text += "".join(f"{x:13.6E}" + "".join(f" {0.0:13.6E}" for _ in columns) + "\n" for x in w)
    return text


def pre_proc():
    cal = read_cal()
    print(f" preProc stand-in: {len(cal['w'])} frequencies, {len(cal['beta'])} directions.")
    cols = [f"{k}(F {i + 1})" for i in range(cal["forces"]) for k in ("abs", "angle")]
    write(os.path.join("results", "FKForce.tec"),
          table("Froude Krylov force - beta =", [f"{b:.4f} deg" for b in cal["beta"]], cal["w"], cols))


def solver():
    cal = read_cal()
    problems = cal["dofs"] + len(cal["beta"])
    print(f" Solver stand-in: {problems * len(cal['w'])} problems (none is solved).")
    lines = []
    for x in cal["w"]:
        for p in range(problems):
            lines.append(f"{x:13.6E} {p + 1:5d}" + "".join(f" {0.0:13.6E}" for _ in range(2 * cal["forces"])))
    write(os.path.join("results", "Forces.dat"), "\n".join(lines) + "\n")


def post_proc():
    cal = read_cal()
    print(f" postProc stand-in: rho = {cal['rho']:g}, g = {cal['g']:g}.")
    cols = [f"{k}{i + 1}" for i in range(cal["forces"]) for k in ("A", "B")]
    write(os.path.join("results", "RadiationCoefficients.tec"),
          table("Motion of body 1 in DoF", [str(d + 1) for d in range(cal["dofs"])], cal["w"], cols))
    cols = [f"{k}(F {i + 1})" for i in range(cal["forces"]) for k in ("abs", "angle")]
    write(os.path.join("results", "ExcitationForce.tec"),
          table("Diffraction force - beta =", [f"{b:.4f} deg" for b in cal["beta"]], cal["w"], cols))


ROLES = {"mesh": mesh, "preProc": pre_proc, "solver": solver, "postProc": post_proc}


def run(role):
    print(f" NEMOH {role} (stand-in: no BEM solve) in {os.getcwd()}")
    ROLES[role]()
    sys.exit(0)
