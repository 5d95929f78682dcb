using System.Collections.Generic;
using System.Windows.Forms;
using TCPServer.Models;

namespace TCPServer.Services
{
    /// <summary>
    /// Entry point for order printing. It returns false when a printer failed to open.
    /// </summary>
    class NarudzbaServices
    {

        public bool OnPrint(string sifra_blagajne, string stol, string operater, List<StavkeModel> artikli)
        {            
            PrintingServices services = new PrintingServices();
            return services.PrintNarudzba(sifra_blagajne, stol, operater, artikli).Length == 0;
        }

    }
}
