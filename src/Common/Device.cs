namespace Common
{
    /// <summary>
    /// One attached device, named by its port.
    /// </summary>
    class Device
    {
        public string ComPort;
        public ulong Version = Utils.INVALID_VERSION;
        public DeviceConfig config;

        public Device(string comPort)
        {
            ComPort = comPort;
        }
    }
}
