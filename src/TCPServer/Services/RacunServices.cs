using System.Collections.Generic;
using System.Windows.Forms;
using TCPServer.Models;
using TCPServer.Printer;

namespace TCPServer.Services
{
    /// <summary>
    /// Entry point for receipt printing. It always returns true and reports no printer errors.
    /// </summary>
    class RacunServices
    {
        public bool OnPrint(string sifra_blagajne, string sFiskalRAc, string operater, List<RacunModel> lRows)
        {
            PrintRacunService services = new PrintRacunService();
            services.PrintRacun(sifra_blagajne, sFiskalRAc, operater, lRows);
            return true;
        }
    }
}
