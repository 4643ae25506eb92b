/*
 * Checks that NetLogger writes one line per Log call into a new file in the NetLogs folder, and
 * that Exit closes that file. Each test records the files already in the folder, calls Init, logs,
 * and calls Exit. It then finds its own file as the one new file. It polls that file until the
 * expected content or state shows up.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace NetworkingLibrary.Tests
{
    public class NetLoggerTests
    {
        [Fact]
        public void EveryEventFromEveryThreadReachesTheLogFile()
        {
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NetLogs");
            // Snapshot of existing files, so that Except leaves only the file this run creates.
            // Assert.Single fails if there is none or more than one.
            string[] before = Directory.Exists(folder) ? Directory.GetFiles(folder) : new string[0];

            NetLogger.Init(NetSide.Client);
            // The pattern below expects each logged time to lie between 1000 and 1060, starting
            // from the value set here.
            NetLogger.SetTime(1000.0);
            Parallel.For(0, 4, thread =>
            {
                for (int i = 0; i < 300; i++)
                    NetLogger.Log("Event", thread, i);
            });
            NetLogger.Exit();

            string file = Assert.Single(Directory.GetFiles(folder).Except(before));
            string[] lines = new string[0];
            // Polls for up to 100 × 50 ms, about five seconds, until all 1200 lines exist. An
            // IOException while the file is still in use only means trying again.
            for (int wait = 0; wait < 100 && lines.Length < 1200; wait++)
            {
                Thread.Sleep(50);
                try { lines = File.ReadAllLines(file); } catch (IOException) { }
            }

            // 4 threads × 300 events = 1200 lines.
            Assert.Equal(1200, lines.Length);
            var events = lines.Select(line =>
            {
                // Each line must match this exact layout, with three spaces between fields. The
                // thread number is 0–3.
                Match match = Regex.Match(line,
                    @"^Name: Event   Time: (\S+)   DataString0: ([0-3])   DataString1: (\d+)   NetSide: Client$");
                Assert.True(match.Success, line);
                // The time is parsed with the current culture, so its decimal separator must match
                // the one in the file.
                Assert.InRange(double.Parse(match.Groups[1].Value, CultureInfo.CurrentCulture), 1000.0, 1060.0);
                return match.Groups[2].Value + "," + match.Groups[3].Value;
            });
            // 1200 distinct "thread,i" pairs prove that no event was lost or written twice.
            Assert.Equal(1200, events.Distinct().Count());
        }

        [Fact]
        public void ExitClosesTheFileWhileAnotherThreadStillLogs()
        {
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NetLogs");
            string[] before = Directory.Exists(folder) ? Directory.GetFiles(folder) : new string[0];

            NetLogger.Init(NetSide.Server);
            bool stop = false, closed = false;
            // Keeps logging until told to stop. Volatile.Read makes the stop flag set on the test
            // thread visible here.
            Thread logging = new Thread(() =>
            {
                while (!Volatile.Read(ref stop))
                    NetLogger.Log("Late");
            });
            logging.Start();
            // Gives the logging thread time to start, so Exit happens while Log calls are running.
            Thread.Sleep(20);
            NetLogger.Exit();

            string file = Assert.Single(Directory.GetFiles(folder).Except(before));
            for (int wait = 0; wait < 100 && !closed; wait++)
            {
                Thread.Sleep(50);
                // Opening with FileShare.None only works once no other handle holds the file. So
                // "closed" means the logger let the file go even though "Late" events keep coming.
                try { using (File.Open(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) closed = true; }
                catch (IOException) { }
            }
            // Logging stops only after the check, so it runs for the whole wait.
            Volatile.Write(ref stop, true);
            logging.Join();
            Assert.True(closed);
        }
    }
}
