#!/bin/sh
# STAND-IN for the FlashBurner driver installer (Windows' driver installation): installs the
# FlashBurner driver in the device stand-in's state ($DEVSTUB_DIR) for every boot loader, and
# exits 1 as the real installer does on success. The other files here are blank placeholders.
for dev in "$DEVSTUB_DIR"/*.dev; do
  [ -f "$dev" ] && sed -i 's/^\(0451 926B [01]\) 0/\1 1/I' "$dev"
done
exit 1
