using System.Collections.Generic;
using System.Windows.Forms;
using TCPServer.Models;
using TCPServer.Printer;

namespace TCPServer.Services
{
    /// <summary>
    /// Entry point for receipt printing. It returns false when the receipt printer failed to open.
    /// </summary>
    class RacunServices
    {
        public bool OnPrint(string sifra_blagajne, string sFiskalRAc, string operater, List<RacunModel> lRows)
        {
            PrintRacunService services = new PrintRacunService();
            return services.PrintRacun(sifra_blagajne, sFiskalRAc, operater, lRows);
        }
    }
}
