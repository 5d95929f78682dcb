/*
 * Extends BaseItem with the string properties Sifra_blagajne, Sifra_pocne_blagajne,
 * Fiskalni_racun, Operater and Nacin_placanja_napojnice, the decimal Iznos_napojnice, and a raw
 * data string. It has no behavior.
 */
namespace TCPServer.Server.Classes
{
    class FiskalItem: BaseItem
    {
        public string Sifra_blagajne { get; set; }
        public string Sifra_pocne_blagajne { get; set; }
        public string Fiskalni_racun { get; set;}
        public string Operater { get; set; }
        public string Nacin_placanja_napojnice { get; set; }
        public decimal Iznos_napojnice { get; set; }
        public string data { get; set; }
    }
}
