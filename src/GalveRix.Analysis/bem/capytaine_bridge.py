#!/usr/bin/env python3
"""Capytaine bridge: the BEM solve behind BemRunner.

Run as  python capytaine_bridge.py <request.json>  (BemRunner writes the request to a
temporary file, which keeps the panel coordinates off the command line). The request:

    name      body name (default "hull")
    output    the .h5 file to write (BemRunner always sets it)
    panels    the hull surface: a list of panels, each 3 or 4 points [x, y, z] (m, z up,
              still water at z = 0); only the part below the water is solved
    cog       centre of gravity [x, y, z], also the rotation centre (default [0, 0, 0])
    omega     wave frequencies (rad/s)
    headings  wave directions (deg, default [0])
    depth     water depth (m); absent, 0 or negative is infinite depth
    rho, g    water density and gravity (default 1025, 9.81)

Stdout carries one JSON object a line: {"progress": "<stage>"} while it works, then
{"result": {ok, message, ...}}. The result names the .h5 it wrote, which holds the
coefficients of the six rigid-body dofs in the BEMIO (WEC-Sim) layout, normalised as
BEMIO does. A missing package shows as Python's "No module named ..." on stderr.
"""
import json
import math
import sys

import numpy as np
import h5py
import capytaine as cpt
from capytaine.bem.airy_waves import froude_krylov_force

DOFS = ["Surge", "Sway", "Heave", "Roll", "Pitch", "Yaw"]


def say(**message):
    print(json.dumps(message), flush=True)


def mesh_of(panels, name):
    """Panels as lists of points -> vertices and quadrilateral faces (a triangle repeats its
    first vertex, as Capytaine stores triangles)."""
    index, vertices, faces = {}, [], []
    for panel in panels:
        ids = []
        for p in panel:
            key = tuple(round(float(c), 9) for c in p)
            if key not in index:
                index[key] = len(vertices)
                vertices.append(key)
            ids.append(index[key])
        if len(ids) == 3:
            ids.append(ids[0])
        if len(ids) != 4:
            raise ValueError(f"a panel has {len(ids)} points; 3 or 4 are expected")
        faces.append(ids)
    return cpt.Mesh(vertices=np.array(vertices, dtype=float), faces=np.array(faces, dtype=int), name=name)


def text(value):
    """A fixed-length string, as BEMIO writes its text fields."""
    return np.bytes_(value.encode("utf-8"))


def dataset(group, name, data, description, units):
    d = group.create_dataset(name, data=data)
    d.attrs["description"] = description
    d.attrs["units"] = units


def complex_sets(group, values, what, units):
    """re, im, mag and phase of a complex array, as BEMIO stores excitation forces."""
    dataset(group, "re", values.real, "Real component of " + what, units)
    dataset(group, "im", values.imag, "Imaginary component of " + what, units)
    dataset(group, "mag", np.abs(values), "Magnitude of " + what, units)
    dataset(group, "phase", np.angle(values), "Phase angle of " + what, "rad")


def write_bemio(path, name, rho, g, depth, omega, headings, cog, hydro, A, Ainf, B, Fk, Fd):
    """The BEMIO layout (h5py order): added_mass/all [6, 6, nw], excitation/* [6, ndir, nw]."""
    with h5py.File(path, "w") as f:
        f.create_dataset("bem_data/code", data=text("Capytaine " + getattr(cpt, "__version__", "")))
        sp = f.create_group("simulation_parameters")
        dataset(sp, "scaled", 0, "", "")
        dataset(sp, "g", g, "Gravitational acceleration", "m/s^2")
        dataset(sp, "rho", rho, "Water density", "kg/m^3")
        dataset(sp, "w", omega, "Wave frequencies", "rad/s")
        dataset(sp, "T", 2 * np.pi / omega, "Wave periods", "s")
        if math.isinf(depth):
            sp.create_dataset("water_depth", data=text("infinite"))
        else:
            dataset(sp, "water_depth", depth, "Water depth", "m")
        dataset(sp, "wave_dir", headings, "Wave direction", "deg")

        body = f.create_group("body1")
        props = body.create_group("properties")
        props.create_dataset("name", data=text(name))
        dataset(props, "body_number", 1, "Number of rigid body from the BEM simulation", "")
        dataset(props, "cg", np.asarray(cog, dtype=float), "Center of gravity", "m")
        dataset(props, "cb", np.asarray(hydro["center_of_buoyancy"], dtype=float), "Center of buoyancy", "m")
        dataset(props, "disp_vol", float(hydro["disp_volume"]), "Displaced volume", "m^3")
        dataset(props, "dof", 6, "Degrees of freedom", "")
        dataset(props, "dof_start", 1, "Degrees of freedom", "")
        dataset(props, "dof_end", 6, "Degrees of freedom", "")

        hc = body.create_group("hydro_coeffs")
        dataset(hc, "linear_restoring_stiffness", np.asarray(hydro["hydrostatic_stiffness"], dtype=float) / (rho * g),
                "Hydrostatic stiffness matrix (normalized by rho*g)", "N/m")
        am = hc.create_group("added_mass")
        dataset(am, "all", A / rho, "Added mass (normalized by rho)", "kg")
        dataset(am, "inf_freq", Ainf / rho, "Infinite frequency added mass (normalized by rho)", "kg")
        rd = hc.create_group("radiation_damping")
        dataset(rd, "all", B / (rho * omega), "Radiation damping (normalized by rho*w)", "N-s/m")
        # Capytaine's time factor is exp(-iwt), BEMIO's (WAMIT's) exp(+iwt): conjugate
        ex = hc.create_group("excitation")
        complex_sets(ex, np.conj(Fk + Fd) / (rho * g), "excitation force (normalized by rho*g)", "N")
        complex_sets(ex.create_group("froude-krylov"), np.conj(Fk) / (rho * g),
                     "Froude-Krylov force (normalized by rho*g)", "N")
        complex_sets(ex.create_group("scattering"), np.conj(Fd) / (rho * g),
                     "scattering force (normalized by rho*g)", "N")


