/*
 * Holds a fixed table of byte buffers arranged as 64 rows of two 16-byte arrays, built once in the
 * constructor and exposed through a public field. The constants fix the table's shape, and the
 * constructor allocates every slot so that callers reading any row and column within range get a
 * non-null buffer. There is no lookup or update logic here: callers index the table directly and
 * may read, overwrite or replace its buffers.
 */
namespace BIMS_HardwareDevice.Dog_SafeNet
{
    /// <summary>
    /// Instances hold no state beyond the one table, and each new instance gets its own freshly
    /// allocated buffers, so changes made through one instance are not seen by another.
    /// </summary>
    public class EncryptionArrayFeature1_2
    {
        /// <summary>
        /// Number of rows in the table; valid row indexes run from 0 to 63. Being a public const,
        /// its value is copied into any assembly that uses it at compile time, so changing it means
        /// rebuilding those callers as well.
        /// </summary>
        public const int GenerateCount = 64;
        /// <summary>
        /// Length in bytes of every buffer in the table. With 64 rows and two buffers per row that
        /// is 128 buffers of 16 bytes, or 2048 bytes in all.
        /// </summary>
        public const int EncryptDataLen = 16;
        /// <summary>
        /// Public constant exposed for callers; no code shown here reads it.
        /// </summary>
        public const int GenArrFeatureID = 1;
        /// <summary>
        /// Rectangular array of references to byte arrays: its first dimension has GenerateCount
        /// rows and its second exactly two columns, so GetLength(0) is 64 and GetLength(1) is 2.
        /// The field is public and not readonly, so any caller can swap a single buffer, for
        /// example encryptionArray[5, 1] = otherBytes, or replace the whole table, and the later
        /// buffers need not then be 16 bytes long.
        /// </summary>
        public byte[,][] encryptionArray;

