/*
 * Wraps a MemoryStream as a SharpZipLib IStaticDataSource, rewound so reads start at its
 * beginning.
 */
using System.IO;
using ICSharpCode.SharpZipLib.Zip;

namespace WELBETOR.Activation.Utils {
    class MemoryStreamData : IStaticDataSource {
        MemoryStream _stream;

        public MemoryStreamData(MemoryStream stream) {
            _stream = stream;
            // Rewinds only here; GetSource returns the same stream unrewound.
            _stream.Position = 0;
        }

        public Stream GetSource() {
            return _stream;
        }
    }
}
