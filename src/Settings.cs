using System;
using System.IO;

namespace SolvaNix
{
    // The program's own folder, "LorraRen" under the user's application data. It is made when first
    // asked for, so that files can be written into it straight away.
    static class Settings
    {
        public static readonly string Folder = Directory.CreateDirectory(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "LorraRen")).FullName;
    }
}
