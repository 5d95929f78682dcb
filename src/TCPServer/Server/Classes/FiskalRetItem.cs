/*
 * A plain record that declares Msg and Status itself, without inheriting BaseItem, plus ZKI, UUID
 * and JIR strings and an Is_napojnica flag.
 */
namespace TCPServer.Server.Classes
{
    class FiskalRetItem
    {
        public string Msg { get; set; }
        public string Status { get; set; }
        public string ZKI { get; set; }
        public string UUID { get; set; }
        public string JIR { get; set; }
        public bool Is_napojnica { get; set; }
    }
}
