/*
 * Defines the callback type through which received text data is passed on.
 */
namespace rootdetector2
{
    public delegate void DataReceiveCallback(string data);
}
