/*
 * Wires ZentavikConnect's events to ZentavikModel on first use, as the app does, and connects a
 * pipe client to the app's server in place of the local service. Messages the app pushes are
 * queued in Received, and popup texts are collected in Notifications under a lock. Tests send JSON
 * with Send and poll with WaitFor.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using NamedPipeWrapper;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ixdaTia.Tests
{
    /// <summary>
    /// The app's events wired as App.OnStartup wires them, and a pipe client in the place of the
    /// local service, connected to ZentavikConnect's server.
    /// </summary>
    static class ServiceLink
    {
        public static readonly List<string> Notifications = new List<string>();
        public static readonly BlockingCollection<string> Received = new BlockingCollection<string>();
        private static readonly NamedPipeClient<string> client = new NamedPipeClient<string>("zentavik_relations");

        static ServiceLink()
        {
            ZentavikConnect.Instance.isAuth = "false";
            ZentavikConnect.Instance.CountComp += ZentavikModel.Instance.CountShow;
            ZentavikConnect.Instance.StartConnect += ZentavikModel.Instance.StartConnectZentavik;
            ZentavikConnect.Instance.StartAuth += ZentavikModel.Instance.StartAuth;
            ZentavikConnect.Instance.AuthComplite += ZentavikModel.Instance.AuthComplite;
            ZentavikConnect.Instance.SendNotifi += mess => { lock (Notifications) Notifications.Add(mess); };
            ZentavikModel.Instance.ModelChange += (source, e) => { };
            client.ServerMessage += (connection, message) => Received.Add(message);
            // Start retries every 200 ms until the app's pipe server is up, so without that server
            // the first test to touch ServiceLink hangs here.
            client.Start();
        }

        public static void Send(string json)
        {
            client.PushMessage(json);
        }

        public static void WaitFor(Func<bool> done, Action each = null)
        {
            // The loop polls at most 50 times, 200 ms apart, so about 10 s, running each before
            // every sleep; the final Assert checks done once more.
            for (int i = 0; i < 50 && !done(); i++)
            {
                each?.Invoke();
                Thread.Sleep(200);
            }
            Assert.True(done());
        }
    }
}
