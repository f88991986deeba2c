using System.Net.Sockets;

namespace rootdetector2
{
    public delegate void DataReceiveCallback(string data);
}
