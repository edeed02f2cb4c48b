/*
 * Holds the serial port name that board detection saves and reloads.
 */
namespace DorroVel.utils
{
    public class Communication
    {
        public string PortName { get; set; }
    }
}
