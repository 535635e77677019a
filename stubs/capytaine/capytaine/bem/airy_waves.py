"""STAND-IN for capytaine.bem.airy_waves (no BEM solve): see capytaine/__init__.py.

froude_krylov_force gives rho*g*Awp in heave and 0 in the other dofs, at every frequency
and heading: a plain value from the immersed mesh, not the integrated incident pressure.
"""


def froude_krylov_force(pb):
    _, _, awp = pb.body._volume()
    return {d: (pb.rho * pb.g * awp + 0j if d == "Heave" else 0j) for d in pb.body.dofs}
