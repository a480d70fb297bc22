@echo off
rem Registers the user guide with Help 2. No Help 2 collection ships, so there is nothing to register.
exit /b 0
