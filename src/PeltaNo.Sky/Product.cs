/*
 * Gives the application's data folder: "Peltano\PelroNor" under the current user's roaming
 * application data folder, recomputed on every read.
 */
namespace PeltaNo.Sky
{
    using System;
    using System.IO;

    public static class Product
    {
        public static string AppDataRootFolder
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Peltano\PelroNor");
            }
        }
    }
}
