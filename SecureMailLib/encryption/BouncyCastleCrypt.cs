/*
 * Wraps Bouncy Castle OpenPGP operations. Encrypt takes an armored public key as a string and
 * produces an ASCII-armored message with an integrity packet. Decrypt reads the secret key ring
 * from privKeyPath and returns the literal text. Encrypt first packs the text with Compress into a
 * literal packet inside a compressed packet, and Decrypt unwraps the same layers in reverse. The
 * constructor only stores the key paths: Decrypt opens privKeyPath on each call, and none of the
 * methods here read pubKeyPath.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;


using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Security;

namespace SecureMailLib.encryption
{
    class BouncyCastleCrypt
    {
        public String pubKeyPath;
        public String privKeyPath;

        /// <summary>
        /// Accepts armored or binary key text, since GetDecoderStream detects armor. Returns the
        /// first encryption-capable key of the first ring that has one, and throws when no ring
        /// does.
        /// </summary>
        public static PgpPublicKey ParsePgpPublicKeyFromString(string publicKeyStr)
        {
            using (Stream input = new MemoryStream(Encoding.ASCII.GetBytes(publicKeyStr)))
            using (Stream decoderStream = PgpUtilities.GetDecoderStream(input))
            {
                foreach (PgpPublicKeyRing keyRing in new PgpPublicKeyRingBundle(decoderStream).GetKeyRings())
                {
                    PgpPublicKey pgpPublicKey = keyRing.GetPublicKeys()
                        .Cast<PgpPublicKey>()
                        .Where(k => k.IsEncryptionKey)
                        .FirstOrDefault();
                    if (pgpPublicKey != null)
                        return pgpPublicKey;
                }
            }
            throw new Exception("Unable to extact encryption key.");
        }

        /// <summary>
        /// Reads a secret key ring file and returns the first signing-capable secret key, throwing
        /// when there is none. The returned key is still locked by its passphrase.
        /// </summary>
        public static PgpSecretKey parsePGPSecretKey(string privateKeyPath)
        {
            //Get secret key
            using (Stream input = File.OpenRead(privateKeyPath))
                using (Stream decoderStream = PgpUtilities.GetDecoderStream(input))
                {
                    foreach (PgpSecretKeyRing keyRing in new PgpSecretKeyRingBundle(decoderStream).GetKeyRings())
                    {
                        PgpSecretKey pgpSecretKey = keyRing.GetSecretKeys()
                            .Cast<PgpSecretKey>()
                            .Where(k => k.IsSigningKey)
                            .FirstOrDefault();
                        if (pgpSecretKey != null)
                            return pgpSecretKey;
                    }
                }
            throw new Exception("Unable to extact encryption key.");
        }

        public BouncyCastleCrypt(String privKeyPath, String pubKeyPath)
        {
            this.privKeyPath = privKeyPath;
            this.pubKeyPath = pubKeyPath;
        }


        /// <summary>
        /// Returns null when the bundle has no key with that id; a wrong passphrase makes
        /// ExtractPrivateKey throw rather than return null.
        /// </summary>
        public static PgpPrivateKey findPrivKey(PgpSecretKeyRingBundle pgpSec, long keyID, char[] pass)
        {
            PgpSecretKey pgpSecKey = pgpSec.GetSecretKey(keyID);
            if (pgpSecKey == null)
                return null;

            return pgpSecKey.ExtractPrivateKey(pass);
        }

        static byte[] Compress(byte[] clearData, string fileName,
            CompressionAlgorithmTag algorithm)
        {
            MemoryStream bOut = new MemoryStream();

            PgpCompressedDataGenerator comData = new PgpCompressedDataGenerator(algorithm);

            Stream cos = comData.Open(bOut); // open it with the final destination
            PgpLiteralDataGenerator lData = new PgpLiteralDataGenerator();

            Stream pOut = lData.Open(cos,
                PgpLiteralData.Binary,
                fileName,  // "filename" to store
                clearData.Length,    // length of clear data
                DateTime.UtcNow   // current time
                );

            pOut.Write(clearData, 0, clearData.Length);
            // The literal stream must be closed before the compressed generator so its packet is
            // complete inside the compressed packet; only after both closes does bOut hold the
            // whole message.
            pOut.Close();

            comData.Close();

            return bOut.ToArray();
        }



        /**
         *  Encrypt text into PGP format
         **/
        public String Encrypt(String stPubKey, String data)
        {
            //read the public key coding
            PgpPublicKey pubKey = ParsePgpPublicKeyFromString(stPubKey);

            // The Uncompressed tag keeps the compressed-packet wrapper but stores the bytes as
            // they are, giving the layering Decrypt unwraps.
            byte[] rawData = Compress(Encoding.UTF8.GetBytes(data), "_CONSOLE", CompressionAlgorithmTag.Uncompressed);

            //create a memory stream and wrap it in a ASCII armoured stream 
            MemoryStream opStream = new MemoryStream();
            Stream cryptOutStream = opStream;
            cryptOutStream = new ArmoredOutputStream(cryptOutStream);

            //the actual cryptor module - see http://www.codeproject.com/KB/cs/openpgpcryptography.aspx
            PgpEncryptedDataGenerator cryptorGen = new PgpEncryptedDataGenerator(SymmetricKeyAlgorithmTag.Cast5, true, new SecureRandom());
            // The true flag given to the generator adds the integrity packet that Decrypt checks.
            // AddMethod encrypts the CAST5 session key to the recipient's key.
            cryptorGen.AddMethod(pubKey);

            //next 2 lines of code write the encrypted data to the memory stream.
            Stream outStream = cryptorGen.Open(cryptOutStream, rawData.Length);
            outStream.Write(rawData, 0, rawData.Length);
            // Closing the encryption stream and then the armor stream writes the final packets and
            // the armor footer; reading opStream before both closes would give a truncated
            // message.
            outStream.Close();
            cryptOutStream.Close();
            // Armored output is plain ASCII, so decoding it as UTF-8 gives the same text.
            return Encoding.UTF8.GetString(opStream.ToArray());
        }


        /** 
         * Decrypt PGP formatted text
         * */
        public String Decrypt(String encryptedText)
        {
            // Stays empty when the decrypted message holds no literal packet.
            String rData = "";

            //Stream for the encrypted text. 
            Stream inputStream = new MemoryStream(Encoding.ASCII.GetBytes(encryptedText));

            //Decode it.
            inputStream = PgpUtilities.GetDecoderStream(inputStream);
            Stream secIn = null;
            //"PGP" special objects, for cooking the encrypted data.

            try
            {
                PgpObjectFactory cryptorFact = new PgpObjectFactory(inputStream);
                PgpEncryptedDataList cryptoDataList;

                PgpObject obj = cryptorFact.NextPgpObject();
                // A leading object that is not an encrypted data list, such as a marker packet, is
                // skipped once. If the next object is not a list either, the cast throws.
                if (obj is PgpEncryptedDataList)
                    cryptoDataList = (PgpEncryptedDataList)obj;
                else
                    cryptoDataList = (PgpEncryptedDataList)(cryptorFact.NextPgpObject());


                // The secret ring file is opened on every call and closed in the finally block,
                // even when decryption throws.
                secIn = File.OpenRead(privKeyPath);
                PgpPrivateKey privKey = null;
                PgpPublicKeyEncryptedData cryptData = null;


                PgpSecretKeyRingBundle pgpSec = new PgpSecretKeyRingBundle(PgpUtilities.GetDecoderStream(secIn));

                //get the data from the secret key info
                foreach (PgpPublicKeyEncryptedData cryptoData in cryptoDataList.GetEncryptedDataObjects())
                {
                    // Takes the first encrypted session key whose key id is in the secret ring. A
                    // key that is present but rejects the passphrase throws out of the loop
                    // instead of moving on to the next one.
                    privKey = findPrivKey(pgpSec, cryptoData.KeyId, "<PGP_PASSPHRASE>".ToCharArray());

                    if (privKey != null)
                    {
                        cryptData = cryptoData;
                        break;
                    }
                }

                if (privKey == null)
                {
                    // This also covers a message with no encrypted data objects, where the loop
                    // never runs.
                    throw new ArgumentException("secret key was not found");
                }


                PgpObjectFactory fact = new PgpObjectFactory(cryptData.GetDataStream(privKey));

                PgpObject message = fact.NextPgpObject();

                if (message is PgpCompressedData)
                {
                    // Compressed content, as Compress produces, is opened one level to reach the
                    // literal packet inside.
                    message = new PgpObjectFactory(((PgpCompressedData)message).GetDataStream()).NextPgpObject();
                }

                if (message is PgpLiteralData)
                {

                    // StreamReader decodes UTF-8 by default, matching the encoding Encrypt used
                    // for the plain text.
                    rData = new StreamReader(((PgpLiteralData)message).GetInputStream()).ReadToEnd();
                }

                // A message that carries an integrity packet is refused when it does not match.
                if (cryptData.IsIntegrityProtected() && !cryptData.Verify())
                {
                    throw new PgpException("message failed integrity check");
                }

            }
            finally
            {
                if (secIn != null)
                {
                    secIn.Close();
                }
            }


            return rData;
        }
    }
}
