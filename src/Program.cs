/*
 * Builds the agent's services over one settings folder and runs a line-based command loop. Each
 * input line is a command word, optionally followed by a space and a single argument, and Execute
 * answers each line with one line of JSON. Execute maps command words to ProcessesService calls. A
 * failing command answers with its exception message instead of ending the loop. Main starts the
 * VNC proxy before it reads any commands.
 */
using System;
using Agent.Models;
using Agent.Modules;
using Agent.Modules.Settings;
using Agent.Modules.SteamVR;
using Agent.Modules.VNC;
using Newtonsoft.Json;
using Serilog;

namespace Agent
{
    /// <summary>
    /// The agent's start: joins the services over the settings in ConfigRoot and answers one
    /// command a line from standard input with one line of JSON.
    /// </summary>
    public class Program
    {
        public Program(string configRoot)
        {
            // The construction order matters. The registry needs the settings, and the service
            // needs both. DefaultBehavior is assigned afterwards because the behaviour itself
            // takes the finished service. VNCStreamer is built last so it receives that service.
            var settingsService = new SettingsService(configRoot);
            var registry = new ProcessRegistry(settingsService);
            ProcessesService = new ProcessesService(settingsService, registry);
            ProcessesService.DefaultBehavior = new CommonProcessBehaviour(registry, settingsService, new SteamVRService(), new SteamVRProcessInfo(settingsService), ProcessesService);
            VNCStreamer = new VNCStreamer(settingsService, ProcessesService);
        }

        public ProcessesService ProcessesService { get; }

        public VNCStreamer VNCStreamer { get; }

        public static void Main()
        {
            // Log lines go to standard error, so standard output holds only the answers.
            Log.Logger = new LoggerConfiguration().WriteTo.Console(standardErrorFromLevel: Serilog.Events.LogEventLevel.Verbose).CreateLogger();
            // An agent restarted by RestartAgent gets no arguments, so its own folder is the root.
            var program = new Program(AppContext.BaseDirectory);
            program.VNCStreamer.StartProxy();
            string line;
            // ReadLine returns null when standard input closes, which ends the loop and the agent.
            while ((line = Console.ReadLine()) != null)
                Console.WriteLine(program.Execute(line));
        }

        public string Execute(string line)
        {
            // The line is split at the first space only, so a JSON argument keeps its own spaces.
            // For example, "start {\"Name\": \"Game\"}" gives "start" and the whole JSON text.
            var parts = line.Split(' ', 2);
            var argument = parts.Length > 1 ? parts[1] : null;
            object result;
            try
            {
                switch (parts[0])
                {
                    case "start":
                        result = ProcessesService.StartProcess(JsonConvert.DeserializeObject<ProcessDescriptor>(argument));
                        break;
                    case "stop":
                        result = ProcessesService.StopProcess(ProcessesService.ByName(argument));
                        break;
                    case "restart":
                        result = ProcessesService.RestartProcess(ProcessesService.ByName(argument));
                        break;
                    case "list":
                        result = ProcessesService.Processes.Values;
                        break;
                    case "startgame":
                        ProcessesService.StartGameByPath(argument);
                        result = "started " + argument;
                        break;
                    case "kill":
                        // KillProcessByName returning null means success; any other return value
                        // is passed back as the answer unchanged.
                        result = ProcessesService.KillProcessByName(argument) ?? "killed " + argument;
                        break;
                    case "restart-agent":
                        ProcessesService.RestartAgent();
                        result = "restarting";
                        break;
                    case "reboot":
                        ProcessesService.RestartMachine();
                        result = "rebooting";
                        break;
                    case "shutdown":
                        ProcessesService.ShutDown();
                        result = "shutting down";
                        break;
                    default:
                        result = "unknown command " + parts[0];
                        break;
                }
            }
            catch (Exception e)
            {
                // Failures answer with the message as a JSON string, for example "\"The given key
                // 'Game' was not present in the dictionary.\"" for an unknown name.
                result = e.Message;
            }
            return JsonConvert.SerializeObject(result);
        }
    }
}
