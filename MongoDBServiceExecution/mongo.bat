@echo off
rem Registers mongod.exe of MongoDB 3.4 as the Windows service "MongoDB" with its mongod.cfg.
rem The Program Files folder arrives unquoted, so a space splits it: %* joins it again.
set "PF=%*"
"%PF%\MongoDB\Server\3.4\bin\mongod.exe" --config "%PF%\MongoDB\Server\3.4\mongod.cfg" --install --serviceName MongoDB
