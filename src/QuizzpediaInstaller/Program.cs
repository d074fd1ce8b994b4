/*
 * Checks that MongoDB and then Node.js are installed and exits with a message at the first one
 * missing. Otherwise it installs node modules, starts Mongo, populates the database and starts the
 * server, then stops server and Mongo after Enter.
 */
using System;
using System.Diagnostics;

namespace quizzpediaInstaller
{
    class Program
    {
        static void Main(string[] args) {
            foreach (string name in new[] { "MongoDB", "Node.js" }) {
                if (!Util.isInstalled(name)) {
                    Console.WriteLine(name + " is not installed");
                    return;
                }
            }

            Util.installNodeModules();
            Process mongo = Util.startMongo();
            Util.populateDB();
            Process server = Util.startServer();

            Console.WriteLine("Press Enter to stop the server");
            Console.ReadLine();
            Util.stopServer(server);
            Util.stopMongo(mongo);
        }
    }
}
