namespace TCPServer.Models
{
    /// <summary>
    /// The contents of settings.json: adapter position, port, timeout, manual mode and the seven
    /// printer slots.
    /// </summary>
    public class BaseSettingsModel
    {
        public int Ip { get; set; }
        public int Port { get; set; }
        public int Timeout { get; set; } = 1;
        public bool ManualSettings { get; set; }
        public PrinterModel[] Printers { get; set; }
    }
}
