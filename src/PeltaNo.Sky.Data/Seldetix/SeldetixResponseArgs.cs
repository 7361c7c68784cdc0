/*
 * Same shape as SeldetixEventArgs but internal, pairing a response name with its data string.
 */
using System;

namespace PeltaNo.Sky.Data.Seldetix
{
    internal class SeldetixResponseArgs : EventArgs
    {
        public string Name;
        public string Data;

        public SeldetixResponseArgs(string name, string data)
        {
            this.Name = name;
            this.Data = data;
        }
    }
}
