/*
 * Prints whether port 8080 can be bound, then ten random bindable ports 100 ms apart.
 */
using System;
using System.Threading;

namespace Port
{
    class Program
    {
        static void Main(string[] args)
        {
            var helper = new PortHelper();
            Console.WriteLine("当前8080端口是否可用？" + helper.IsAvaliable(8080));

            Console.WriteLine("取得10个可用的端口:");
            for (int i = 0; i < 10; i++)
            {
                Thread.Sleep(100);
                Console.WriteLine(helper.GetAvaliablePort());
            }

            // Waits for console input so the output stays visible before the program exits.
            Console.Read();
        }
    }
}
