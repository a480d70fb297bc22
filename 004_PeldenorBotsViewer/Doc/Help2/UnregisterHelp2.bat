@echo off
rem Unregisters the user guide from Help 2. No Help 2 collection ships, so there is nothing to unregister.
exit /b 0
