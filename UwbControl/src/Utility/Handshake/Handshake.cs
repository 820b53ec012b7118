using System;
using System.Collections.Generic;
using System.IO;
using UwbControl;
using System.Windows.Forms;
using System.Security.Cryptography;


namespace Utility.Handshake
{
    internal class Handshake
    {
        /// <summary>
        /// The 32-byte PRF input is the first 16 bytes of the host nonce followed by the first 16
        /// bytes of the device nonce, so both must hold at least 16 bytes.
        /// </summary>
        public static byte[] CreateSessionKey(Char[] pcLabel, byte[] pbCCMNonce, byte[] pbHNonce, byte[] pbDNonce, byte[] CK)
        {
            byte[] ptk = new byte[32];
            byte[] data_hash = new byte[32];

            /* 
            |The nonce Ni || Nr is used as input to the HMAC-SHA-256 pseudorandom function in computing the PTK.
            |HMAC-SHA-256(KEY, A|0x00|B|[i]8), where KEY is CK, A is the string “PTKId”, B is Ni || Nr, 
            |i is an unsigned 8-bit counter initialized with 0, and [i]8 is the binary encoding of i.
            |In this implementation HMCA-SHA-256 pseudorandom function is implemented using Rijndael AES in counter mode with MAC(PRF).
            */
            Array.ConstrainedCopy(pbHNonce, 0, ptk, 0, 16);
            Array.ConstrainedCopy(pbDNonce, 0, ptk, 16, 16);

            // 256 bits means four 8-byte MAC blocks, filling all 32 bytes. pcLabel needs at least
            // 14 characters and pbCCMNonce at least 13 bytes, and the nonce's first byte is zero
            // on return.
            data_hash = PRF(pbCCMNonce, pcLabel, ptk, ptk.Length, 256, 0, CK);

            return data_hash;
        }

        /// <summary>
        /// The label must be at least 14 characters or CopyTo throws, and only the first 16 bytes
        /// of pbAesKey are used.
        /// </summary>
        public static byte[] OobMic(string MIClabel, byte[] pbAesKey, byte[] pbCCMNonce, byte[] pbMessage, int MsgLen)
        {
            Char[] Label = new char[14];
            MIClabel.CopyTo(0, Label, 0, 14);
            byte[] kck = new byte[16];
            byte[] mic;
            byte[] newMIC = new byte[8];
            Array.ConstrainedCopy(pbAesKey, 0, kck, 0, 16);
            /*MIC(KCK, Ewl-MasterId-CDID-EHost-DevAddr-Nonce || EDev-CDID-DevId-DevAddr-Nonce)*/
            mic = PRF(pbCCMNonce, Label, pbMessage, MsgLen, 64, 0, kck);
            // A 64-bit request fills only the first 8 bytes of the 32-byte PRF output.
            Array.Copy(mic, newMIC, 8);
            return newMIC;
        }





        /*CALCULATES PRF*/
        static byte[] PRF(byte[] pbNonce, Char[] pbLabel, byte[] pbMessage, int MesLen, int OutputLen, int verbose, byte[] Key)
        {
            // The first nonce byte acts as a counter so that each 8-byte block differs. OutputLen
            // is in bits and may be at most 256, the 32 bytes pbOutput holds; 64 gives one block
            // and 256 gives four.
            int i;
            byte[] pbOutput = new byte[32];
            byte[] Mic = new byte[8];
            /*Calculate the length of the output in 8-byte increments*/
            OutputLen = (OutputLen + 63) / 64;
            /*Call the PRF algorithm enough times to generate the data*/
            for (i = 0; i < OutputLen; i++)
            {
                Mic = CCM_MAC_Function(pbNonce, MesLen, pbLabel, pbMessage, Key);

                /*Increment the lowest byte of the nonce*/
                pbNonce[0]++;

                /*Put MIC into the output*/
                Array.ConstrainedCopy(Mic, 0, pbOutput, i * 8, 8);
            }

            /*Reset the lowest byte of the nonce, since we changed it*/
            pbNonce[0] = (Byte)'\0';
            // The caller's nonce array is changed in place, and its first byte is zero after the
            // call whatever it held before.
            return (pbOutput);
        }

