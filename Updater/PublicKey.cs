/*
 * Supplies the OpenPGP public key that update downloads must be signed with. The key is embedded
 * as an ASCII-armored block. GetPgpSignerPublicKey parses it with BouncyCastle on every call, and
 * UpdateFile calls it when verifying each downloaded file.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Org.BouncyCastle.Bcpg.OpenPgp;

namespace Updater
{
    public class PublicKey
    {
        /// <summary>
        /// Must stay a complete armored block: the decoder reads the header, base64 body and
        /// trailing checksum line, and any edit changes or breaks the key that every signature is
        /// checked against.
        /// </summary>
        private const string PubKey = @"-----BEGIN PGP PUBLIC KEY BLOCK-----

mQENBFv93NQBCADMwjm3yjDU90K67a+Rcgwk7/hJmHHZeHLpNK0r8A3PyL8xAZ8x
Bzx0L7TQHBXS4iPsZzZfKnVS90LyJ29dxAP4eO9x8WDsihgLkkhK1uAH4BG+jlP1
ct5y/UIotnBPEi8QSLQL6Qm+/MwkcOMPsOxXonDFLlyhKSS/wEUxcycLD45M++Bg
ySkVk1roJ2Ec62D4lSN9+vVXlNJDSdkThXzQlfylOkfhRoCMw/Lihf+voU/UipQR
T3AtsxBPQRm6C4g2W5AMiQpY2PKl6jy7nEgeN1krIZELjiX/Sa3mI3XLs2cXc7JD
qJNmB27T8L7d8Mk6xtU9FZGlHK1r+xKeOGjxABEBAAG0BUFhcm9uiQE4BBMBAgAi
BQJb/dzUAhsDBgsJCAcDAgYVCAIJCgsEFgIDAQIeAQIXgAAKCRC1188OLqIj/pjm
B/0eBxVpWeMqcoMzJ141/bWpMwGVeY4Yp0sKO5uunGC97rORaM6Y+vCBQwH2F6uz
LXVMvTKPhazwJtkRwFppGZAfmZqsDS0BDIVMfIsNIHX7fvV9ROAVLAYDkIDfAKEo
/VA6zdKoK2neb5uQQWiClmn90u0twuekkhZr29TrvvAhbdc6cWL9ZsfA2WbUMoz3
udEDVK6mH7xZcJUC5VikXkFE+sd/no5CzxxVvZP1G40tbXOlI+1Hx/It6bB3Rxkb
3CW1wd6milhILHpHHQlc+YsEz5bw0c0dm5e5UlF82GR7au0qY8+WrU+qlMMfq434
X64kVg1NnyvUqqY9lqZJjJNJuQENBFv93NQBCACxzOeetoy55l/Ayn8qqZv/5bj3
VfrOBZKH6XBk1UsUzM0+vc9FcCklYRz7i+ZX06BOFVDHxSxeJJrF/cabheXhOhZi
rw1AK9aaqA/1M06rqC+tkSMSTY2+aujHla3+Kl4N/T0rqqBsmMUP4QQGLcVVzBRV
J/wQRsUFqES3WNZ3VStyRVCae1sttWZsa/e2989POcelCe4vcLVIY5r5Dw9VN4D8
BfrS5cKuC3lrabxTedeEBnuh0a+AdNrEak7cMmAsj29XRQYjdgfrpkaTUjYjbgmR
zggYmkWmsXRjMU55VPYt95kyKKsf2ke+7FqrAearwfuBS3hNlgo3/3nTsFIPABEB
AAGJAR8EGAECAAkFAlv93NQCGwwACgkQtdfPDi6iI/4ssQf/WY0DsG3h1y4ilqML
sbCWZfwxPEzG/TUxULO3VTJZnCo4Qm0nu171bNNRV6wL6DyuUoY3q14qyhp7F9wf
om/N4ygXIIdJYB3L3Z5zl6TX11282dNH8yLKl7E8Drjm3sYkF/zbFhSwYaHRl95z
sJECougG0kfPLjrihmXF/WXiNHD9wki8BhdHeiy8HVZ7DUnAUt9iEeaeAsvi1PWu
/O5w4iuoSv5FMN8rwyIqyyeiFt1qb3h6HhyyUFtgJLMzOqZubH5xtvs0Bq5wQJ2o
m09IX6TMBPLdqQdRhJ1xVOoht92OXEzTI5/67kt7zSoE8rarukKYWED2xbhuJnZw
dTK0mA==
=Y+Rl
-----END PGP PUBLIC KEY BLOCK-----";

        public static PgpPublicKey GetPgpSignerPublicKey()
        {
            // ASCII encoding is enough because armor text is plain ASCII; GetDecoderStream detects
            // the armor and yields the binary key packets.
            using (Stream keyIn = new MemoryStream(Encoding.ASCII.GetBytes(PubKey)))
            {
                using (Stream inputStream = PgpUtilities.GetDecoderStream(keyIn))
                {
                    PgpPublicKeyRingBundle pgpPublicKeyRingBundle = new PgpPublicKeyRingBundle(inputStream);
                    // Returns the first key flagged IsEncryptionKey, searching rings in bundle
                    // order; a ring with no such key is passed over.
                    foreach (PgpPublicKeyRing pgpPublicKeyRing in pgpPublicKeyRingBundle.GetKeyRings())
                    {
                        PgpPublicKey pgpPublicKey = (from PgpPublicKey k in pgpPublicKeyRing.GetPublicKeys()
                            where k.IsEncryptionKey
                            select k).FirstOrDefault();
                        if (pgpPublicKey != null)
                        {
                            return pgpPublicKey;
                        }
                    }
                }
            }
            // Reached only when no ring holds such a key; VerifyPgpSignature calls this outside
            // its try block, so the exception lands in DownloadUpdate's handler and the file is
            // marked failed.
            throw new Exception("Unable to extact encryption key.");
        }
    }
}
