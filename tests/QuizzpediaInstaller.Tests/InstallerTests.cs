/*
 * Tests the installer with stub programs and a stub registry in place of real installs. Each test
 * gets a fresh app folder holding stub app files, a registry copy and a PATH led by the stubs.
 * Some tests call the installer's helpers directly; others run the built executable as a child
 * process and read its output. The constructor's setup must come before any helper call, and
 * Dispose stops whatever processes a test left in the shared fields.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Xunit;

namespace quizzpediaInstaller
{
    // One class, so that no test runs beside another: they share the current folder, PATH and port 3000.
    public class InstallerTests : IDisposable
    {
        /// <summary>
        /// The stubs folder sits five levels above the test binaries' folder.
        /// </summary>
        static string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs"));
        /// <summary>
        /// Fixed path shared by all tests; each constructor overwrites the files in it.
        /// </summary>
        static string registry = Path.Combine(Path.GetTempPath(), "QuizzpediaInstaller.Tests.registry");
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own random folder.
        /// </summary>
        string app = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        string oldPath = Environment.GetEnvironmentVariable("PATH");
        StringBuilder output = new StringBuilder();
        Process mongo, server;

        public InstallerTests() {
            // Keeps each values.xml at the same relative path under the registry copy; the Replace
            // only matches if returned paths start with this exact '/'-joined prefix.
            foreach (string file in Directory.GetFiles(stubs + "/registry", "values.xml", SearchOption.AllDirectories)) {
                string copy = file.Replace(stubs + "/registry", registry);
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy, true);
            }
            Directory.CreateDirectory(app);
            foreach (string file in new[] { "package.json", "bootstrap.js", "server.js" }) {
                File.Copy(Path.Combine(stubs, "quizzpedia", file), Path.Combine(app, file));
            }
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry); // read at the first registry access
            // Stubs come first, so their programs are found before any real ones.
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + oldPath);
            // Helpers such as installNodeModules and populateDB are expected to act in the current
            // folder.
            Environment.CurrentDirectory = app;
        }

        public void Dispose() {
            Util.stopServer(server);
            Util.stopMongo(mongo);
            Environment.SetEnvironmentVariable("PATH", oldPath);
            // Leaves the app folder first, so that it can be deleted.
            Environment.CurrentDirectory = stubs;
            Directory.Delete(app, true);
        }

        [Fact]
        public void programSetsUpAndServesTheAppUntilEnter() {
            Process program = run(registry);

            Assert.True(eventually(() => printed().Contains("Press Enter") && get() != null), printed());
            Assert.Contains("What is the capital of France?", get());
            program.StandardInput.WriteLine();
            Assert.True(eventually(() => printed().Contains("Node Server Killed") && printed().Contains("Mongo Killed")), printed());
            Assert.Null(get());
        }

        [Fact]
        public void programStartsNothingWhenMongoIsMissing() {
            // An empty registry lists nothing as installed, and MongoDB is checked first, so only
            // its message is expected.
            Process program = run(Directory.CreateDirectory(app + "/empty-registry").FullName);

            // Gives the child up to 10 seconds to quit on its own.
            Assert.True(program.WaitForExit(10000));
            program.WaitForExit(); // and for the end of its output
            Assert.Equal("MongoDB is not installed", printed().Trim());
        }

        [Fact]
        public void isInstalledSearchesBothRegistryViews() {
            Assert.True(Util.isInstalled("MongoDB"));
            Assert.True(Util.isInstalled("Node.js"));
            Assert.False(Util.isInstalled("Quizzpedia"));
        }

        [Fact]
        public void mongoRunsFromStartMongoUntilStopMongo() {
            mongo = Util.startMongo();
            int id = mongo.Id;

            Assert.False(mongo.HasExited);
            Util.stopMongo(mongo);
            // Polls until no running process has Mongo's id.
            Assert.True(eventually(() => Process.GetProcesses().All(process => process.Id != id)));
        }

        [Fact]
        public void startMongoPrintsTheErrorWhenMongodIsMissing() {
            TextWriter console = Console.Out;
            StringWriter error = new StringWriter();
            // With only the app folder on PATH, no mongod can be found; Dispose restores PATH.
            Environment.SetEnvironmentVariable("PATH", app);
            Console.SetOut(error);
            Util.startMongo();
            // Restores the console before asserting, so assertion output goes to the real console.
            Console.SetOut(console);
            Assert.NotEmpty(error.ToString().Trim());
            Assert.DoesNotContain("Mongo Started", error.ToString());
        }

        [Fact]
        public void installNodeModulesRunsNpmInstallHere() {
            Util.installNodeModules();

            Assert.True(File.Exists(app + "/package-lock.json"));
        }

        [Fact]
        public void populateDBRunsBootstrapHere() {
            Util.populateDB();

            Assert.Contains("What is the capital of France?", File.ReadAllText(app + "/db.json"));
        }

        [Fact]
        public void serverRunsFromStartServerUntilStopServer() {
            Util.populateDB();
            server = Util.startServer();

            Assert.True(eventually(() => get() != null));
            Assert.Contains("What is the capital of France?", get());
            Util.stopServer(server);
            Assert.True(eventually(() => get() == null));
        }

        /// <summary>
        /// Runs the built installer with piped input and output and points only this child at the
        /// given registry folder.
        /// </summary>
        Process run(string store) {
            Process program = new Process();
            program.StartInfo = new ProcessStartInfo(AppDomain.CurrentDomain.BaseDirectory + "/QuizzpediaInstaller.exe") {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
            };
            program.StartInfo.EnvironmentVariables["MONO_REGISTRY_PATH"] = store;
            // Output lines arrive on another thread, hence the lock shared with printed.
            program.OutputDataReceived += (sender, line) => { lock (output) output.AppendLine(line.Data); };
            program.Start();
            // Async reading can only begin once the process has started.
            program.BeginOutputReadLine();
            return program;
        }

        string printed() {
            lock (output) return output.ToString();
        }

        static bool eventually(Func<bool> condition) {
            // Tries up to 100 times, 200 ms apart (about 20 seconds), then checks one final time
            // for the result.
            for (int i = 0; i < 100 && !condition(); i++) Thread.Sleep(200);
            return condition();
        }

        static string get() {
            try {
                // No proxy, so the request goes straight to port 3000; any WebException, such as a
                // refused connection, counts as the server being down.
                return new WebClient { Proxy = null }.DownloadString("http://127.0.0.1:3000/");
            }
            catch (WebException) {
                return null;
            }
        }
    }
}
