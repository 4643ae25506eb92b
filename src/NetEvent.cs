/*
 * Holds one logged network event (its name, clock time, data values and side) and renders it as a
 * single text line with fields separated by three spaces.
 */
using System;

namespace NetworkingLibrary
{
    internal class NetEvent
    {
        private string Name { get; }
        private double Time { get; }
        private object[] Data { get; }
        private NetSide NetSide { get; }
        public NetEvent(string name, double time, object[] data, NetSide netSide)
        {
            Name = name;
            Time = time;
            Data = data;
            NetSide = netSide;
        }


        public override string ToString()
        {
            string value = String.Format("Name: {0}   Time: {1}   ", Name, Time);
            int i = 0;
            foreach (object dataPiece in Data)
            {
                // Each value is labelled by its position, so a second value of 7 becomes
                // "DataString1: 7".
                value += String.Format("DataString{0}: {1}   ", i, dataPiece);
                i++;
            }
            return value + "NetSide: " + Enum.GetName(typeof(NetSide), NetSide);
        }
    }
}
