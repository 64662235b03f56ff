/*
 * Sends one fixed string to a local server on port 8888, then waits for a key.
 */
using System;

namespace ScoketClient
{
    class Program
    {
        static void Main(string[] args)
        {
            string message = "XXXX.com";
            Client client = new Client();
            client.Send("127.0.0.1", 8888, message);
            Console.ReadKey();
            }
        }
}
