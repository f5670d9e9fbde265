/*
 * Builds a table of 64 rows with two 16-byte buffers per row when an instance is created, and
 * exposes it through a public field. The constructor allocates a rectangular array whose cells are
 * byte arrays. It fills each of the 128 cells with its own buffer and only then assigns the
 * finished table to the field, so a new instance never exposes null cells. Two constants fix the
 * table's shape, and a third carries a numeric identifier; no member of this class touches the
 * table after construction.
 */
namespace BIMS_HardwareDevice.Dog_SafeNet
{
    /// <summary>
    /// Each instance owns a separate table, since the buffers are created on every construction
    /// rather than shared between instances.
    /// </summary>
    public class EncryptionArrayFeature0
    {
        /// <summary>
        /// Number of rows in the table; the constructor writes rows 0 through 63 by explicit index,
        /// so raising this value alone leaves the added rows with null cells, and lowering it makes
        /// the constructor throw IndexOutOfRangeException at the first index past the new bound.
        /// </summary>
        public const int GenerateCount = 64;
        /// <summary>
        /// Length in bytes of every buffer in the table, so the whole table holds 64 × 2 × 16 =
        /// 2048 bytes of buffer space.
        /// </summary>
        public const int EncryptDataLen = 16;

        /// <summary>
        /// Numeric identifier with value 0; as a const it is copied into calling code at build
        /// time, so callers compiled elsewhere keep the old value until rebuilt if it changes.
        /// </summary>
        public const int GenArrFeatureID = 0;
        /// <summary>
        /// Public and writable, so any holder of an instance can replace the table or overwrite
        /// bytes in its buffers; the first index picks the row (0 to 63), the second picks one of
        /// two slots (0 or 1), and the inner array is the 16-byte buffer.
        /// </summary>
        public byte[,][] encryptionArray;

