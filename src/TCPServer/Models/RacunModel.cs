namespace TCPServer.Models
{
    /// <summary>
    /// One receipt row of server_print_racun: Cmd selects the print style (DBLH, DBL, QR or text).
    /// </summary>
    public class RacunModel
    {
        public string Cmd { get; set; }
        public string Opis { get; set; }
    }
}
