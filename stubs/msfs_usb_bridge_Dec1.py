# Stand-in for the bridge program msfs_usb_bridge_Dec1.py, which relays simulator data to the
# LorraLio device. Neither the simulator nor the device is on hand here, so this only reports the
# settings the launcher hands it, once at start and then once a second, until it is killed.
import os
import time

simulator = os.environ.get("LORRALIO_SIMULATOR", "")
connection = os.environ.get("LORRALIO_CONNECTION", "")
test_mode = os.environ.get("LORRALIO_TEST_MODE", "")
# LaunchBridge leaves LORRALIO_COM_PORT unset when the port choice is AUTO.
com_port = os.environ.get("LORRALIO_COM_PORT", "AUTO")

# stdout is a pipe the launcher reads line by line, so each line is flushed at once.
print(f"Bridge stand-in started: simulator={simulator}, connection={connection}, "
      f"com_port={com_port}, test_mode={test_mode}", flush=True)
while True:
    time.sleep(1)
    print(f"Bridge stand-in running: simulator={simulator}, connection={connection}, "
          f"com_port={com_port}", flush=True)
