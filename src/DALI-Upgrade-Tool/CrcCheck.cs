/*
 * Checks a binary file against a stored checksum file. Both files are read whole, the binary is
 * reinterpreted as 32-bit words, and a CRC-32 is computed over those words one at a time. That CRC
 * is then compared with the first four bytes of the sum file. A missing, empty or short-read file,
 * or any exception, gives false.
 */
using System;
using System.IO;
using LoggingSystem;

namespace DALI_Upgrade_Tool {
    public class CrcCheck {
        public Boolean Validate(FileInfo binFile, FileInfo sumFile){
            try {
                var binFileSize = ReadFile(binFile, out var binData);

                var sumFileSize = ReadFile(sumFile, out var sumData);

                // ReadFile returns 0 for a missing file, an empty file or a size mismatch, so any
                // of these skips the check and falls through to false.
                if (binFileSize != 0 && sumFileSize != 0) {
                    var arrCrc =   ByteArrayToUintArray(binData);
                    // The byte count divided by four gives the number of words to process; for
                    // example, a 1024-byte file gives 256 words.
                    var crcCalculationFile = Crc32(arrCrc, binFileSize / 4) ;
                    // This reads the stored CRC in the machine's byte order, and a sum file
                    // shorter than four bytes throws here and is caught.
                    var crcValueFile = BitConverter.ToUInt32(sumData, 0);
                    return crcCalculationFile == crcValueFile;
                }
            }
            catch (Exception e) {
                Log.WriteLine(e.Message);
            }

            return false;
        }

        private uint[] ByteArrayToUintArray(byte[] target) {
            var array = new uint[target.Length ];
            // copy the bytes
            Buffer.BlockCopy(target, 0, array, 0, target.Length);
            return array;
        }

        /// <summary>Calculate value CRC32.</summary>
        /// <param name="crc">Current CRC value.</param>
        /// <param name="data">Data to calculate CRC32.</param>
        /// <returns>CRC32 stored to uint.</returns>
        private uint  crc32Increment(uint crc, uint data) {
            // The whole word is XORed into the register, and then 32 MSB-first shifts apply the
            // standard CRC-32 polynomial with no bit reflection.
            crc = crc ^ data;
            for (var i = 0; i < 32; i++)
                if ((crc & 0x80000000) != 0u)
                    crc = (crc << 1)  ^ 0x04C11DB7;
                else
                    crc = crc << 1;

            return crc;
        }

        /// <summary>Calculate the CRC32.</summary>
        /// <param name="buffer">Pointer to buffer.</param>
        /// <param name="size">Number of data.</param>
        /// <returns>CRC32 stored to uint.</returns>
        private uint Crc32(uint[] buffer, uint size) {
            uint i = 0;
            // The register starts at all ones and the result is returned with no final XOR.
            uint crc = 0xFFFFFFFF;

            for (; size > 0; size--) {
                crc =crc32Increment(crc, buffer[i]);
                i++;
            }
            return crc;
        }

        private uint ReadFile(FileInfo fileInfo, out byte[] data) {
            if (fileInfo.Exists) {
                var pFileSize = fileInfo.Length;
                var bytes = File.ReadAllBytes(fileInfo.FullName);
                // A length that differs from FileInfo.Length means the file changed between the
                // size lookup and the read.
                if (bytes.Length != pFileSize) {
                    data = null;
                    return 0;
                } else {
                    data = bytes;
                    return (uint)pFileSize;
                }
            } else {
                data = null;
                return 0;
            }
        }
    }
}
