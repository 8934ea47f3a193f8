// Stands in for SharpSSH's SshStream: an interactive shell over SSH, handed on to SSH.NET's ShellStream.
using System.Text.RegularExpressions;
using Renci.SshNet;

namespace Tamir.SharpSsh
{
    public class SshStream
    {
        private static readonly Regex TerminalEscapes = new Regex(@"\x1b(\[[0-9;?]*[ -/]*[@-~]|\][^\a\x1b]*(\a|\x1b\\)|[()][0-9A-Za-z]|[=>])");

        private readonly SshClient client;
        private readonly ShellStream shell;

        public string Prompt;

        public bool RemoveTerminalEmulationCharacters;

        public SshStream(string host, string username, string password)
        {
            client = new SshClient(host, username, password);
            client.Connect();
            shell = client.CreateShellStream("xterm", 1000, 24, 0, 0, 65536);
        }

        public void Write(string command)
        {
            shell.WriteLine(command);
        }

        public void Flush()
        {
            shell.Flush();
        }

        // what the shell printed up to and with the next prompt
        public string ReadResponse()
        {
            var response = shell.Expect(Prompt);
            return RemoveTerminalEmulationCharacters ? TerminalEscapes.Replace(response, string.Empty) : response;
        }

        public void Close()
        {
            shell.Dispose();
            client.Disconnect();
            client.Dispose();
        }
    }
}
