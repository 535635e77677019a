"""STAND-IN for the capytaine.bem package (no BEM solve): see capytaine/__init__.py."""
