#!/usr/bin/env bash
# Builds the validator stand-in into stubs/validator/validator-stub.jar (needs a JDK: Debian's default-jdk-headless).
set -euo pipefail
cd "$(dirname "$0")"
rm -rf classes && mkdir classes
javac -d classes Validator.java
jar cfe validator-stub.jar Validator -C classes .
rm -rf classes
