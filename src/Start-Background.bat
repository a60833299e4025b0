@echo off
rem Starts the background monitor from this folder without waiting; arguments are passed on.
start "" "%~dp0ConsentFormAutoCloser.exe" %*