def solve(request):
    name = request.get("name") or "hull"
    output = request["output"]
    rho = float(request.get("rho") or 1025.0)
    g = float(request.get("g") or 9.81)
    depth = float(request.get("depth") or 0.0)
    depth = depth if depth > 0 else math.inf
    cog = [float(c) for c in (request.get("cog") or [0.0, 0.0, 0.0])]
    omega = np.array([float(w) for w in request.get("omega") or []])
    headings = np.array([float(h) for h in request.get("headings") or [0.0]])
    if len(omega) == 0:
        return {"ok": False, "message": "No wave frequencies (omega) were given."}
    if not request.get("panels"):
        return {"ok": False, "message": "No hull panels were given."}

    mesh = mesh_of(request["panels"], name)
    say(progress=f"Mesh: {mesh.nb_faces} panels")
    body = cpt.FloatingBody(mesh=mesh, dofs=cpt.rigid_body_dofs(rotation_center=cog),
                            center_of_mass=cog, name=name).immersed_part()
    if body.mesh.nb_faces == 0:
        return {"ok": False, "message": "No panel of the hull is below the water (z < 0)."}

    say(progress="Hydrostatics")
    hydro = body.compute_hydrostatics(rho=rho, g=g)

    solver = cpt.BEMSolver()
    env = dict(water_depth=depth, rho=rho, g=g)
    nw, nd = len(omega), len(headings)
    A = np.zeros((6, 6, nw)); B = np.zeros((6, 6, nw))
    Fk = np.zeros((6, nd, nw), dtype=complex); Fd = np.zeros((6, nd, nw), dtype=complex)
    for k, w in enumerate(omega):
        say(progress=f"Radiation and diffraction, frequency {k + 1} of {nw} ({w:g} rad/s)")
        for j, dof in enumerate(DOFS):
            r = solver.solve(cpt.RadiationProblem(body=body, radiating_dof=dof, omega=w, **env))
            for i, influenced in enumerate(DOFS):
                A[i, j, k] = r.added_masses[influenced]
                B[i, j, k] = r.radiation_dampings[influenced]
        for d, beta in enumerate(headings):
            problem = cpt.DiffractionProblem(body=body, wave_direction=math.radians(beta), omega=w, **env)
            fd = solver.solve(problem).forces
            fk = froude_krylov_force(problem)
            for i, influenced in enumerate(DOFS):
                Fd[i, d, k] = fd[influenced]
                Fk[i, d, k] = fk[influenced]

    say(progress="Infinite-frequency added mass")
    if math.isinf(depth):
        Ainf = np.zeros((6, 6))
        for j, dof in enumerate(DOFS):
            r = solver.solve(cpt.RadiationProblem(body=body, radiating_dof=dof, omega=np.inf, **env))
            for i, influenced in enumerate(DOFS):
                Ainf[i, j] = r.added_masses[influenced]
    else:
        # Capytaine solves the infinite frequency in infinite depth only: the highest frequency stands in
        Ainf = A[:, :, int(np.argmax(omega))].copy()

    say(progress="Writing " + output)
    write_bemio(output, name, rho, g, depth, omega, headings, cog, hydro, A, Ainf, B, Fk, Fd)
    return {
        "ok": True,
        "message": f"{name}: {nw} frequencies x {nd} headings solved with Capytaine {getattr(cpt, '__version__', '')}; written to {output}.",
        "name": name,
        "output": output,
        "panels": int(body.mesh.nb_faces),
        "omega": omega.tolist(),
        "headings": headings.tolist(),
        "volume": float(hydro["disp_volume"]),
        "cob": [float(c) for c in hydro["center_of_buoyancy"]],
    }


def main(argv):
    if len(argv) < 2:
        say(result={"ok": False, "message": "Usage: capytaine_bridge.py <request.json>"})
        return 2
    try:
        with open(argv[1], encoding="utf-8") as f:
            request = json.load(f)
        result = solve(request)
    except Exception as ex:
        result = {"ok": False, "message": f"The BEM solve failed: {type(ex).__name__}: {ex}"}
    say(result=result)
    return 0 if result["ok"] else 1


if __name__ == "__main__":
    sys.exit(main(sys.argv))
