#!/bin/bash
# Stand-in for the game executable: records in its working folder that it was started and with
# which arguments, then exits.
echo "started with: $*" >> game-started.txt
