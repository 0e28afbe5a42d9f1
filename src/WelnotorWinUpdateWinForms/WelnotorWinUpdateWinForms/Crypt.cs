/*
 * Encrypts, decrypts and hashes data for the updater. Each cipher call builds a fresh Rijndael or
 * TripleDES provider and pushes the data through a CryptoStream, either between byte arrays in
 * memory or from one file to another. The overloads that take a passphrase only turn it into a key
 * and IV with PasswordDeriveBytes and then call the matching overload that takes a key and IV.
 * Encrypt and decrypt must therefore get the same passphrase, hash name, iteration count and key
 * length. GenerateHash returns a Base64 SHA-256 digest of a string or of a file's contents.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.IO;

namespace AlbeDex
{
    /// <summary>
    /// Keeps no state: every method is static and builds its own provider and streams, so calls
    /// share nothing and need no set-up order.
    /// </summary>
    public class Crypt
    {
        public Crypt()
        {
        }

        /// <summary>
        /// The result holds every plaintext byte plus padding. With RijndaelManaged's default CBC
        /// mode, PKCS7 padding and 16-byte block, 20 input bytes give 32 output bytes, and 32 input
        /// bytes give 48, because a whole padding block is added. The key must be 16, 24 or 32
        /// bytes and the IV 16 bytes.
        /// </summary>
        public static byte[] RijndaelEncrypt(byte[] btInput, byte[] key, byte[] iv)
        {
            RijndaelManaged rm;
            MemoryStream ms;
            CryptoStream cs;

            // Initialize the Rijndael Crypto Service Provider and Memory Streams
            rm = new RijndaelManaged();
            ms = new MemoryStream();

            // Initialize the Crytpo Stream encryptor and write to it
            cs = new CryptoStream(ms, rm.CreateEncryptor(key, iv), CryptoStreamMode.Write);
            cs.Write(btInput, 0, btInput.Length);

            // Close the crypto stream and return the encrypted memory
            cs.Close();
            return ms.ToArray();
        }

        /// <summary>
        /// iKeyLength is in bits and is divided by 8 with integer division: 256 gives a 32-byte key
        /// and 128 gives 16 bytes.
        /// </summary>
        public static byte[] RijndaelEncrypt(byte[] btInput, string sPassPhrase, string sSalt, string sHash, int iIterations, int iKeyLength)
        {
            byte[] btSalt;
            PasswordDeriveBytes pdb;
            byte[] key;
            byte[] iv;

            btSalt = ASCIIEncoding.ASCII.GetBytes(sHash);
            pdb = new PasswordDeriveBytes(sPassPhrase, btSalt, sHash, iIterations);

            // Generate the key and initialization vector from the password
            key = pdb.GetBytes(iKeyLength / 8);
            iv = pdb.GetBytes(16);

            return (RijndaelEncrypt(btInput, key, iv));
        }

        /// <summary>
        /// Encrypts one file into another in 1024-byte chunks. FileMode.Open needs the input to
        /// exist, and FileMode.Create overwrites any existing output file.
        /// </summary>
        public static void RijndaelEncrypt(string sInput, string sOutput, byte[] key, byte[] iv)
        {
            RijndaelManaged rm;
            FileStream fOutput, fInput;
            byte[] buffer;
            long iPosition;
            long iTotalBytes;
            CryptoStream cs;

            rm = new RijndaelManaged();
            fInput = new FileStream(sInput, FileMode.Open);
            fOutput = new FileStream(sOutput, FileMode.Create);

            buffer = new byte[1024];
            iPosition = 0;
            iTotalBytes = fInput.Length;

            cs = new CryptoStream(fOutput, rm.CreateEncryptor(key, iv), CryptoStreamMode.Write);
            // Stops once the bytes read add up to the input length taken when the file was opened.
            while (iPosition < iTotalBytes)
            {
                int iBytes = fInput.Read(buffer, 0, buffer.Length);
                cs.Write(buffer, 0, iBytes);
                iPosition += iBytes;
            }
            // Closing the CryptoStream writes the final padded block, so it must come before the
            // output file is closed.
            cs.Close();
            fOutput.Close();
            fInput.Close();
        }

        public static void RijndaelEncrypt(string sInput, string sOutput, string sPassPhrase, string sSalt, string sHash, int iIterations, int iKeyLength)
        {
            byte[] btSalt;
            PasswordDeriveBytes pdb;
            byte[] key;
            byte[] iv;

            btSalt = ASCIIEncoding.ASCII.GetBytes(sHash);
            pdb = new PasswordDeriveBytes(sPassPhrase, btSalt, sHash, iIterations);

            // Generate the key and initialization vector from the password
            key = pdb.GetBytes(iKeyLength / 8);
            iv = pdb.GetBytes(16);

            RijndaelEncrypt(sInput, sOutput, key, iv);
        }

        /// <summary>
        /// The temporary buffer is the size of the ciphertext because the plaintext, once padding
        /// is removed, is never longer. The result is cut down to the count the read returns: a
        /// 32-byte ciphertext of a 20-byte plaintext yields 20 bytes. A wrong key or IV usually
        /// shows up as a CryptographicException about padding.
        /// </summary>
        public static byte[] RijndaelDecrypt(byte[] btInput, byte[] key, byte[] iv)
        {
            RijndaelManaged rm;
            MemoryStream ms;
            byte[] btTemp;
            CryptoStream cs;
            int iBytes;
            byte[] btOutput;

            // Initialize the Rijndael Crypto Service Provider and Memory Streams
            rm = new RijndaelManaged();
            ms = new MemoryStream(btInput);
            btTemp = new byte[btInput.Length];

            // Initialize the Crypto Stream Read
            cs = new CryptoStream(ms, rm.CreateDecryptor(key, iv), CryptoStreamMode.Read);

            // Read the entire encrypted data and decrypt it
            iBytes = cs.Read(btTemp, 0, btTemp.Length);

            // Close the stream and return the decrypted data
            cs.Close();
            // Copies only the decrypted bytes, so the caller gets no trailing zeros from the
            // oversized buffer.
            btOutput = new byte[iBytes];
            Array.Copy(btTemp, 0, btOutput, 0, btOutput.Length);
            return (btOutput);
        }

        /// <summary>
        /// Derives the key and IV exactly as the matching encrypt overload does, so the parameters
        /// must equal the ones used to encrypt.
        /// </summary>
        public static byte[] RijndaelDecrypt(byte[] btInput, string sPassPhrase, string sSalt, string sHash, int iIterations, int iKeyLength)
        {
            byte[] btSalt;
            PasswordDeriveBytes pdb;
            byte[] key;
            byte[] iv;

            btSalt = ASCIIEncoding.ASCII.GetBytes(sHash);
            pdb = new PasswordDeriveBytes(sPassPhrase, btSalt, sHash, iIterations);

            // Generate the key and initialization vector from the password
            key = pdb.GetBytes(iKeyLength / 8);
            iv = pdb.GetBytes(16);

            return (RijndaelDecrypt(btInput, key, iv));
        }

        /// <summary>
        /// Decrypts one file into another. The read loop ends when the CryptoStream returns 0,
        /// which happens after the last block with its padding stripped.
        /// </summary>
        public static void RijndaelDecrypt(string sInput, string sOutput, byte[] key, byte[] iv)
        {
            RijndaelManaged rm;
            FileStream fInput, fOutput;
            byte[] buffer;
            CryptoStream cs;

            rm = new RijndaelManaged();
            fInput = new FileStream(sInput, FileMode.Open);
            fOutput = new FileStream(sOutput, FileMode.Create);

            buffer = new byte[1024];
            cs = new CryptoStream(fInput, rm.CreateDecryptor(key, iv), CryptoStreamMode.Read);
            while(true)
            {
                int iBytes = cs.Read(buffer, 0, buffer.Length);
                if (iBytes == 0)
                    break;
                fOutput.Write(buffer, 0, iBytes);
            }

            cs.Close();
            fOutput.Close();
            fInput.Close();
        }

        /// <summary>
        /// File version of the passphrase decrypt: same derivation as the file encrypt, then
        /// streaming through the key-and-IV overload.
        /// </summary>
        public static void RijndaelDecrypt(string sInput, string sOutput, string sPassPhrase, string sSalt, string sHash, int iIterations, int iKeyLength)
        {
            byte[] btSalt;
            PasswordDeriveBytes pdb;
            byte[] key;
            byte[] iv;

            btSalt = ASCIIEncoding.ASCII.GetBytes(sHash);
            pdb = new PasswordDeriveBytes(sPassPhrase, btSalt, sHash, iIterations);

            // Generate the key and initialization vector from the password
            key = pdb.GetBytes(iKeyLength / 8);
            iv = pdb.GetBytes(16);

            RijndaelDecrypt(sInput, sOutput, key, iv);
        }

        /// <summary>
        /// Same flow as RijndaelEncrypt, but TripleDES has an 8-byte block, so output is padded to
        /// a multiple of 8: 20 input bytes give 24. TripleDES keys are 16 or 24 bytes, so the
        /// passphrase overloads need a key length of 128 or 192.
        /// </summary>
        public static byte[] TripleDESEncrypt(byte[] btInput, byte[] key, byte[] iv)
        {
            TripleDESCryptoServiceProvider tripleDES;
            MemoryStream ms;
            CryptoStream cs;

            // Initialize the TripleDES Crypto Service Provider and Memory Streams
            tripleDES = new TripleDESCryptoServiceProvider();
            ms = new MemoryStream();

            // Initialize the Crytpo Stream encryptor and write to it
            cs = new CryptoStream(ms, tripleDES.CreateEncryptor(key, iv), CryptoStreamMode.Write);
            cs.Write(btInput, 0, btInput.Length);

            // Close the crypto stream and return the encrypted memory
            cs.Close();
            return ms.ToArray();
        }

        /// <summary>
        /// Passphrase form of TripleDESEncrypt: derives the key first and then the IV, and
        /// delegates.
        /// </summary>
        public static byte[] TripleDESEncrypt(byte[] btInput, string sPassPhrase, string sSalt, string sHash, int iIterations, int iKeyLength)
        {
            byte[] btSalt;
            PasswordDeriveBytes pdb;
            byte[] key;
            byte[] iv;

            btSalt = ASCIIEncoding.ASCII.GetBytes(sHash);
            pdb = new PasswordDeriveBytes(sPassPhrase, btSalt, sHash, iIterations);

            // Generate the key and initialization vector from the password
            key = pdb.GetBytes(iKeyLength / 8);
            iv = pdb.GetBytes(16);

            return (TripleDESEncrypt(btInput, key, iv));
        }

        /// <summary>
        /// Streams a file through a TripleDES encryptor in 1024-byte chunks, as the Rijndael file
        /// version does.
        /// </summary>
        public static void TripleDESEncrypt(string sInput, string sOutput, byte[] key, byte[] iv)
        {
            TripleDESCryptoServiceProvider tripleDES;
            FileStream fOutput, fInput;
            byte[] buffer;
            long iPosition;
            long iTotalBytes;
            CryptoStream cs;

            tripleDES = new TripleDESCryptoServiceProvider();
            fInput = new FileStream(sInput, FileMode.Open);
            fOutput = new FileStream(sOutput, FileMode.Create);

            buffer = new byte[1024];
            iPosition = 0;
            iTotalBytes = fInput.Length;

            cs = new CryptoStream(fOutput, tripleDES.CreateEncryptor(key, iv), CryptoStreamMode.Write);
            while (iPosition < iTotalBytes)
            {
                int iBytes = fInput.Read(buffer, 0, buffer.Length);
                cs.Write(buffer, 0, iBytes);
                iPosition += iBytes;
            }
            cs.Close();
            fOutput.Close();
            fInput.Close();
        }

        public static void TripleDESEncrypt(string sInput, string sOutput, string sPassPhrase, string sSalt, string sHash, int iIterations, int iKeyLength)
        {
            byte[] btSalt;
            PasswordDeriveBytes pdb;
            byte[] key;
            byte[] iv;

            btSalt = ASCIIEncoding.ASCII.GetBytes(sHash);
            pdb = new PasswordDeriveBytes(sPassPhrase, btSalt, sHash, iIterations);

            // Generate the key and initialization vector from the password
            key = pdb.GetBytes(iKeyLength / 8);
            iv = pdb.GetBytes(16);

            TripleDESEncrypt(sInput, sOutput, key, iv);
        }

        /// <summary>
        /// TripleDES mirror of RijndaelDecrypt: reads into a buffer the size of the ciphertext and
        /// trims it to the count returned.
        /// </summary>
        public static byte[] TripleDESDecrypt(byte[] btInput, byte[] key, byte[] iv)
        {
            TripleDESCryptoServiceProvider tripleDES;
            MemoryStream ms;
            byte[] btTemp;
            CryptoStream cs;
            int iBytes;
            byte[] btOutput;

            // Initialize the TripleDES Crypto Service Provider and Memory Streams
            tripleDES = new TripleDESCryptoServiceProvider();
            ms = new MemoryStream(btInput);
            btTemp = new byte[btInput.Length];

            // Initialize the Crypto Stream Read
            cs = new CryptoStream(ms, tripleDES.CreateDecryptor(key, iv), CryptoStreamMode.Read);

            // Read the entire encrypted data and decrypt it
            iBytes = cs.Read(btTemp, 0, btTemp.Length);

            // Close the stream and return the decrypted data
            cs.Close();
            btOutput = new byte[iBytes];
            Array.Copy(btTemp, 0, btOutput, 0, btOutput.Length);
            return btOutput;
        }

        public static byte[] TripleDESDecrypt(byte[] btInput, string sPassPhrase, string sSalt, string sHash, int iIterations, int iKeyLength)
        {
            byte[] btSalt;
            PasswordDeriveBytes pdb;
            byte[] key;
            byte[] iv;

            btSalt = ASCIIEncoding.ASCII.GetBytes(sHash);
            pdb = new PasswordDeriveBytes(sPassPhrase, btSalt, sHash, iIterations);

            // Generate the key and initialization vector from the password
            key = pdb.GetBytes(iKeyLength / 8);
            iv = pdb.GetBytes(16);

            return (TripleDESDecrypt(btInput, key, iv));
        }

        /// <summary>
        /// Streams the decrypted file until the CryptoStream reports 0 bytes.
        /// </summary>
        public static void TripleDESDecrypt(string sInput, string sOutput, byte[] key, byte[] iv)
        {
            TripleDESCryptoServiceProvider tripleDES;
            FileStream fInput, fOutput;
            byte[] buffer;
            CryptoStream cs;

            tripleDES = new TripleDESCryptoServiceProvider();
            fInput = new FileStream(sInput, FileMode.Open);
            fOutput = new FileStream(sOutput, FileMode.Create);

            buffer = new byte[1024];
            cs = new CryptoStream(fInput, tripleDES.CreateDecryptor(key, iv), CryptoStreamMode.Read);
            while (true)
            {
                int iBytes = cs.Read(buffer, 0, buffer.Length);
                if (iBytes == 0)
                    break;
                fOutput.Write(buffer, 0, iBytes);
            }

            cs.Close();
            fOutput.Close();
            fInput.Close();
        }

        /// <summary>
        /// Passphrase form of the TripleDES file decrypt. It needs the same parameters that
        /// encrypted the file.
        /// </summary>
        public static void TripleDESDecrypt(string sInput, string sOutput, string sPassPhrase, string sSalt, string sHash, int iIterations, int iKeyLength)
        {
            byte[] btSalt;
            PasswordDeriveBytes pdb;
            byte[] key;
            byte[] iv;

            btSalt = ASCIIEncoding.ASCII.GetBytes(sHash);
            pdb = new PasswordDeriveBytes(sPassPhrase, btSalt, sHash, iIterations);

            // Generate the key and initialization vector from the password
            key = pdb.GetBytes(iKeyLength / 8);
            iv = pdb.GetBytes(16);

            TripleDESDecrypt(sInput, sOutput, key, iv);
        }

        /// <summary>
        /// When bString is true, sInput is text and its ASCII bytes are hashed, so any non-ASCII
        /// character is hashed as '?'. When it is false, sInput is a file path and the file's
        /// contents are hashed. The 32-byte digest is returned as a 44-character Base64 string.
        /// </summary>
        public static string GenerateHash(string sInput, bool bString)
        {
            SHA256 sha256 = SHA256.Create();

            if (bString)
            {
                sha256.ComputeHash(ASCIIEncoding.ASCII.GetBytes(sInput));
            }
            else
            {
                Stream stream = File.OpenRead(sInput);
                sha256.ComputeHash(stream);
                stream.Close();
            }

            // Reads the Hash property, which holds the digest from the last ComputeHash call, so
            // the return values above are not needed.
            return Convert.ToBase64String(sha256.Hash);
        }
    }
}
