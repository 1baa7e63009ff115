/*
 * Reads and rewrites one host controller's flash through TbtMachine, keyed by the id it was built
 * with. The version is parsed from the flash with FwFile.ReadVersion, the same header rule used
 * for image files, so after an update the controller reports the version of the image written to
 * it. UpdateFirmwareAsync runs on a thread-pool task: it checks the image, writes it in 256-byte
 * blocks while reporting percentages, then optionally reads the flash back and compares.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ThunderboltDriver;

namespace FwUpdaterCore
{
    /// <summary>
    /// One Thunderbolt host controller of this machine.
    /// </summary>
    public class HostController
    {
        private const int BlockSize = 256;

        private readonly string _id;

        internal HostController(string id)
        {
            _id = id;
        }

        /// <summary>
        /// The firmware version, read from the controller's flash.
        /// </summary>
        public string Version
        {
            get
            {
                // Reads the whole flash on every get, with no caching, and throws rather than
                // returning null when the first line is not a valid header.
                return FwFile.ReadVersion(TbtMachine.ReadFlash(_id)) ??
                    throw new InvalidDataException("The flash of Thunderbolt host controller " + _id + " holds no valid firmware.");
            }
        }

        /// <summary>
        /// Writes the image to the controller's flash block by block, reporting the percentage done.
        /// </summary>
        public Task UpdateFirmwareAsync(string imagePath, bool verify, IProgress<uint> progress)
        {
            return Task.Run(() =>
            {
                FwFile image = new FwFile(imagePath);
                // The image is checked before any block is written, so a bad image leaves the
                // flash unchanged.
                if (!image.IsValid)
                {
                    throw new InvalidDataException("'" + imagePath + "' is not a valid firmware image.");
                }

                byte[] data = image.Data;
                for (int offset = 0; offset < data.Length; offset += BlockSize)
                {
                    // The last block may be short: a 600-byte image gives blocks of 256, 256 and
                    // 88 bytes.
                    byte[] block = data.Skip(offset).Take(BlockSize).ToArray();
                    TbtMachine.WriteFlash(_id, offset, block);
                    // The product is computed as long so it cannot overflow int. For 600 bytes the
                    // reports are 42, 85 and 100, and the last report is always 100.
                    progress?.Report((uint)((offset + block.Length) * 100L / data.Length));
                }

                // Only the first data.Length bytes are compared, because flash beyond the image
                // keeps its old contents.
                if (verify && !TbtMachine.ReadFlash(_id).Take(data.Length).SequenceEqual(data))
                {
                    throw new IOException("The flash of Thunderbolt host controller " + _id + " differs from the image written to it.");
                }
            });
        }
    }
}
