# Stand-in for the Python application's launcher, which is not part of this project. It records
# the arguments and the working folder it was started with in launcher-record.json beside itself.
import json
import os
import sys

with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "launcher-record.json"), "w") as record:
    json.dump({"args": sys.argv[1:], "cwd": os.getcwd()}, record)
