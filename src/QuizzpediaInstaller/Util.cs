/*
 * Checks the Windows uninstall registry for an installed product by display name, and starts and
 * stops the child processes an installer needs: mongod.exe, npm install and two node.exe scripts.
 * Each script runs in the directory held in path. startMongo and startServer return their Process
 * at once and leave it running, so the caller can later pass it to the matching stop method, which
 * kills and closes it. installNodeModules and populateDB block until their child exits. Each
 * process method catches any exception and only prints its message to the console.
 */
using System;
using System.Linq;
using System.Diagnostics;


namespace quizzpediaInstaller
{
    static class Util
    {
        /// <summary>
        /// Relative path, so it resolves against the installer's current working directory, not the
        /// executable's location.
        /// </summary>
        static string path = "./";
        static string bootDBFile = "bootstrap.js";
        static string serverFile = "server.js";
        static string npmArg = "install";

        /// <summary>
        /// Returns true as soon as any subkey's DisplayName contains c_name as a case-sensitive
        /// substring. For example, "Node" matches a DisplayName of "Node.js" but not one of
        /// "node.js".
        /// </summary>
        public static bool isInstalled(string c_name) {
            string displayName;
            string KeyName;

            Microsoft.Win32.RegistryKey key;

            // search in: LocalMachine
            KeyName = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
            // OpenSubKey returns null when the key is absent, which the null check turns into
            // skipping this view.
            key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(KeyName);
            if (key != null) {
                foreach (Microsoft.Win32.RegistryKey subkey in key.GetSubKeyNames().Select(keyName => key.OpenSubKey(keyName))) {
                    displayName = subkey.GetValue("DisplayName") as string;
                    if (displayName != null && displayName.Contains(c_name)) {
                        return true;
                    }
                }
                key.Close();
            }

            // search in: LocalMachine_32
            KeyName = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
            key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(KeyName);
            if (key != null) {
                foreach (Microsoft.Win32.RegistryKey subkey in key.GetSubKeyNames().Select(keyName => key.OpenSubKey(keyName))) {
                    displayName = subkey.GetValue("DisplayName") as string;
                    if (displayName != null && displayName.Contains(c_name)) {
                        return true;
                    }
                }
                key.Close();
            }
            return false;
        }

        /// <summary>
        /// The Process is returned even if Start failed or threw. Passing such an unstarted Process
        /// to stopMongo makes Kill throw, and stopMongo then only prints the message.
        /// </summary>
        public static Process startMongo() {
            Process processMongo = new Process();

            try {
                // With shell execution off, the CreateNoWindow setting below applies and the child
                // gets no console window of its own.
                processMongo.StartInfo.UseShellExecute = false;
                //set the file name of the application that you want to run
                processMongo.StartInfo.FileName = "mongod.exe";
                processMongo.StartInfo.CreateNoWindow = true;
                bool success = processMongo.Start();
                if (success) Console.WriteLine("Mongo Started succesfully");
                else Console.WriteLine("Mongo failed to start");
            }
            catch (Exception e) {
                Console.WriteLine(e.Message);
            }
            return processMongo;
        }

        public static void stopMongo(Process process) {
            if (process != null) {
                try {
                    // Kill ends the process without letting it shut down itself. Close then
                    // releases the handle, so the Process object cannot be queried afterwards.
                    process.Kill();
                    process.Close();

                    Console.WriteLine("Mongo Killed");
                }
                catch (Exception e) {
                    Console.WriteLine(e.Message);
                }
            }
        }


        public static void installNodeModules() {
            Process npmInstall = new Process();

            try {
                // Shell execution is turned on only here, for the bare name "npm" rather than an
                // .exe file.
                npmInstall.StartInfo.UseShellExecute = true;
                npmInstall.StartInfo.WorkingDirectory = path;
                //set the file name of the application that you want to run
                npmInstall.StartInfo.FileName = "npm";
                npmInstall.StartInfo.Arguments = npmArg;
                npmInstall.StartInfo.CreateNoWindow = true;
                bool success = npmInstall.Start();
                if (success) Console.WriteLine("Module installation started succesfully");
                else Console.WriteLine("Module installation failed to start");
                // Blocks the installer until npm exits, so the next step does not start before the
                // modules are installed.
                npmInstall.WaitForExit();
                npmInstall.Close();

                Console.WriteLine("Module installation Ended");
            }
            catch (Exception e) {
                Console.WriteLine(e.Message);
            }

        }
        public static void populateDB() {
            Process processDB = new Process();

            try {
                processDB.StartInfo.UseShellExecute = false;
                processDB.StartInfo.WorkingDirectory = path;
                processDB.StartInfo.FileName = "node.exe";
                processDB.StartInfo.Arguments = bootDBFile;
                processDB.StartInfo.CreateNoWindow = true;
                bool success = processDB.Start();
                if (success) Console.WriteLine("Database population started succesfully");
                else Console.WriteLine("Database population failed to start");
                // Waits for the bootstrap script to finish, unlike startServer, which leaves its
                // node process running.
                processDB.WaitForExit();
                processDB.Close();
            }
            catch (Exception e) {
                Console.WriteLine(e.Message);
            }
        }

        public static Process startServer() {
            Process processServer = new Process();

            try {
                processServer.StartInfo.UseShellExecute = false;
                processServer.StartInfo.WorkingDirectory = path;
                processServer.StartInfo.FileName = "node.exe";
                processServer.StartInfo.Arguments = serverFile;
                processServer.StartInfo.CreateNoWindow = true;
                bool success = processServer.Start();
                if (success) Console.WriteLine("Server started succesfully");
                else Console.WriteLine("Server failed to start");
            }
            catch (Exception e) {
                Console.WriteLine(e.Message);
            }
            // Same contract as startMongo: hand this Process to stopServer to end it.
            return processServer;
        }

        public static void stopServer(Process server) {
            if (server != null) {
                try {
                    server.Kill();
                    server.Close();

                    Console.WriteLine("Node Server Killed");
                }
                catch (Exception e) {
                    Console.WriteLine(e.Message);
                }
            }
        }
    }
}
