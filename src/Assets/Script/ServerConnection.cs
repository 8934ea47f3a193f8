/*
 * Runs batch jobs for several car models on a remote host over SSH and SCP. For each model id it
 * copies a setup directory, uploads the model's STL file into that copy, rewrites and submits the
 * copy's run.pbs with qsub, polls qstat until no job carries any of the ids, then reads each
 * result.dat. modelIds, filenames and report are matched by index, and report is the caller's
 * array, rewritten on each poll so the caller sees which jobs are still listed. SendToServer
 * drives an interactive shell through SharpSsh streams and sleeps to let output arrive.
 * SendToServerOld runs each command separately through SSH.NET. ServerTest only checks that
 * connections open.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Sftp;
using Tamir.SharpSsh;
using UnityEngine;

namespace Assets.Script
{
    class ServerConnection
    {
        /// <summary>
        /// The same credentials are reused for every connection that each method opens.
        /// </summary>
        private string host, username, password;

        public ServerConnection(string host, string username, string password)
        {
            this.host = host;
            this.username = username;
            this.password = password;
        }

        /// <summary>
        /// Wraps value in single quotes for the remote shell and turns each inner quote into '\''
        /// (close quote, escaped quote, reopen), so ab'c becomes 'ab'\''c'. Null is treated as
        /// empty and gives ''.
        /// </summary>
        private static string ShellQuote(string value)
        {
            return "'" + (value ?? "").Replace("'", "'\\''") + "'";
        }

        /// <summary>
        /// Escapes text for the replacement part of a sed s/// command. Backslashes are escaped
        /// first so that the backslashes added for /, &amp; and newline are not doubled again. / is
        /// the delimiter, and an unescaped &amp; would insert the matched text.
        /// </summary>
        private static string SedReplacement(string value)
        {
            return (value ?? "").Replace("\\", "\\\\").Replace("/", "\\/").Replace("&", "\\&").Replace("\n", "\\n");
        }

        public string[] SendToServer(string[] modelIds, string[] filenames, bool[] report)
        {
            try
            {
                //Erstellung der Ordner
                var cmdStream = new SshStream(host, username, password);
                // ReadResponse reads up to this prompt string, which marks where a response ends.
                cmdStream.Prompt = "$";
                cmdStream.RemoveTerminalEmulationCharacters = true;

                cmdStream.Flush();
                // Consumes the login output up to the first prompt, so later reads start with the
                // output of the commands written here.
                cmdStream.ReadResponse();

                string result;
                string[] results = new string[modelIds.Length];

                bool[] done = new bool[modelIds.Length];
          
                // Each model gets its own copy of the setup directory, named by its id, and both
                // the upload and the sed edit below work inside that copy.
                foreach (var s in modelIds)
                {
                    cmdStream.Write("cp -r setup " + ShellQuote(s));
                }

                cmdStream.Flush();
                // Gives the remote copies time to run before the response is read and the session
                // is closed.
                Thread.Sleep(1000);
                cmdStream.ReadResponse();
                cmdStream.Close();

                // The uploads come after the first shell session because their target directories
                // exist only once the cp commands have run.
                DoScpStuff(modelIds, filenames);

                cmdStream = new SshStream(host, username, password);
                cmdStream.Prompt = "$";
                cmdStream.RemoveTerminalEmulationCharacters = false;

                cmdStream.ReadResponse();
                // For each model the loop enters its copy, rewrites matches of ??? in run.pbs to
                // the model id, submits the job and returns to the parent. It waits 100 ms before
                // each read. done[i] starts true here, so the polling loop below runs.
                for (int i = 0; i < modelIds.Length; i++)
                {
                    //Punkt 9 Vom Tutorial, "sed" ist zum den existierenden Text ersetzen (Poergrammnname bei uns)
                    cmdStream.Write("cd " + ShellQuote(modelIds[i]));
                    Thread.Sleep(100);
                    cmdStream.ReadResponse();
                    cmdStream.Write("sed -i " + ShellQuote("s/???/" + SedReplacement(modelIds[i]) + "/g") + " run.pbs");
                    Thread.Sleep(100);
                    cmdStream.ReadResponse();
                    cmdStream.Write("qsub run.pbs");
                    Thread.Sleep(100);
                    cmdStream.ReadResponse();
                    cmdStream.Write("cd ..");
                    Thread.Sleep(100);
                    cmdStream.ReadResponse();
                    done[i] = true;
                }
                cmdStream.Flush();
                cmdStream.Close();


                cmdStream = new SshStream(host, username, password);
                cmdStream.Prompt = "$";
                cmdStream.RemoveTerminalEmulationCharacters = false;

                cmdStream.ReadResponse();

                // Lists the user's jobs and keeps only the lines that contain the username.
                var findCmd = "qstat -a -u " + ShellQuote(username) + " | grep " + ShellQuote(username);
                cmdStream.Write(findCmd);
                cmdStream.Flush();
                Thread.Sleep(1000);
                result = cmdStream.ReadResponse();
                // The shell echoes the command, so everything up to the end of that echo is cut
                // away, leaving only the qstat output.
                var index = result.IndexOf(findCmd);
                result = result.Substring(index + findCmd.Length);
                Console.WriteLine(result);
                Debug.Log(result);

                // Repeats while at least one model's job was listed on the previous poll. With no
                // model ids the loop is skipped and an empty result array is returned.
                while (done.Any(x => x))
                {
                    cmdStream.Write(findCmd);
                    cmdStream.Flush();
                    Thread.Sleep(1000);
                    result = cmdStream.ReadResponse();
                    index = result.IndexOf(findCmd);
                    result = result.Substring(index + findCmd.Length);
                    Console.WriteLine(result);
                    Debug.Log(result);
                    string[] qstatResults = result.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

                    // Flags are cleared and then set again only for ids found in this poll, so a
                    // finished job drops out.
                    for (int i = 0; i < modelIds.Length; i++) done[i] = false;
                    for (int i = 0; i < qstatResults.Length; i++)
                    {

                        string[] qstatResult = qstatResults[i].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        // Only lines that split into exactly 11 space-separated fields are treated
                        // as job rows. Field 3 must equal a model id exactly for that job to
                        // count.
                        if (qstatResult.Length == 11)
                        {
                            string jobDesc = qstatResult[3];
                            int number = Array.IndexOf(modelIds, jobDesc);
                            if (number >= 0)
                            {
                                done[number] = true;
                            }
                        }
                    }

                    for (int i = 0; i < modelIds.Length; i++)
                    {
                        // Copies this poll's flags into the caller's report: true means the job is
                        // still listed.
                        report[i] = done[i];
                    }

                }

                for (int i = 0; i < modelIds.Length; i++)
                {
                    cmdStream.Write("cat " + ShellQuote("./" + modelIds[i] + "/result.dat"));
                    // Keeps the first output line that starts with "cd:", or an empty string when
                    // there is none.
                    results[i] = cmdStream.ReadResponse().Split('\r', '\n').FirstOrDefault(l => l.StartsWith("cd:")) ?? string.Empty;
                }


                cmdStream.Flush();
                cmdStream.Close();

                return results;
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                Debug.LogException(e);
                // The exception is logged to the console and the Unity log, then rethrown to the
                // caller.
                throw e;
            }
        }

        /// <summary>
        /// Uploads filenames[i] as car.stl inside the copy for modelIds[i]. The retries counter is
        /// shared by all files, so at most two failures in total are retried. Each retry reconnects
        /// and repeats the same index through i--, and any failure after that is rethrown.
        /// </summary>
        private void DoScpStuff(string[] modelIds, string[] filenames)
        {
            using (ScpClient scp = new ScpClient(host, username, password))
            {
                scp.Connect();
                var retries = 2;
                for (int i = 0; i < modelIds.Length; i++)
                {

                    try
                    {
                        scp.Upload(new FileInfo(filenames[i]), "./" + modelIds[i] + "/constant/triSurface/car.stl");
                        Debug.Log("Sent Car: " + (i + 1));
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                        if (retries > 0)
                        {
                            scp.Disconnect();
                            scp.Connect();
                            retries--;
                            i--;
                        }  
                        else
                        {
                            throw;
                        }
                    }
                }
                scp.Disconnect();
            }
            
        }

        /// <summary>
        /// Follows the same flow as SendToServer, but each command is its own RunCommand call,
        /// whose Result is the command's output, so no sleeps are needed to wait for output.
        /// </summary>
        public string[] SendToServerOld(string[] modelIds, string[] filenames, bool[] report)
        {
            try
            {
                string[] results = new string[modelIds.Length];

                bool[] done = new bool[modelIds.Length];
                using (var cmd = new SshClient(host, username, password))
                {
                    cmd.Connect();
                    foreach (var s in modelIds)
                    {
                        cmd.RunCommand("cp -r setup " + ShellQuote(s));
                    }
                    cmd.Disconnect();


                    using (ScpClient scp = new ScpClient(host, username, password))
                    {
                        scp.Connect();
                        var retries = 2;
                        for (int i = 0; i < modelIds.Length; i++)
                        {

                            try
                            {
                                scp.Upload(new FileInfo(filenames[i]),
                                    "./" + modelIds[i] + "/constant/triSurface/car.stl");
                            }
                            catch (Exception e)
                            {
                                Debug.LogException(e);
                                if (retries > 0)
                                {
                                    scp.Disconnect();
                                    scp.Connect();
                                    retries--;
                                    i--;
                                }
                                else
                                {
                                    throw;
                                }
                            }
                        }
                        scp.Disconnect();
                    }

                    // Reconnects because the client was disconnected before the uploads.
                    cmd.Connect();
                    for (int i = 0; i < modelIds.Length; i++)
                    {


                        // The commands are chained with &&, so sed and qsub run only if the cd
                        // into the model directory succeeded. Each RunCommand starts in a fresh
                        // shell, so no cd .. is needed.
                        string submitCmd = "cd " + ShellQuote(modelIds[i]) + " && echo hallo1 >> file.txt && sed -i " +
                                         ShellQuote("s/???/" + SedReplacement(modelIds[i]) + "/g") + " run.pbs && echo hallo2 >> file.txt && qsub run.pbs";

                        var res = cmd.RunCommand(submitCmd).Result;

                        done[i] = res != "asdf";

                    }

                    while (done.Any(x => x))
                    {
                        Thread.Sleep(1000);
                        // Without grep, the 11-field filter below separates job rows from the
                        // qstat header lines.
                        string result = cmd.RunCommand("qstat -a -u " + ShellQuote(username)).Result;
                        string[] qstatResults = result.Split('\n');
                        for (int i = 0; i < modelIds.Length; i++) done[i] = false;
                        for (int i = 0; i < qstatResults.Length; i++)
                        {

                            string[] qstatResult = qstatResults[i].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                            if (qstatResult.Length == 11)
                            {
                                string jobDesc = qstatResult[3];
                                int number = Array.IndexOf(modelIds, jobDesc);
                                if (number >= 0)
                                {
                                    done[number] = true;
                                }
                            }
                        }

                        for (int i = 0; i < modelIds.Length; i++)
                        {
                            report[i] = done[i];
                        }

                    }

                    for (int i = 0; i < modelIds.Length; i++)
                    {
                        // Returns the whole content of result.dat, without the "cd:" line filter
                        // that SendToServer applies.
                        results[i] = cmd.RunCommand("cat " + ShellQuote("./" + modelIds[i] + "/result.dat")).Result;
                    }

                    cmd.Disconnect();
                }

                return results;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Returns true only if both an SCP and an SSH connection can be opened and closed with the
        /// stored credentials. Any exception gives false.
        /// </summary>
        public bool ServerTest()
        {
            try
            {
                using (ScpClient scp = new ScpClient(host, username, password))
                {
                    scp.Connect();

                    scp.Disconnect();
                }
                using (var cmd = new SshClient(host, username, password))
                {
                    cmd.Connect();

                    cmd.Disconnect();
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
