using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace NetworkingLibrary
{
    /// <summary>
    /// Buffers timestamped events in two lists and writes them to a log file from a background
    /// thread, so callers of Log never wait on file I/O.
    /// </summary>
    public static class NetLogger
    {
        private static bool Active;
        private static List<NetEvent> _netEvents1;
        private static List<NetEvent> _netEvents2;
        private static bool _primaryListActive;
        private static StreamWriter _logFileWriter;
        private static NetSide _netSide;
        private const int EVENTS_LIST_SIZE = 1000;

        private static List<NetEvent> CurrentEvents
        {
            get
            {
                if (_primaryListActive)
                    return _netEvents1;
                return _netEvents2;
            }
        }

        /// <summary>
        /// Always the list not receiving new events; only the background thread reads or clears it.
        /// </summary>
        private static List<NetEvent> InactiveEvents
        {
            get
            {
                if (_primaryListActive)
                    return _netEvents2;
                return _netEvents1;
            }
        }

        /// <summary>
        /// Must run before Log, which otherwise adds to a null list. Starts a thread that runs
        /// until Exit.
        /// </summary>
        public static void Init(NetSide netSide)
        {
            _netSide = netSide;
            _netEvents1 = new List<NetEvent>(EVENTS_LIST_SIZE);
            _netEvents2 = new List<NetEvent>(EVENTS_LIST_SIZE);
            _primaryListActive = true;
            _logFileWriter = new StreamWriter(CreateLogFile());
            Active = true;
            System.Threading.Thread handlingThread = new System.Threading.Thread(HandleEventLists);
            handlingThread.Start();
        }

        private static FileStream CreateLogFile()
        {
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NetLogs");
            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);
            // ToFileTime in the name gives each run its own file.
            return File.Open(Path.Combine(folder, "NetEventLog " + DateTime.Now.ToFileTime() + ".txt"),
                             FileMode.OpenOrCreate);
        }

        /// <summary>
        /// The background thread notices this within about 10 ms, writes the remaining events, then
        /// closes the file.
        /// </summary>
        public static void Exit()
        {
            Active = false;
        }

        /// <summary>
        ///     Only call from the main thread, in order to sync the log clock.
        /// </summary>
        public static void SetTime(double time)
        {
            GlobalTime = time;
        }

        private static object _listLock = new object();

        private static void HandleEventLists()
        {
            while (Active)
            {
                // Capacity starts at 1000, so a swap happens once more than 500 events are
                // waiting.
                if (CurrentEvents.Count > CurrentEvents.Capacity / 2)
                {
                    lock (_listLock)
                    {
                        // Only the swap needs the lock: after it, Log adds to the other list and
                        // never touches the one being written and cleared.
                        _primaryListActive = !_primaryListActive;
                    }
                    SaveEvents(InactiveEvents);
                    InactiveEvents.Clear();
                }
                System.Threading.Thread.Sleep(10);
            }

            // Flushes whatever was logged after the last swap before the writer is closed, under
            // the lock, since Log may still be adding to this list.
            lock (_listLock)
            {
                SaveEvents(CurrentEvents);
            }
            _logFileWriter.Close();
        }

        private static void SaveEvents(List<NetEvent> eventList)
        {
            foreach (NetEvent netEvent in eventList)
                _logFileWriter.WriteLine(netEvent.ToString());
        }

        /// <summary>
        /// Safe to call from any thread; the time is taken when the event is logged, not when it is
        /// written.
        /// </summary>
        public static void Log(string name, params object[] data)
        {
            lock (_listLock)
            {
                CurrentEvents.Add(new NetEvent(name, GlobalTime, data, _netSide));
            }
        }


        private static long _tickOffset = 0;

        /// <summary>
        /// Seconds since the Stopwatch epoch, shifted by _tickOffset. For example, setting 5.0 at a
        /// frequency of 10,000,000 makes later reads count on from 5.0.
        /// </summary>
        private static double GlobalTime
        {
            get { return (Stopwatch.GetTimestamp() + _tickOffset) / (double) Stopwatch.Frequency; }
            set { _tickOffset = (long) (value * Stopwatch.Frequency) - Stopwatch.GetTimestamp(); }
        }
    }
}
