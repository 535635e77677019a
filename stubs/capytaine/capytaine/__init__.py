"""STAND-IN for Capytaine. It does no BEM solve.

Capytaine is served by PyPI only, which is not reachable here. This plain module has only
the members bem/capytaine_bridge.py calls, with Capytaine's names and signatures, so the
bridge runs end to end (put this folder on PYTHONPATH). Its answers are plain values
computed from the input, not hydrodynamics:
  - the mesh geometry (panel centres, normals, areas) and the hydrostatics are real
    geometry: displaced volume and centre of buoyancy by the divergence theorem over the
    immersed panels, heave stiffness rho*g*Awp, roll/pitch rho*g*V*(zB - zG)
    (the waterplane inertia is left out);
  - a radiation problem gives the added mass rho*V on the translational diagonal, 0
    elsewhere, and no radiation damping;
  - a diffraction problem gives no diffraction force; the Froude-Krylov force
    (capytaine.bem.airy_waves) is rho*g*Awp in heave, 0 in the other dofs.
"""
import numpy as np

__version__ = "2.2-stand-in"

_RIGID = ["Surge", "Sway", "Heave", "Roll", "Pitch", "Yaw"]


class Mesh:
    def __init__(self, vertices=None, faces=None, name=None):
        self.vertices = np.asarray(vertices, dtype=float).reshape(-1, 3)
        self.faces = np.asarray(faces, dtype=int).reshape(-1, 4)
        self.name = name

    @property
    def nb_faces(self):
        return len(self.faces)

    def _geometry(self):
        """Centres, unit normals and areas of the faces (a quad as two triangles)."""
        v = self.vertices[self.faces]
        n = 0.5 * (np.cross(v[:, 1] - v[:, 0], v[:, 2] - v[:, 0]) + np.cross(v[:, 2] - v[:, 0], v[:, 3] - v[:, 0]))
        areas = np.linalg.norm(n, axis=1)
        normals = n / np.where(areas > 0, areas, 1.0)[:, None]
        return v.mean(axis=1), normals, areas


class _RigidBodyDofs:
    def __init__(self, rotation_center):
        self.rotation_center = rotation_center


def rigid_body_dofs(rotation_center=(0.0, 0.0, 0.0)):
    return _RigidBodyDofs(rotation_center)


class FloatingBody:
    def __init__(self, mesh=None, dofs=None, center_of_mass=None, name=None):
        self.mesh = mesh
        self.center_of_mass = None if center_of_mass is None else np.asarray(center_of_mass, dtype=float)
        self.name = name
        self.dofs = {d: None for d in _RIGID} if isinstance(dofs, _RigidBodyDofs) else dict(dofs or {})

    def immersed_part(self):
        """The faces whose centre is below the still water level (no clipping)."""
        centres, _, _ = self.mesh._geometry()
        keep = centres[:, 2] < 0
        part = Mesh(self.mesh.vertices, self.mesh.faces[keep], self.mesh.name)
        body = FloatingBody(part, None, self.center_of_mass, self.name)
        body.dofs = dict(self.dofs)
        return body

    def _volume(self):
        c, n, a = self.mesh._geometry()
        volume = float(np.sum(c[:, 2] * n[:, 2] * a))
        awp = float(-np.sum(n[:, 2] * a))
        if volume > 0:
            cb = np.array([np.sum(c[:, 0] * c[:, 2] * n[:, 2] * a), np.sum(c[:, 1] * c[:, 2] * n[:, 2] * a),
                           np.sum(0.5 * c[:, 2] ** 2 * n[:, 2] * a)]) / volume
        else:
            cb = np.zeros(3)
        return volume, cb, awp

    def compute_hydrostatics(self, *, rho=1000.0, g=9.81):
        volume, cb, awp = self._volume()
        zg = 0.0 if self.center_of_mass is None else self.center_of_mass[2]
        k = np.zeros((6, 6))
        k[2, 2] = rho * g * awp
        k[3, 3] = k[4, 4] = rho * g * volume * (cb[2] - zg)
        return {"g": g, "rho": rho, "disp_volume": volume, "disp_mass": rho * volume,
                "center_of_buoyancy": cb, "waterplane_area": awp, "hydrostatic_stiffness": k}


class _Problem:
    def __init__(self, body=None, omega=1.0, water_depth=np.inf, rho=1000.0, g=9.81):
        self.body, self.omega, self.water_depth, self.rho, self.g = body, omega, water_depth, rho, g


class RadiationProblem(_Problem):
    def __init__(self, body=None, radiating_dof=None, **kwargs):
        super().__init__(body, **kwargs)
        self.radiating_dof = radiating_dof


class DiffractionProblem(_Problem):
    def __init__(self, body=None, wave_direction=0.0, **kwargs):
        super().__init__(body, **kwargs)
        self.wave_direction = wave_direction


class _Result:
    def __init__(self, problem):
        self.problem = problem
        self.omega = problem.omega


class BEMSolver:
    def solve(self, problem, keep_details=False):
        result = _Result(problem)
        dofs = list(problem.body.dofs)
        if isinstance(problem, RadiationProblem):
            volume, _, _ = problem.body._volume()
            j = dofs.index(problem.radiating_dof)
            result.radiating_dof = problem.radiating_dof
            result.added_masses = {d: (problem.rho * volume if i == j and i < 3 else 0.0) for i, d in enumerate(dofs)}
            result.radiation_dampings = {d: 0.0 for d in dofs}
        else:
            result.wave_direction = problem.wave_direction
            result.forces = {d: 0j for d in dofs}
        return result
