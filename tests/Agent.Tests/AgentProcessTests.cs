/*
 * End-to-end tests that launch the built agent as a child process through TestRoot.StartAgent.
 * They check its behaviour through real ports, real processes and the lines it writes: both VNC
 * proxies come up and return after one dies, and reboot, shutdown and restart-agent work. The
 * power commands run the stubs on PATH, whose output lines, such as "shutdown /s /t 0", arrive
 * mixed with the agent's JSON answers.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using Agent.Models;
using Xunit;

namespace Agent.Tests
{
    /// <summary>
    /// Runs the built agent as a child process and talks to it over its standard input and output.
    /// </summary>
    public class AgentProcessTests
    {
        /// <summary>
        /// Returns true only when a TCP connection to the local port succeeds; a refused connection
        /// gives false.
        /// </summary>
        private static bool Accepts(int port)
        {
            using var client = new TcpClient();
            try
            {
                client.Connect("127.0.0.1", port);
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        [Fact]
        public void VNCProxies_AreStartedAndRestartedWhenOneDies()
        {
            using var root = new TestRoot();
            // A link inside the test folder, so the proxies can be told apart and ended with it.
            var websockify = Path.Combine(root.Root, "websockify");
            File.CreateSymbolicLink(websockify, "/usr/bin/websockify");
            using var agent = root.StartAgent(settings =>
            {
                settings["WebSockifyPath"] = websockify;
                settings["VNCWebSocketPortPermanent"] = 16080;
                settings["VNCWebSocketPortTemporary"] = 16081;
            });

            TestRoot.WaitFor(() => Accepts(16080) && Accepts(16081));
            // Several websockify processes can run at once, so the one to kill is picked by a
            // command line that contains this test's link path.
            System.Diagnostics.Process.GetProcessesByName("websockify").First(proxy => File.ReadAllText($"/proc/{proxy.Id}/cmdline").Contains(websockify)).Kill();
            // First wait for a port to drop, which proves a proxy died, then allow 20 seconds for
            // both ports to accept again.
            TestRoot.WaitFor(() => !(Accepts(16080) && Accepts(16081)));
            TestRoot.WaitFor(() => Accepts(16080) && Accepts(16081), 20);

            // The agent goes first, so that nothing starts the proxies again.
            agent.StandardInput.Close();
            Assert.True(agent.WaitForExit(10000));
        }

        [Fact]
        public void PowerCommandsReachStubsAndRestartedAgentTakesGameBack()
        {
            using var root = new TestRoot();
            var game = root.WriteGame("Game-Win64-Shipping", TestRoot.Loop);
            // The proxy path names a file that is never created in the test folder.
            using var agent = root.StartAgent(settings => settings["WebSockifyPath"] = Path.Combine(root.Root, "none"));
            var started = TestRoot.Ask<StartProcessResult>(agent, "start " + Newtonsoft.Json.JsonConvert.SerializeObject(root.Descriptor(game)));

            agent.StandardInput.WriteLine("reboot");
            agent.StandardInput.WriteLine("shutdown");
            // The four lines can arrive in any order, so they are sorted before the comparison.
            var answers = Enumerable.Range(0, 4).Select(_ => TestRoot.ReadLine(agent)).OrderBy(line => line);
            Assert.Equal(new[] { "\"rebooting\"", "\"shutting down\"", "shutdown /s /t 0", "shutdown.exe -f -r -t 0" }, answers);

            agent.StandardInput.WriteLine("restart-agent");
            Assert.True(agent.WaitForExit(10000));
            // The new agent answers on the same pipes.
            var listed = Assert.Single(TestRoot.Ask<ProcessDescriptor[]>(agent, "list"));
            // The same PID shows that the new agent took back the running game instead of starting
            // another one.
            Assert.Equal(started.ProcessDescriptor.PID, listed.PID);
            Assert.False(TestRoot.Ask<StartProcessResult>(agent, "stop Game").ProcessDescriptor.IsRun);
            TestRoot.WaitFor(() => !TestRoot.Runs("Game-Win64-Shipping"));
            agent.StandardInput.Close();
        }
    }
}
