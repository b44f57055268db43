using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace HTTPProtocol.Helpers
{
    public static class ZipHelper
    {
        /// <summary>
        /// Puts each file (Item2) into the archive under its folder (Item1), whose '\' separators
        /// become the '/' of zip entry names.
        /// </summary>
        public static void CompressFolders(List<Tuple<string, string>> paths, string zipFile, CompressionLevel level)
        {
            using (var archive = ZipFile.Open(zipFile, ZipArchiveMode.Create))
            {
                foreach (var path in paths)
                {
                    var entryName = path.Item1.Replace('\\', '/') + "/" + Path.GetFileName(path.Item2);
                    archive.CreateEntryFromFile(path.Item2, entryName, level);
                }
            }
        }
    }
}
