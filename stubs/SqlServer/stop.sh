#!/bin/bash
# Stops the SQL Server stand-in started by start.sh.
exec "$(dirname "$0")/start.sh" stop