        /// <summary>
        /// Takes no input and cannot fail with the current constants; each call allocates 129
        /// arrays, the rectangular table plus 128 buffers.
        /// </summary>
        public EncryptionArrayFeature0()
        {
            // Declares only the outer 64-by-2 shape; C# leaves every cell null until a buffer is
            // assigned, which is why each cell is filled one by one below.
            byte[,][] input0 = new byte[GenerateCount, 2][];
            // Each row gets two independent buffers, slot 0 and slot 1, rather than one buffer
            // referenced twice, so writing to one slot never changes the other; for example
            // input0[5, 0] and input0[5, 1] are distinct 16-byte arrays.
            input0[0, 0] = new byte[EncryptDataLen];
            input0[0, 1] = new byte[EncryptDataLen];
            input0[1, 0] = new byte[EncryptDataLen];
            input0[1, 1] = new byte[EncryptDataLen];
            input0[2, 0] = new byte[EncryptDataLen];
            input0[2, 1] = new byte[EncryptDataLen];
            input0[3, 0] = new byte[EncryptDataLen];
            input0[3, 1] = new byte[EncryptDataLen];
            input0[4, 0] = new byte[EncryptDataLen];
            input0[4, 1] = new byte[EncryptDataLen];
            input0[5, 0] = new byte[EncryptDataLen];
            input0[5, 1] = new byte[EncryptDataLen];
            input0[6, 0] = new byte[EncryptDataLen];
            input0[6, 1] = new byte[EncryptDataLen];
            input0[7, 0] = new byte[EncryptDataLen];
            input0[7, 1] = new byte[EncryptDataLen];
            input0[8, 0] = new byte[EncryptDataLen];
            input0[8, 1] = new byte[EncryptDataLen];
            input0[9, 0] = new byte[EncryptDataLen];
            input0[9, 1] = new byte[EncryptDataLen];
            input0[10, 0] = new byte[EncryptDataLen];
            input0[10, 1] = new byte[EncryptDataLen];
            input0[11, 0] = new byte[EncryptDataLen];
            input0[11, 1] = new byte[EncryptDataLen];
            input0[12, 0] = new byte[EncryptDataLen];
            input0[12, 1] = new byte[EncryptDataLen];
            input0[13, 0] = new byte[EncryptDataLen];
            input0[13, 1] = new byte[EncryptDataLen];
            input0[14, 0] = new byte[EncryptDataLen];
            input0[14, 1] = new byte[EncryptDataLen];
            input0[15, 0] = new byte[EncryptDataLen];
            input0[15, 1] = new byte[EncryptDataLen];
            input0[16, 0] = new byte[EncryptDataLen];
            input0[16, 1] = new byte[EncryptDataLen];
            input0[17, 0] = new byte[EncryptDataLen];
            input0[17, 1] = new byte[EncryptDataLen];
            input0[18, 0] = new byte[EncryptDataLen];
            input0[18, 1] = new byte[EncryptDataLen];
            input0[19, 0] = new byte[EncryptDataLen];
            input0[19, 1] = new byte[EncryptDataLen];
            input0[20, 0] = new byte[EncryptDataLen];
            input0[20, 1] = new byte[EncryptDataLen];
            input0[21, 0] = new byte[EncryptDataLen];
            input0[21, 1] = new byte[EncryptDataLen];
            input0[22, 0] = new byte[EncryptDataLen];
            input0[22, 1] = new byte[EncryptDataLen];
            input0[23, 0] = new byte[EncryptDataLen];
            input0[23, 1] = new byte[EncryptDataLen];
            input0[24, 0] = new byte[EncryptDataLen];
            input0[24, 1] = new byte[EncryptDataLen];
            input0[25, 0] = new byte[EncryptDataLen];
            input0[25, 1] = new byte[EncryptDataLen];
            input0[26, 0] = new byte[EncryptDataLen];
            input0[26, 1] = new byte[EncryptDataLen];
            input0[27, 0] = new byte[EncryptDataLen];
            input0[27, 1] = new byte[EncryptDataLen];
            input0[28, 0] = new byte[EncryptDataLen];
            input0[28, 1] = new byte[EncryptDataLen];
            input0[29, 0] = new byte[EncryptDataLen];
            input0[29, 1] = new byte[EncryptDataLen];
            input0[30, 0] = new byte[EncryptDataLen];
            input0[30, 1] = new byte[EncryptDataLen];
            input0[31, 0] = new byte[EncryptDataLen];
            input0[31, 1] = new byte[EncryptDataLen];
            input0[32, 0] = new byte[EncryptDataLen];
            input0[32, 1] = new byte[EncryptDataLen];
            input0[33, 0] = new byte[EncryptDataLen];
            input0[33, 1] = new byte[EncryptDataLen];
            input0[34, 0] = new byte[EncryptDataLen];
            input0[34, 1] = new byte[EncryptDataLen];
            input0[35, 0] = new byte[EncryptDataLen];
            input0[35, 1] = new byte[EncryptDataLen];
            input0[36, 0] = new byte[EncryptDataLen];
            input0[36, 1] = new byte[EncryptDataLen];
            input0[37, 0] = new byte[EncryptDataLen];
            input0[37, 1] = new byte[EncryptDataLen];
            input0[38, 0] = new byte[EncryptDataLen];
            input0[38, 1] = new byte[EncryptDataLen];
            input0[39, 0] = new byte[EncryptDataLen];
            input0[39, 1] = new byte[EncryptDataLen];
            input0[40, 0] = new byte[EncryptDataLen];
            input0[40, 1] = new byte[EncryptDataLen];
            input0[41, 0] = new byte[EncryptDataLen];
            input0[41, 1] = new byte[EncryptDataLen];
            input0[42, 0] = new byte[EncryptDataLen];
            input0[42, 1] = new byte[EncryptDataLen];
            input0[43, 0] = new byte[EncryptDataLen];
            input0[43, 1] = new byte[EncryptDataLen];
            input0[44, 0] = new byte[EncryptDataLen];
            input0[44, 1] = new byte[EncryptDataLen];
            input0[45, 0] = new byte[EncryptDataLen];
            input0[45, 1] = new byte[EncryptDataLen];
            input0[46, 0] = new byte[EncryptDataLen];
            input0[46, 1] = new byte[EncryptDataLen];
            input0[47, 0] = new byte[EncryptDataLen];
            input0[47, 1] = new byte[EncryptDataLen];
            input0[48, 0] = new byte[EncryptDataLen];
            input0[48, 1] = new byte[EncryptDataLen];
            input0[49, 0] = new byte[EncryptDataLen];
            input0[49, 1] = new byte[EncryptDataLen];
            input0[50, 0] = new byte[EncryptDataLen];
            input0[50, 1] = new byte[EncryptDataLen];
            input0[51, 0] = new byte[EncryptDataLen];
            input0[51, 1] = new byte[EncryptDataLen];
            input0[52, 0] = new byte[EncryptDataLen];
            input0[52, 1] = new byte[EncryptDataLen];
            input0[53, 0] = new byte[EncryptDataLen];
            input0[53, 1] = new byte[EncryptDataLen];
            input0[54, 0] = new byte[EncryptDataLen];
            input0[54, 1] = new byte[EncryptDataLen];
            input0[55, 0] = new byte[EncryptDataLen];
            input0[55, 1] = new byte[EncryptDataLen];
            input0[56, 0] = new byte[EncryptDataLen];
            input0[56, 1] = new byte[EncryptDataLen];
            input0[57, 0] = new byte[EncryptDataLen];
            input0[57, 1] = new byte[EncryptDataLen];
            input0[58, 0] = new byte[EncryptDataLen];
            input0[58, 1] = new byte[EncryptDataLen];
            input0[59, 0] = new byte[EncryptDataLen];
            input0[59, 1] = new byte[EncryptDataLen];
            input0[60, 0] = new byte[EncryptDataLen];
            input0[60, 1] = new byte[EncryptDataLen];
            input0[61, 0] = new byte[EncryptDataLen];
            input0[61, 1] = new byte[EncryptDataLen];
            input0[62, 0] = new byte[EncryptDataLen];
            input0[62, 1] = new byte[EncryptDataLen];
            // The last row, index 63 = GenerateCount - 1, so after these two lines all 128 cells
            // hold a buffer.
            input0[63, 0] = new byte[EncryptDataLen];
            input0[63, 1] = new byte[EncryptDataLen];

            // Assigned only after every cell is filled, so the field never refers to a partly
            // built table.
            encryptionArray = input0;
        }
    }
}
