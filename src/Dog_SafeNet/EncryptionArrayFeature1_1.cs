/*
 * Holds a fixed table of 64 rows, each with two 16-byte buffers, which the constructor allocates
 * and zero-fills so that no slot is null once an instance exists. The class has no methods;
 * callers read or write the public table and the three public constants directly. The row count
 * and buffer length appear both as constants and as literal numbers in the constructor, so the two
 * must be kept in step by hand.
 */
namespace BIMS_HardwareDevice.Dog_SafeNet
{
    /// <summary>
    /// Each instance owns its own table, because the constructor allocates fresh buffers every
    /// time; two instances never share a buffer.
    /// </summary>
    public class EncryptionArrayFeature1_1
    {
        /// <summary>
        /// Fixes the first dimension of encryptionArray at 64, so valid row indexes run 0 to 63.
        /// The constructor names rows 0 to 63 one by one, so any change here also needs that list
        /// edited. A larger value would leave the extra rows null, and a smaller one would make the
        /// constructor throw IndexOutOfRangeException. As a public const, its value is compiled
        /// into calling code, which must be rebuilt after a change.
        /// </summary>
        public const int GenerateCount = 64;

        /// <summary>
        /// Agrees with the literal 16 used for every buffer in the constructor. The constructor
        /// does not read this constant, so changing it alone leaves the buffers at 16 bytes.
        /// </summary>
        public const int EncryptDataLen = 16;  //被加密的数据长度

        /// <summary>
        /// The class itself never reads this value; like the other constants, it is compiled into
        /// callers as the literal 1.
        /// </summary>
        public const int GenArrFeatureID = 1;

        /// <summary>
        /// A 64-by-2 rectangular array whose cells hold separate byte[] references. The new
        /// expression creates only the grid, with every cell null, and the constructor then places
        /// a buffer in each. Row i is the pair [i, 0] and [i, 1]; for example, row 5 is [5, 0] and
        /// [5, 1]. That gives 128 buffers and 2048 bytes in all. The field is public and writable,
        /// so callers can put in arrays of other lengths or null, and nothing in this class checks
        /// them.
        /// </summary>
        public byte[,][] encryptionArray = new byte[GenerateCount,2][];

