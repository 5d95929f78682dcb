namespace TCPServer.Models
{
    /// <summary>
    /// One order item as the POS client sends it in server_print_order.
    /// </summary>
    public class StavkeModel
    {
        public string Mj_boniranja { get; set; }
        public int Aktivna { get; set; }
        public string Roba { get; set; }
        public string Jedinica_mjere { get; set; }
        public decimal Kolicina { get; set; }
        public string Opis { get; set; }
    }
}
