/*
 * Holds a command type number and three command-name strings as public static fields. They are not
 * const or readonly, so any code can reassign them; the constructor does nothing.
 */
namespace TCPServer.Server
{
    class TCPCommands
    {
        public static int TYPE_CMD = 1;
        public static string CMD_REQUEST_PRINT_ORDER = "server_print_order";
        public static string CMD_REQUEST_FISK = "server_fiskaliziraj";
        public static string CMD_REQUEST_PRINT_RACUN = "server_print_racun";

        public TCPCommands()
        {

        }
    }
}
