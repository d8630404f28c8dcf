// Stand-in for Windows' Bluetooth API: ble-cli only names this namespace in a using.
namespace Windows.Devices.Enumeration;
