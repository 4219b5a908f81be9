/*
 * Gzip-compresses or decompresses the contents of a MemoryStream in place, so callers keep the
 * same stream instance and get it back rewound to position 0. Each method writes through
 * GZipStream into a temporary MemoryStream, then resizes the caller's stream with SetLength and
 * copies the result over it. Deflate skips inputs under the size limit and keeps the original
 * bytes whenever compression would make them larger, and its bool reports whether the stream now
 * holds gzip data. Inflate treats the whole stream as gzip data, so callers need that bool to know
 * whether to call it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;

namespace SharedCode
{
    public static class Compression
    {


        /// <summary>
        /// Inputs shorter than this many bytes are left uncompressed. A 4999-byte stream returns
        /// false untouched, while a 5000-byte one is tried.
        /// </summary>
        private const int compressedlimitsize = 5000;

        public static bool DeflateMemoryStream(ref MemoryStream rawInput)
        {
            if (rawInput.Length < compressedlimitsize)
            {
                return false;
            }
            using (var zipStream = new MemoryStream((int)rawInput.Length))
            {
                zipStream.Position = 0;
                // leaveOpen is true, so disposing the GZipStream at the end of this block writes
                // its final data into zipStream without closing it. zipStream.Length is only
                // complete after that disposal.
                using (var Compress = new GZipStream(zipStream, CompressionLevel.Optimal, true))
                {
                    rawInput.Position = 0;
                    rawInput.ReleaseUnused();
                    rawInput.CopyTo(Compress);
                    Compress.Flush();
                    rawInput.Flush();
                }
                zipStream.ReleaseUnused();
                // If the gzip output is longer than the input, as with random bytes that grow, the
                // caller's stream keeps its original bytes, is rewound, and false is returned.
                if (zipStream.Length > rawInput.Length)
                {
                    rawInput.Position = 0;
                    return false;
                }
                // Truncating to the compressed length drops the tail of the original bytes before
                // the copy. For example, 20000 bytes that compress to 3000 leave a 3000-byte
                // stream holding only gzip data.
                rawInput.SetLength(zipStream.Length);
                rawInput.ReleaseUnused();
                rawInput.Position = 0;
                zipStream.Position = 0;
                zipStream.CopyTo(rawInput);
                zipStream.Flush();
                rawInput.Flush();
            }
            rawInput.Position = 0;
            rawInput.ReleaseUnused();
            return true;
        }
        public static async ValueTask<bool> DeflateMemoryStreamAsync(MemoryStream rawInput)
        {
            if (rawInput.Length < compressedlimitsize)
            {
                return false;
            }

            using (var compressedStream = new MemoryStream((int)rawInput.Length))
            {
                compressedStream.Position = 0;
                // Follows the same sequence as DeflateMemoryStream. Here the GZipStream is
                // disposed asynchronously in finally, so its final block reaches compressedStream
                // before the length check.
                var zipStream = new GZipStream(compressedStream, CompressionLevel.Optimal, true);
                try
                {
                    rawInput.Position = 0;
                    rawInput.ReleaseUnused();
                    await rawInput.CopyToAsync(zipStream).ConfigureAwait(false);
                    await zipStream.FlushAsync().ConfigureAwait(false);
                    await rawInput.FlushAsync().ConfigureAwait(false);

                }
                finally
                {
                    if (zipStream != null)
                    {
                        await zipStream.DisposeAsync();

                    }
                }
                compressedStream.ReleaseUnused();
                if (compressedStream.Length > rawInput.Length)
                {
                    rawInput.Position = 0;
                    return false;
                }
                rawInput.SetLength(compressedStream.Length);
                rawInput.ReleaseUnused();
                rawInput.Position = 0;
                compressedStream.Position = 0;

                await compressedStream.CopyToAsync(rawInput).ConfigureAwait(false);
                await compressedStream.FlushAsync().ConfigureAwait(false);
                await rawInput.FlushAsync().ConfigureAwait(false);
            }
            rawInput.Position = 0;
            rawInput.ReleaseUnused();
            return true;
        }

        public static bool InflateMemoryStream(ref MemoryStream rawInput)
        {
            rawInput.Position = 0;
            rawInput.ReleaseUnused();

            // The capacity hint is only the compressed size, and the stream grows as decompressed
            // bytes arrive.
            using (var outPutStream = new MemoryStream((int)rawInput.Length))
            {
                outPutStream.Position = 0;
              
                using (var Decompress = new GZipStream(rawInput, CompressionMode.Decompress, true))
                {
                    Decompress.CopyTo(outPutStream);
                    Decompress.Flush();
                }
                outPutStream.Position = 0;
                rawInput.Position = 0;
                // The decompressed length is usually larger than the input, so SetLength grows
                // rawInput before the copy overwrites it from position 0.
                rawInput.SetLength(outPutStream.Length);
                rawInput.ReleaseUnused();
                outPutStream.ReleaseUnused();
                outPutStream.CopyTo(rawInput);
                outPutStream.Flush();
                rawInput.Flush();
            }
            rawInput.Position = 0;
            rawInput.ReleaseUnused();
            // Always returns true, because a stream that is not gzip data makes GZipStream throw
            // instead.
            return true;
        }



        public static async ValueTask<(bool outcome, MemoryStream outPutStream)> InflateMemoryStreamAsync(MemoryStream rawInput)
        {
            rawInput.Position = 0;
            rawInput.ReleaseUnused();

            using (var uncompressedStream = new MemoryStream((int)rawInput.Length))
            {
                uncompressedStream.Position = 0;
                //Decompress each chunk and append uncompressed bytes to the memory buffer
                var zipStream = new GZipStream(rawInput, CompressionMode.Decompress, true);
                try
                {
                    await zipStream.CopyToAsync(uncompressedStream).ConfigureAwait(false);
                    await zipStream.FlushAsync().ConfigureAwait(false);
                }
                finally
                {
                    if (zipStream != null)
                    {
                        await zipStream.DisposeAsync();
                    }
                }
                uncompressedStream.Position = 0;
                rawInput.Position = 0;
                rawInput.SetLength(uncompressedStream.Length);
                rawInput.ReleaseUnused();
                uncompressedStream.ReleaseUnused();
                await uncompressedStream.CopyToAsync(rawInput).ConfigureAwait(false);
                await uncompressedStream.FlushAsync().ConfigureAwait(false);
                await rawInput.FlushAsync().ConfigureAwait(false);
            }
            rawInput.Position = 0;
            rawInput.ReleaseUnused();
            // The returned stream is the same instance that was passed in, now holding the
            // decompressed bytes.
            return (true, rawInput);
        }

    }
}
