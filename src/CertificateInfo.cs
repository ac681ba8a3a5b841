using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;



namespace CheckWindows10Drivers
{
    /// <summary>
    /// Reads the Authenticode signers of a file and tells whether any uses a SHA-256 digest.
    /// </summary>
    class CertificateInfo
    {
        internal static bool IsFileSha256Signed(string path)
        {
            //Get the outer and nested signers from the file and store them in a List
            var signerList = GetAuthenticodeSignatures(new FileInfo(path));

            //Check if any signer uses a SHA256 hash
            foreach(var signer in signerList)
            {
                // Any single SHA256 signer, outer or nested, is enough; a file signed only with
                // other digests gives false.
                if (signer.DigestAlgorithm.FriendlyName.ToUpper() == "SHA256")
                    return true;
            }

            return false;
        }


        private static List<System.Security.Cryptography.Pkcs.SignerInfo> GetAuthenticodeSignatures(FileInfo file)
        {
            // Obtain the array of certificates contained in the signed file
            var encodingType = 0;
            var contentType = 0;
            // CryptQueryObject fills these as out values; the message and store handles are closed
            // once the message has been copied out.
            var formatType = 0;
            var certStore = IntPtr.Zero;
            var cryptMsg = IntPtr.Zero;
            var context = IntPtr.Zero;

            // The flags 1024 and 2 limit the query to an embedded PKCS#7 signature in binary form;
            // an unsigned or missing file returns false and is thrown as an exception.
            if (!NativeMethods.CryptQueryObject(NativeMethods.CERT_QUERY_OBJECT_FILE, file.FullName, 1024, 2, 0, ref encodingType, ref contentType, ref formatType, ref certStore, ref cryptMsg, ref context))
            {
                throw new Exception("Unable to read the signature from the file: " + file.FullName);
            }

            // The first CryptMsgGetParam call passes a null buffer only to learn the needed size,
            // and the second fills a buffer of exactly that size. Neither return value is checked.
            var dataLength = 0;
            NativeMethods.CryptMsgGetParam(
                cryptMsg,
                0x0000001d, // CMSG_ENCODED_MESSAGE
                0,
                null,
                ref dataLength);

            var data = new byte[dataLength];
            NativeMethods.CryptMsgGetParam(
                cryptMsg,
                0x0000001d, // CMSG_ENCODED_MESSAGE
                0,
                data,
                ref dataLength);
            NativeMethods.CryptMsgClose(cryptMsg);
            NativeMethods.CertCloseStore(certStore, 0);

            var cms = new System.Security.Cryptography.Pkcs.SignedCms();
            cms.Decode(data);

            var outerSigners = cms.SignerInfos.Cast<System.Security.Cryptography.Pkcs.SignerInfo>().ToList();
            // Nested signatures sit in unsigned attributes of the outer signers, so a dual-signed
            // file has its SHA-256 signer found only at this level.
            var innerSigners = GetInnerAuthenticodeSignatures(outerSigners);

            var allSigners = outerSigners.ToList();
            allSigners.AddRange(innerSigners);
            return allSigners;
        }

        private static List<System.Security.Cryptography.Pkcs.SignerInfo> GetInnerAuthenticodeSignatures(List<System.Security.Cryptography.Pkcs.SignerInfo> outerSigners)
        {
            var list = new List<System.Security.Cryptography.Pkcs.SignerInfo>();
            foreach (var outerSigner in outerSigners)
            {
                // Only nested signatures are tried: an RFC 3161 timestamp is CMS as well, but its
                // signer is the timestamp authority. Those that fail to decode are skipped.
                foreach (var item in outerSigner.UnsignedAttributes)
                {
                    if (item.Oid.Value != "1.3.6.1.4.1.311.2.4.1") // szOID_NESTED_SIGNATURE
                        continue;
                    try
                    {
                        var cms = new System.Security.Cryptography.Pkcs.SignedCms();
                        cms.Decode(item.Values[0].RawData);
                        list.AddRange(cms.SignerInfos.Cast<System.Security.Cryptography.Pkcs.SignerInfo>());
                    }
                    catch
                    {
                        // intentionally ignored
                    }
                }
            }
            return list;
        }
    }
}
