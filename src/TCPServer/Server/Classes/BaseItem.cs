/*
 * Holds a Msg text and a Status string, the two properties that FiskalItem, NarudzbaItem and
 * RacunItem inherit.
 */
namespace TCPServer.Server.Classes
{
    class BaseItem
    {
        public string Msg { get; set; }
        public string Status { get; set; }
    }
}