        /// <summary>
        /// Runs after the field initializer has built the empty grid, which is why every assignment
        /// below can index straight into it.
        /// </summary>
        public EncryptionArrayFeature1_1()
        {
            #region 初始化
            // Each new byte[16] starts with all sixteen bytes zero, so until a caller writes into
            // a buffer, reads return zeros rather than failing on a null cell.
            encryptionArray[0, 0] = new byte[16];
            encryptionArray[0, 1] = new byte[16];
            encryptionArray[1, 0] = new byte[16];
            encryptionArray[1, 1] = new byte[16];
            encryptionArray[2, 0] = new byte[16];
            encryptionArray[2, 1] = new byte[16];
            encryptionArray[3, 0] = new byte[16];
            encryptionArray[3, 1] = new byte[16];
            encryptionArray[4, 0] = new byte[16];
            encryptionArray[4, 1] = new byte[16];
            encryptionArray[5, 0] = new byte[16];
            encryptionArray[5, 1] = new byte[16];
            encryptionArray[6, 0] = new byte[16];
            encryptionArray[6, 1] = new byte[16];
            encryptionArray[7, 0] = new byte[16];
            encryptionArray[7, 1] = new byte[16];
            encryptionArray[8, 0] = new byte[16];
            encryptionArray[8, 1] = new byte[16];
            encryptionArray[9, 0] = new byte[16];
            encryptionArray[9, 1] = new byte[16];
            encryptionArray[10, 0] = new byte[16];
            encryptionArray[10, 1] = new byte[16];
            encryptionArray[11, 0] = new byte[16];
            encryptionArray[11, 1] = new byte[16];
            encryptionArray[12, 0] = new byte[16];
            encryptionArray[12, 1] = new byte[16];
            encryptionArray[13, 0] = new byte[16];
            encryptionArray[13, 1] = new byte[16];
            encryptionArray[14, 0] = new byte[16];
            encryptionArray[14, 1] = new byte[16];
            encryptionArray[15, 0] = new byte[16];
            encryptionArray[15, 1] = new byte[16];
            encryptionArray[16, 0] = new byte[16];
            encryptionArray[16, 1] = new byte[16];
            encryptionArray[17, 0] = new byte[16];
            encryptionArray[17, 1] = new byte[16];
            encryptionArray[18, 0] = new byte[16];
            encryptionArray[18, 1] = new byte[16];
            encryptionArray[19, 0] = new byte[16];
            encryptionArray[19, 1] = new byte[16];
            encryptionArray[20, 0] = new byte[16];
            encryptionArray[20, 1] = new byte[16];
            encryptionArray[21, 0] = new byte[16];
            encryptionArray[21, 1] = new byte[16];
            encryptionArray[22, 0] = new byte[16];
            encryptionArray[22, 1] = new byte[16];
            encryptionArray[23, 0] = new byte[16];
            encryptionArray[23, 1] = new byte[16];
            encryptionArray[24, 0] = new byte[16];
            encryptionArray[24, 1] = new byte[16];
            encryptionArray[25, 0] = new byte[16];
            encryptionArray[25, 1] = new byte[16];
            encryptionArray[26, 0] = new byte[16];
            encryptionArray[26, 1] = new byte[16];
            encryptionArray[27, 0] = new byte[16];
            encryptionArray[27, 1] = new byte[16];
            encryptionArray[28, 0] = new byte[16];
            encryptionArray[28, 1] = new byte[16];
            encryptionArray[29, 0] = new byte[16];
            encryptionArray[29, 1] = new byte[16];
            encryptionArray[30, 0] = new byte[16];
            encryptionArray[30, 1] = new byte[16];
            encryptionArray[31, 0] = new byte[16];
            encryptionArray[31, 1] = new byte[16];
            encryptionArray[32, 0] = new byte[16];
            encryptionArray[32, 1] = new byte[16];
            encryptionArray[33, 0] = new byte[16];
            encryptionArray[33, 1] = new byte[16];
            encryptionArray[34, 0] = new byte[16];
            encryptionArray[34, 1] = new byte[16];
            encryptionArray[35, 0] = new byte[16];
            encryptionArray[35, 1] = new byte[16];
            encryptionArray[36, 0] = new byte[16];
            encryptionArray[36, 1] = new byte[16];
            encryptionArray[37, 0] = new byte[16];
            encryptionArray[37, 1] = new byte[16];
            encryptionArray[38, 0] = new byte[16];
            encryptionArray[38, 1] = new byte[16];
            encryptionArray[39, 0] = new byte[16];
            encryptionArray[39, 1] = new byte[16];
            encryptionArray[40, 0] = new byte[16];
            encryptionArray[40, 1] = new byte[16];
            encryptionArray[41, 0] = new byte[16];
            encryptionArray[41, 1] = new byte[16];
            encryptionArray[42, 0] = new byte[16];
            encryptionArray[42, 1] = new byte[16];
            encryptionArray[43, 0] = new byte[16];
            encryptionArray[43, 1] = new byte[16];
            encryptionArray[44, 0] = new byte[16];
            encryptionArray[44, 1] = new byte[16];
            encryptionArray[45, 0] = new byte[16];
            encryptionArray[45, 1] = new byte[16];
            encryptionArray[46, 0] = new byte[16];
            encryptionArray[46, 1] = new byte[16];
            encryptionArray[47, 0] = new byte[16];
            encryptionArray[47, 1] = new byte[16];
            encryptionArray[48, 0] = new byte[16];
            encryptionArray[48, 1] = new byte[16];
            encryptionArray[49, 0] = new byte[16];
            encryptionArray[49, 1] = new byte[16];
            encryptionArray[50, 0] = new byte[16];
            encryptionArray[50, 1] = new byte[16];
            encryptionArray[51, 0] = new byte[16];
            encryptionArray[51, 1] = new byte[16];
            encryptionArray[52, 0] = new byte[16];
            encryptionArray[52, 1] = new byte[16];
            encryptionArray[53, 0] = new byte[16];
            encryptionArray[53, 1] = new byte[16];
            encryptionArray[54, 0] = new byte[16];
            encryptionArray[54, 1] = new byte[16];
            encryptionArray[55, 0] = new byte[16];
            encryptionArray[55, 1] = new byte[16];
            encryptionArray[56, 0] = new byte[16];
            encryptionArray[56, 1] = new byte[16];
            encryptionArray[57, 0] = new byte[16];
            encryptionArray[57, 1] = new byte[16];
            encryptionArray[58, 0] = new byte[16];
            encryptionArray[58, 1] = new byte[16];
            encryptionArray[59, 0] = new byte[16];
            encryptionArray[59, 1] = new byte[16];
            encryptionArray[60, 0] = new byte[16];
            encryptionArray[60, 1] = new byte[16];
            encryptionArray[61, 0] = new byte[16];
            encryptionArray[61, 1] = new byte[16];
            encryptionArray[62, 0] = new byte[16];
            encryptionArray[62, 1] = new byte[16];
            // Row 63 is the last index the grid allows while GenerateCount is 64; this pair
            // completes all 128 cells.
            encryptionArray[63, 0] = new byte[16];
            encryptionArray[63, 1] = new byte[16];
            #endregion
        }
    }
}
