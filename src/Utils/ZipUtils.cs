/*
 * Reads a single entry of a SharpZipLib archive fully into a byte array.
 */
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace WELBETOR.Activation.Utils {
    class ZipUtils {
        /// <summary>
        /// Returns null when no entry has this exact, case-sensitive name or the entry is not a
        /// file. A zero size gives an empty array.
        /// </summary>
        public static byte[] GetBytes(ICSharpCode.SharpZipLib.Zip.ZipFile zipFile, string entryName) {
            int entryIndex = zipFile.FindEntry(entryName, ignoreCase: false);
            if (entryIndex >= 0) {
                ZipEntry zipEntry = zipFile[entryIndex];
                if (zipEntry.IsFile) {
                    using (var inStream = zipFile.GetInputStream(zipEntry)) {
                        // When the entry's size is known, the buffer is allocated once at exactly
                        // that size.
                        int size = (int)zipEntry.Size;
                        if (size > 0) {
                            // we know exact memory need
                            byte[] data = new byte[size];
                            // A single Read may return fewer bytes than asked, so reading goes on
                            // until the entry is complete or the stream ends.
                            int bytesRead = 0, count;
                            while (bytesRead < size && (count = inStream.Read(data, bytesRead, size - bytesRead)) > 0)
                                bytesRead += count;
                            // The array shrinks if the stream ended early. For example, a size of
                            // 100 with only 60 bytes read gives a 60-byte array.
                            Array.Resize(ref data, bytesRead);
                            return data;
                        } else if (size < 0) {
                            using (var memory = new MemoryStream()) {
                                inStream.CopyTo(memory);
                                return memory.ToArray();
                            }
                        } else {
                            return Array.Empty<byte>();
                        }
                    }
                }
            }

            return null;
        }
    }
}
