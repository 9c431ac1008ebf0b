/*
 * Defines the callback shape that receives a message, its parameter strings and an accompanying
 * object.
 */
namespace Lordenex.Toolkit.Networking.Tcp
{
    public delegate void BindingCallback(string strMessage,
        string[] arrParameters, object refData);
}
