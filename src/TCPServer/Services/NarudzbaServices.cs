using System.Collections.Generic;
using System.Windows.Forms;
using TCPServer.Models;

namespace TCPServer.Services
{
    /// <summary>
    /// Entry point for order printing. It always returns true and reports no printer errors.
    /// </summary>
    class NarudzbaServices
    {

        public bool OnPrint(string sifra_blagajne, string stol, string operater, List<StavkeModel> artikli)
        {            
            PrintingServices services = new PrintingServices();
            services.PrintNarudzba(sifra_blagajne, stol, operater, artikli);
            return true;
        }

    }
}
