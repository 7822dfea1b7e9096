// Stand-in for the local "zentavik" filter service, which can't be had here. It connects to the
// app's pipe "zentavik_relations" (retrying until the app is there), sends each line read on
// standard input as one message, prints each message the app pushes, and answers "setToken"
// with "tokenSet". It runs until stopped.
using System;
using System.Threading;
using NamedPipeWrapper;
using Newtonsoft.Json.Linq;

namespace LocalService
{
    static class Program
    {
        static void Main()
        {
            var client = new NamedPipeClient<string>("zentavik_relations");
            client.ServerMessage += (connection, message) =>
            {
                Console.WriteLine(message);
                if ((string)JObject.Parse(message)["action"] == "setToken")
                {
                    connection.PushMessage("{\"action\":\"tokenSet\"}");
                }
            };
            client.Start();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                client.PushMessage(line);
            }
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
