/*
 * Pairs an event name with its data string in public fields the constructor fills.
 */
using System;

namespace PeltaNo.Sky.Data.Seldetix
{
    public class SeldetixEventArgs : EventArgs
    {
        public string Name;
        public string Data;

        public SeldetixEventArgs(string name, string data)
        {
            this.Name = name;
            this.Data = data;
        }
    }
}