        /*******************************************************************
         *
         * CCM-MAC function (Refer to semantic 802.15.3 / IEEE 802.11 in section 8.3.3.3)
         *
         ******************************************************************/
        static byte[] CCM_MAC_Function(byte[] pbNonce, int MesLen, Char[] pbLabel, byte[] pbMesage, byte[] Key)
        {
            // B holds the CBC-MAC input: B0 the flags and nonce, B1 the length and 14-byte label,
            // and B2 to B4 the message. MesLen can therefore be at most 48.
            int i;
            int j;
            // Rounds up to whole 16-byte blocks, so a MesLen of 20 gives 2.
            int MsgBlocks = (MesLen + 16 - 1) / 16;
            byte[] X;
            byte[,] B;
            byte[] A;
            byte[] S;

            try
            {
                X = new byte[16];
                B = new byte[8, 16];

                /*Clear to output MIC area*/
                Array.Clear(B, 0, 16);

                A = new byte[16];
                S = new byte[16];

                /*Set up the B[0] Input to the CBC-MAC*/
                /*First byte is 0101 for MIC and 14 for the code*/
                /*0x59 is a magic number*/
                B[0, 0] = 0x59;

                /*Next is the nonce*/
                for (i = 0; i < 13; i++)
                {
                    B[0, i + 1] = pbNonce[i];
                }

                B[0, 14] = B[0, 15] = 0;


                /*Now set up the B[1] which has a length of the lable and the lable*/
                /*Length is defined in octets (bytes).*/
                /* Announce the length of the name to MAC. */
                B[1, 0] = (byte)((MesLen + 14) >> 8);
                // This is the big-endian length of the MAC'd data, the message plus the 14 label
                // bytes. For example, a MesLen of 32 gives 0x00 0x2E.
                B[1, 1] = (byte)(MesLen + 14);

                /*Put the lable into the structure*/
                for (i = 0; i < 14; i++)
                {
                    // Each char is cut to its low byte.
                    B[1, i + 2] = (byte)pbLabel[i];
                }

                /*Clear out the remainder of the message*/
                Array.Clear(B, 33, MsgBlocks * 16);

                /* Copy Encrypted data into B, break it out in a loops and copy the entire block*/
                /* We need to copy the last incomplete block - based on length of (data mod AES_BLOCK_SIZE), OR just copy 16 */
                if (MesLen <= 16)
                {
                    for (i = 0; i < MesLen; i++)
                    {
                        B[2, i] = pbMesage[i];
                    }
                }
                else if (MesLen <= 32)
                {
                    /*Load the first block*/
                    for (i = 0; i < 16; i++)
                    {
                        B[2, i] = pbMesage[i];
                    }

                    for (i = 16; i < MesLen; i++)
                    {
                        B[3, i - 16] = pbMesage[i];
                    }
                }
                else
                {
                    /*Load the first two blocks*/
                    for (i = 0; i < 16; i++)
                    {
                        B[2, i] = pbMesage[i];
                    }

                    for (i = 16; i < 32; i++)
                    {
                        B[3, i - 16] = pbMesage[i];
                    }

                    for (i = 32; i < MesLen; i++)
                    {
                        B[4, i - 32] = pbMesage[i];
                    }
                }

                /*Go thrue the message blocks in order to generate X1 ... Xm */
                for (i = 0; i < MsgBlocks + 2 /* Add two blocks for the two A0 blocks*/; i++)
                {
                    for (j = 0; j < 16; j++)
                    {
                        // X starts as zeros, so the first pass encrypts B0 unchanged.
                        X[j] ^= B[i, j];
                    }
                    X = Encrypt(X, Key);
                }

                /*Set up the A[0] Block for encryption */
                A[0] = 0x01;
                Array.Copy(pbNonce, 0, A, 1, 13);
                A[14] = A[15] = 0;

                /*Encrypt the A[0] Block*/
                A = Encrypt(A, Key);

                /*Now XOR the 8 most significant octets (by converting S0 back into
                        octets) of S0 with X1 and return the result back to the caller. */
                for (j = 0; j < 8; j++)
                {
                    S[j] = (byte)(A[j] ^ X[j]);
                }
            }
            catch (ArgumentNullException)
            {
                // An ArgumentNullException raised inside, for example by a null Key, yields null
                // instead of a MIC.
                S = null;
            }

            return S;
        }
        /// <summary>
        /// ECB on one block is the plain AES block encryption that CCM is built from. The result is
        /// the stream's whole 256-byte buffer, of which callers read only the first 16 bytes, the
        /// encryption of the input block.
        /// </summary>
        private static byte[] Encrypt(byte[] DataToEncrypt, byte[] Key)
        {
            byte[] encryptedBuffer = new byte[256];
            Array.Copy(DataToEncrypt, encryptedBuffer, 16);
            SymmetricAlgorithm cipher = new RijndaelManaged();

            cipher.Mode = CipherMode.ECB;
            // Key must be 16, 24 or 32 bytes.
            cipher.Key = Key;

            MemoryStream encryptionstream = new MemoryStream(encryptedBuffer);
            CryptoStream encrypt = new CryptoStream(encryptionstream, cipher.CreateEncryptor(), CryptoStreamMode.Write);
            encrypt.Write(DataToEncrypt, 0, 16);
            encrypt.FlushFinalBlock();
            byte[] returnvalue = encryptionstream.ToArray();
            encryptionstream.Close();
            encrypt.Close();
            return returnvalue;
        }
    }
}
