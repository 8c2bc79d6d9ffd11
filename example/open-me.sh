#!/bin/sh
# Opened by a task with no Command: the shell starts an executable file directly.
echo "Opened through the shell: $0"
