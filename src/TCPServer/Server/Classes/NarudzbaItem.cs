/*
 * Extends BaseItem with register codes, Stol and Operater strings, and an artikli list of
 * StavkeModel rows. Nothing creates the list, so it stays null until assigned.
 */
using System.Collections.Generic;
using TCPServer.Models;

namespace TCPServer.Server.Classes
{
    class NarudzbaItem: BaseItem
    {
        public string Sifra_blagajne { get; set; }
        public string Sifra_pocne_blagajne { get; set; }
        public string Stol { get; set; }
        public string Operater { get; set; }
        public List<StavkeModel> artikli { get; set; }
    }
}