        /// <summary>
        /// Creating the outer array only sets up its 128 slots, each holding null; the assignments
        /// that follow give every slot its own array, so that reading encryptionArray[i, j].Length
        /// works for any i from 0 to 63 and j of 0 or 1 instead of throwing NullReferenceException.
        /// </summary>
        public EncryptionArrayFeature1_2()
        {
            // Placeholder values: the real request/response pairs are supplied separately.
            encryptionArray = new byte[EncryptionArrayFeature1_2.GenerateCount, 2][];
            // Each new byte array starts with all its bytes set to zero, as .NET arrays do, and
            // rows are filled in order, column 0 before column 1. The row indexes are written out
            // as literals rather than derived from GenerateCount, so changing that constant alone
            // does not keep them in step: at 65 the last row stays null, and at 63 the assignments
            // to row 63 throw IndexOutOfRangeException.
            encryptionArray[0, 0] = new byte[EncryptDataLen];
            encryptionArray[0, 1] = new byte[EncryptDataLen];
            encryptionArray[1, 0] = new byte[EncryptDataLen];
            encryptionArray[1, 1] = new byte[EncryptDataLen];
            encryptionArray[2, 0] = new byte[EncryptDataLen];
            encryptionArray[2, 1] = new byte[EncryptDataLen];
            encryptionArray[3, 0] = new byte[EncryptDataLen];
            encryptionArray[3, 1] = new byte[EncryptDataLen];
            encryptionArray[4, 0] = new byte[EncryptDataLen];
            encryptionArray[4, 1] = new byte[EncryptDataLen];
            encryptionArray[5, 0] = new byte[EncryptDataLen];
            encryptionArray[5, 1] = new byte[EncryptDataLen];
            encryptionArray[6, 0] = new byte[EncryptDataLen];
            encryptionArray[6, 1] = new byte[EncryptDataLen];
            encryptionArray[7, 0] = new byte[EncryptDataLen];
            encryptionArray[7, 1] = new byte[EncryptDataLen];
            encryptionArray[8, 0] = new byte[EncryptDataLen];
            encryptionArray[8, 1] = new byte[EncryptDataLen];
            encryptionArray[9, 0] = new byte[EncryptDataLen];
            encryptionArray[9, 1] = new byte[EncryptDataLen];
            encryptionArray[10, 0] = new byte[EncryptDataLen];
            encryptionArray[10, 1] = new byte[EncryptDataLen];
            encryptionArray[11, 0] = new byte[EncryptDataLen];
            encryptionArray[11, 1] = new byte[EncryptDataLen];
            encryptionArray[12, 0] = new byte[EncryptDataLen];
            encryptionArray[12, 1] = new byte[EncryptDataLen];
            encryptionArray[13, 0] = new byte[EncryptDataLen];
            encryptionArray[13, 1] = new byte[EncryptDataLen];
            encryptionArray[14, 0] = new byte[EncryptDataLen];
            encryptionArray[14, 1] = new byte[EncryptDataLen];
            encryptionArray[15, 0] = new byte[EncryptDataLen];
            encryptionArray[15, 1] = new byte[EncryptDataLen];
            encryptionArray[16, 0] = new byte[EncryptDataLen];
            encryptionArray[16, 1] = new byte[EncryptDataLen];
            encryptionArray[17, 0] = new byte[EncryptDataLen];
            encryptionArray[17, 1] = new byte[EncryptDataLen];
            encryptionArray[18, 0] = new byte[EncryptDataLen];
            encryptionArray[18, 1] = new byte[EncryptDataLen];
            encryptionArray[19, 0] = new byte[EncryptDataLen];
            encryptionArray[19, 1] = new byte[EncryptDataLen];
            encryptionArray[20, 0] = new byte[EncryptDataLen];
            encryptionArray[20, 1] = new byte[EncryptDataLen];
            encryptionArray[21, 0] = new byte[EncryptDataLen];
            encryptionArray[21, 1] = new byte[EncryptDataLen];
            encryptionArray[22, 0] = new byte[EncryptDataLen];
            encryptionArray[22, 1] = new byte[EncryptDataLen];
            encryptionArray[23, 0] = new byte[EncryptDataLen];
            encryptionArray[23, 1] = new byte[EncryptDataLen];
            encryptionArray[24, 0] = new byte[EncryptDataLen];
            encryptionArray[24, 1] = new byte[EncryptDataLen];
            encryptionArray[25, 0] = new byte[EncryptDataLen];
            encryptionArray[25, 1] = new byte[EncryptDataLen];
            encryptionArray[26, 0] = new byte[EncryptDataLen];
            encryptionArray[26, 1] = new byte[EncryptDataLen];
            encryptionArray[27, 0] = new byte[EncryptDataLen];
            encryptionArray[27, 1] = new byte[EncryptDataLen];
            encryptionArray[28, 0] = new byte[EncryptDataLen];
            encryptionArray[28, 1] = new byte[EncryptDataLen];
            encryptionArray[29, 0] = new byte[EncryptDataLen];
            encryptionArray[29, 1] = new byte[EncryptDataLen];
            encryptionArray[30, 0] = new byte[EncryptDataLen];
            encryptionArray[30, 1] = new byte[EncryptDataLen];
            encryptionArray[31, 0] = new byte[EncryptDataLen];
            encryptionArray[31, 1] = new byte[EncryptDataLen];
            encryptionArray[32, 0] = new byte[EncryptDataLen];
            encryptionArray[32, 1] = new byte[EncryptDataLen];
            encryptionArray[33, 0] = new byte[EncryptDataLen];
            encryptionArray[33, 1] = new byte[EncryptDataLen];
            encryptionArray[34, 0] = new byte[EncryptDataLen];
            encryptionArray[34, 1] = new byte[EncryptDataLen];
            encryptionArray[35, 0] = new byte[EncryptDataLen];
            encryptionArray[35, 1] = new byte[EncryptDataLen];
            encryptionArray[36, 0] = new byte[EncryptDataLen];
            encryptionArray[36, 1] = new byte[EncryptDataLen];
            encryptionArray[37, 0] = new byte[EncryptDataLen];
            encryptionArray[37, 1] = new byte[EncryptDataLen];
            encryptionArray[38, 0] = new byte[EncryptDataLen];
            encryptionArray[38, 1] = new byte[EncryptDataLen];
            encryptionArray[39, 0] = new byte[EncryptDataLen];
            encryptionArray[39, 1] = new byte[EncryptDataLen];
            encryptionArray[40, 0] = new byte[EncryptDataLen];
            encryptionArray[40, 1] = new byte[EncryptDataLen];
            encryptionArray[41, 0] = new byte[EncryptDataLen];
            encryptionArray[41, 1] = new byte[EncryptDataLen];
            encryptionArray[42, 0] = new byte[EncryptDataLen];
            encryptionArray[42, 1] = new byte[EncryptDataLen];
            encryptionArray[43, 0] = new byte[EncryptDataLen];
            encryptionArray[43, 1] = new byte[EncryptDataLen];
            encryptionArray[44, 0] = new byte[EncryptDataLen];
            encryptionArray[44, 1] = new byte[EncryptDataLen];
            encryptionArray[45, 0] = new byte[EncryptDataLen];
            encryptionArray[45, 1] = new byte[EncryptDataLen];
            encryptionArray[46, 0] = new byte[EncryptDataLen];
            encryptionArray[46, 1] = new byte[EncryptDataLen];
            encryptionArray[47, 0] = new byte[EncryptDataLen];
            encryptionArray[47, 1] = new byte[EncryptDataLen];
            encryptionArray[48, 0] = new byte[EncryptDataLen];
            encryptionArray[48, 1] = new byte[EncryptDataLen];
            encryptionArray[49, 0] = new byte[EncryptDataLen];
            encryptionArray[49, 1] = new byte[EncryptDataLen];
            encryptionArray[50, 0] = new byte[EncryptDataLen];
            encryptionArray[50, 1] = new byte[EncryptDataLen];
            encryptionArray[51, 0] = new byte[EncryptDataLen];
            encryptionArray[51, 1] = new byte[EncryptDataLen];
            encryptionArray[52, 0] = new byte[EncryptDataLen];
            encryptionArray[52, 1] = new byte[EncryptDataLen];
            encryptionArray[53, 0] = new byte[EncryptDataLen];
            encryptionArray[53, 1] = new byte[EncryptDataLen];
            encryptionArray[54, 0] = new byte[EncryptDataLen];
            encryptionArray[54, 1] = new byte[EncryptDataLen];
            encryptionArray[55, 0] = new byte[EncryptDataLen];
            encryptionArray[55, 1] = new byte[EncryptDataLen];
            encryptionArray[56, 0] = new byte[EncryptDataLen];
            encryptionArray[56, 1] = new byte[EncryptDataLen];
            encryptionArray[57, 0] = new byte[EncryptDataLen];
            encryptionArray[57, 1] = new byte[EncryptDataLen];
            encryptionArray[58, 0] = new byte[EncryptDataLen];
            encryptionArray[58, 1] = new byte[EncryptDataLen];
            encryptionArray[59, 0] = new byte[EncryptDataLen];
            encryptionArray[59, 1] = new byte[EncryptDataLen];
            encryptionArray[60, 0] = new byte[EncryptDataLen];
            encryptionArray[60, 1] = new byte[EncryptDataLen];
            encryptionArray[61, 0] = new byte[EncryptDataLen];
            encryptionArray[61, 1] = new byte[EncryptDataLen];
            encryptionArray[62, 0] = new byte[EncryptDataLen];
            encryptionArray[62, 1] = new byte[EncryptDataLen];
            // Last row: row 63 is the highest index the outer array accepts, so after this pair of
            // assignments all 128 slots are filled. Any index of 64 or more, or a column other
            // than 0 or 1, throws IndexOutOfRangeException.
            encryptionArray[63, 0] = new byte[EncryptDataLen];
            encryptionArray[63, 1] = new byte[EncryptDataLen];
        }
    }
}
