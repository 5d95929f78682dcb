/*
 * Extends BaseItem with register codes, Fiskalni_racun and Operater strings, and an lRows list of
 * RacunModel. Nothing creates the list, so it stays null until assigned.
 */
using System.Collections.Generic;
using TCPServer.Models;

namespace TCPServer.Server.Classes
{
    class RacunItem: BaseItem
    {
        public string Sifra_blagajne { get; set; }
        public string Sifra_pocne_blagajne { get; set; }
        public string Fiskalni_racun { get; set; }
        public string Operater { get; set; }
        public List<RacunModel> lRows { get; set; }
    }
}
