@echo off
rem Setup script that MainWindow starts at every start: installs what main.py needs.
python -m pip install numpy opencv-python
